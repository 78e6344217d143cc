/*
 * Parses and decodes a MIME header value held as zwvtxlci bytes: an optional main value followed
 * by ';'-separated name=value parameters. Parsing is lazy, so the first call to GetValue,
 * GetParameter or GetDecodedParameter runs EnsureParsed once. Decoding handles RFC 2047 encoded
 * words in the main value and in plain parameters. It handles RFC 2231 numbered and charset-tagged
 * parameters (name*0, name*1*, charset'lang'value) when a name is not stored directly. The
 * decoders share mutable instance state: each charset they can resolve replaces textEncoding or
 * parameterEncoding and DetectedCharset, so later text, and later calls, decode with the last
 * charset seen.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal class MimeHeaderValue
{
	/// <summary>
	/// The constructors only store the value; nothing is split until a getter needs it, and
	/// hasParameters decides whether ';' splits it at all.
	/// </summary>
	public MimeHeaderValue(byte[] data, bool hasParameters)
	{
		parseParameters = hasParameters;
		rawValue = new zwvtxlci(data);
	}

	public MimeHeaderValue(byte[] data, int offset,
		int count, bool hasParameters)
	{
		parseParameters = hasParameters;
		rawValue = new zwvtxlci(data, offset, count);
	}

	public MimeHeaderValue(string text, bool hasParameters)
	{
		parseParameters = hasParameters;
		rawValue = text;
	}

	/// <summary>
	/// A charset of "utf-8" in any letter case, a null name, or a name GetEncoding rejects all
	/// leave UTF-8 in use, because the exception is swallowed.
	/// </summary>
	public MimeHeaderValue(string text, string charsetName, bool hasParameters)
	{
		parseParameters = hasParameters;
		Encoding encoding = Encoding.UTF8;

		try
		{
			if (string.Compare(charsetName, "utf-8", true) != 0)
			{
				encoding = Encoding.GetEncoding(charsetName);
			}
		}
		catch (Exception)
		{
		}

		rawValue = new zwvtxlci(text, encoding);
	}


	/// <summary>
	/// Runs once: a non-null parameters list marks the value as parsed, so later calls return at
	/// once even if nothing was found.
	/// </summary>
	private void EnsureParsed()
	{
		int index = 0;

		if (parameters != null)
		{
			return;
		}

		parameters =
			new SortedList<string, zwvtxlci>(StringComparer.OrdinalIgnoreCase);

		// Without parameter parsing the list stays empty, so parameter lookups fall through to the
		// continuation search and find nothing.
		if (!parseParameters)
		{
			mainValue = rawValue;
			return;
		}

		// 59 and 61 are the ASCII codes of ';' and '='.
		zwvtxlci[] items = rawValue.zlhakrwf(59, true);

		for (index = 0;
			index < items.Length;
			index++)
		{
			zwvtxlci item = items[index];
			zwvtxlci[] parts = item.zlhakrwf(61, true);

			// Only the first ';' piece can become the main value, and only when splitting it on
			// '=' gives fewer than two parts; otherwise mainValue stays null.
			if (parts.Length < 2 && index == 0)
			{
				mainValue = item;
			}
			else
			{
				// Splits at the first '=' only, so a value may itself contain '='; later pieces
				// with no '=' are dropped.
				int separator = item.zlhakrxn(61);
				if (separator != -1)
				{
					string name = item.zlhakrxz(0,
						separator).zlhakrwu().ToString();
					zwvtxlci parameterValue = item.zlhakrxy(separator + 1).zlhakrwu().zlhakrwt();

					if (name.Length > 0)
					{
						// On a repeated name, case ignored, the first occurrence wins.
						if (!parameters.ContainsKey(name))
						{
							parameters.Add(name, parameterValue);
						}
					}
				}
			}
		}
	}

	public zwvtxlci RawValue
	{
		get
		{
			return rawValue;
		}
	}

	public string GetDecodedValue()
	{
		return DecodeText(GetValue());
	}

	public zwvtxlci GetValue()
	{
		EnsureParsed();

		return mainValue;
	}

	/// <summary>
	/// A stored name is decoded as RFC 2047 text; only when it is absent are numbered segments such
	/// as name*0 and name*1 gathered and decoded.
	/// </summary>
	public string GetDecodedParameter(string name)
	{
		EnsureParsed();

		if (parameters.ContainsKey(name))
		{
			return DecodeText(parameters[name]);
		}
		else
		{
			return GetDecodedContinuedParameter(name);
		}
	}

	public zwvtxlci GetParameter(string name)
	{
		EnsureParsed();

		if (parameters.ContainsKey(name))
		{
			return parameters[name];
		}
		else
		{
			return GetContinuedParameter(name);
		}
	}

	public string Charset
	{
		get
		{
			return charset;
		}
		set
		{
			// An unknown name throws inside GetEncoding and is swallowed, leaving all four fields
			// unchanged. Later decoding may still replace both encodings.
			try
			{
				textEncoding = Encoding.GetEncoding(value);
				parameterEncoding = Encoding.GetEncoding(value);
				charset = value;
				detectedCharset = value;
			}
			catch
			{
			}
		}
	}


	public string DetectedCharset
	{
		get
		{
			return detectedCharset;
		}
	}

	/// <summary>
	/// Bytes of consecutive encoded words with the same charset and encoding are collected in
	/// buffer and decoded together, so a multibyte character split across two words comes out
	/// whole. A change of charset or encoding, plain text, or the end of the input flushes them.
	/// </summary>
	private string DecodeText(zwvtxlci text)
	{
		int index;
		StringBuilder result = new StringBuilder();
		zwvtxlci currentCharset = "";
		zwvtxlci currentEncoding = "";
		zwvtxlci[] words;
		int lineIndex;
		bool encoded;

		// 10 is LF; each line passes through zlhakrwu before the lines are joined.
		zwvtxlci[] lines = text.zlhakrwd(10, true);
		zwvtxlcj buffer = new zwvtxlcj();

		for (lineIndex = 0;
			lineIndex < lines.Length;
			lineIndex++)
		{
			zwvtxlci line = lines[lineIndex].zlhakrwu();
			encoded = (line.zlhakrxh("=?") != -1);

			buffer.zkcvmdyw(line);
			// Between two adjacent encoded words (this line ends with "?=", the next begins with
			// "=?") no space is added, so they join directly; any other line break becomes one
			// space.
			if (lineIndex < lines.Length - 1)
			{
				zwvtxlci next = lines[lineIndex + 1].zlhakrwu();
				bool endsEncoded = encoded && line.zweukbix >= 2 && line[line.zweukbix - 2] == '?' && line[line.zweukbix - 1] == '=';
				if (!endsEncoded || next.zweukbix < 2 || next[0] != '=' || next[1] != '?')
				{
					buffer.zkcvmdyz((byte)' ');
				}
			}
		}

		words = SplitEncodedWords(buffer.zkcvmdza());
		buffer.zkcvmdzd();

		for (index = 0;
			index < words.Length;
			index++)
		{
			zwvtxlci wordCharset = "";
			zwvtxlci wordEncoding = "";
			zwvtxlci word = words[index];
			zwvtxlci wordText = new zwvtxlci();

			if (DecodeEncodedWord(word, ref wordCharset, ref wordEncoding, ref wordText))
			{
				// A nonzero zlhakrxt result on either name counts as a change. After
				// =?utf-8?B?..?= then =?iso-8859-1?Q?..?=, the utf-8 bytes are flushed before the
				// second word's bytes are added.
				bool changed = ((zwvtxlci.zlhakrxt(wordCharset, currentCharset) != 0) ||
					(zwvtxlci.zlhakrxt(wordEncoding, currentEncoding) != 0));

				if ((buffer.zelakjyk > 0) && changed)
				{
					FlushEncodedText(ref buffer, ref result, currentCharset);
				}

				buffer.zkcvmdyw(wordText);
				currentCharset = wordCharset;
				currentEncoding = wordEncoding;
			}
			else
			{
				if (buffer.zelakjyk > 0)
				{
					FlushEncodedText(ref buffer, ref result, currentCharset);
				}

				currentCharset = "";
				currentEncoding = "";
				// textEncoding may already have been switched to the charset of the last encoded
				// word.
				result.Append(word.zlhakryc(textEncoding));
			}
		}

		if (buffer.zelakjyk > 0)
		{
			FlushEncodedText(ref buffer, ref result, currentCharset);
		}

		return result.ToString();
	}

	/// <summary>
	/// Looks the charset up again because DecodeEncodedWord has already switched textEncoding to
	/// the next word's charset. If this name cannot be resolved, whatever textEncoding holds is
	/// used.
	/// </summary>
	private void FlushEncodedText(ref zwvtxlcj buffer, ref StringBuilder result,
		zwvtxlci charsetName)
	{
		try
		{
			textEncoding = Encoding.GetEncoding(charsetName.ToString());
			detectedCharset = charsetName.ToString();
		}
		catch
		{
		}

		result.Append(buffer.zkcvmdzb(textEncoding));
		buffer.zkcvmdzd();
	}


	/// <summary>
	/// Returns true once the '?' after the charset and after the encoding are both found, even
	/// without a closing '?='; the rest of the word is then the text. B and Q, in either case, are
	/// decoded, and any other letter returns the text undecoded.
	/// </summary>
	private bool DecodeEncodedWord(zwvtxlci word, ref zwvtxlci charsetName,
		ref zwvtxlci encodingName, ref zwvtxlci text)
	{
		int start = 0;
		int position = word.zlhakrxj("=?", start);

		if (position == -1)
		{
			return false;
		}

		position += 2;

		start = position;
		position = word.zlhakrxp((byte)'?', start);
		if (position == -1)
		{
			return false;
		}

		charsetName = word.zlhakrxz(start, position - start);

		try
		{
			// A language suffix such as 'utf-8*en' is cut off, and the caller gets the shortened
			// name.
			int languageStart = charsetName.zlhakrxn((byte)'*');
			if (languageStart != -1)
			{
				charsetName = charsetName.zlhakrxz(0, languageStart);
			}

			textEncoding = Encoding.GetEncoding(charsetName.ToString());
			detectedCharset = charsetName.ToString();

		}
		catch
		{
		}

		start = position + 1;
		position = word.zlhakrxp((byte)'?', start);
		if (position == -1)
		{
			return false;
		}

		encodingName = word.zlhakrxz(start, position - start);

		start = position + 1;
		position = word.zlhakrxj("?=", start);

		zwvtxlci encodedText;

		if (position == -1)
		{
			encodedText = word.zlhakrxy(start);
		}
		else
		{
			encodedText = word.zlhakrxz(start, position - start);
		}

		if (encodingName.zweukbix > 0)
		{
			if ((encodingName[0] == 'B') || (encodingName[0] == 'b'))
			{
				byte[] decoded = null;
				// The first call's return value sizes the array; the second call fills it.
				decoded = new byte[zwvtxlfk.znmnpymz(encodedText.zlhakrya(), ref decoded)];
				zwvtxlfk.znmnpymz(encodedText.zlhakrya(), ref decoded);
				text = new zwvtxlci(decoded, 0, decoded.Length);
				return true;
			}
		}

		if (encodingName.zweukbix > 0)
		{
			if ((encodingName[0] == 'q') || (encodingName[0] == 'Q'))
			{
				byte[] decoded = null;
				decoded = new byte[zwvtxlfk.znmnpync(encodedText.zlhakrya(), ref decoded)];

				for (int index = 0;
					index < encodedText.zweukbix;
					index++)
				{
					// In Q encoding '_' (95) stands for a space (32). The bytes are replaced in
					// place after the sizing call and before the decoding call.
					if (encodedText[index] == 95)
					{
						encodedText[index] = 32;
					}
				}

				zwvtxlfk.znmnpync(encodedText.zlhakrya(), ref decoded);

				text = new zwvtxlci(decoded, 0, decoded.Length);
				return true;
			}
		}

		text = encodedText;

		return true;
	}

	/// <summary>
	/// Returns the index just past the '?' that ends the encoding name, or -1 if a delimiter is
	/// missing. For '=?utf-8?B?SGk=?=' it sets 'utf-8' and 'B' and returns 10.
	/// </summary>
	private static int FindEncodedWordText(zwvtxlci word, ref zwvtxlci charsetName,
		ref zwvtxlci encodingName)
	{
		int start = 0;
		int position = 0;

		position = word.zlhakrxj("=?", start);

		if (position == -1)
		{
			return position;
		}

		position += 2;

		start = position;
		position = word.zlhakrxp((byte)'?', start);
		if (position == -1)
		{
			return position;
		}

		charsetName = word.zlhakrxz(start, position - start);

		start = position + 1;

		position = word.zlhakrxp((byte)'?', start);

		if (position == -1)
		{
			return position;
		}

		encodingName = word.zlhakrxz(start, position - start);

		return position + 1;
	}

	/// <summary>
	/// Each encoded word runs from '=?' through its '?='. For 'Hi =?a?Q?x?= there' the parts are
	/// 'Hi ', '=?a?Q?x?=' and ' there'. Runs for which zlhakrwz is true are not kept.
	/// </summary>
	private static zwvtxlci[] SplitEncodedWords(zwvtxlci text)
	{
		zwvtxlci part, rest;
		List<zwvtxlci> parts = new List<zwvtxlci>();
		int start = 0;
		int position = -1;

		while ((position = text.zlhakrxj("=?", start)) != -1)
		{
			part = text.zlhakrxz(start, position - start);
			if (!zwvtxlci.zlhakrwz(part))
			{
				parts.Add(part);
			}

			start = position;

			// Searching from two past '=?' keeps its '?' from being read as a closing '?='.
			position += 2;
			position = text.zlhakrxj("?=", position);

			//in "?Q?=XX" the "?=" starts the encoded text, it does not end the word
			if (position >= 2 &&
				(text[position - 1] == 'Q' || text[position - 1] == 'q') &&
				text[position - 2] == '?')
			{
				position = text.zlhakrxj("?=", position + 2);
			}

			// With no closing '?=', start still points at the '=?', so the final block keeps
			// everything from there as one part.
			if (position == -1)
			{
				break;
			}

			position += 2;
			part = text.zlhakrxz(start, position - start);

			parts.Add(part);

			start = position;
		}

		if (start < text.zweukbix)
		{
			rest = text.zlhakrxy(start);
			parts.Add(rest);
		}

		return parts.ToArray();
	}

	/// <summary>
	/// Joins the segments' raw bytes without decoding them.
	/// </summary>
	private zwvtxlci GetContinuedParameter(string name)
	{
		zwvtxlcj result = new zwvtxlcj();
		List<KeyValuePair<int, zwvtxlci>> segments = new List<KeyValuePair<int, zwvtxlci>>();

		IList<string> keys =
			parameters.Keys;

		IList<zwvtxlci> values =
				parameters.Values;

		for (int index = 0;
			index < parameters.Count;
			index++)
		{
			string key = keys[index];

			// Compares only the first name.Length characters, ignoring case, so 'FileName*0'
			// matches 'filename'. The '*' check that follows stops 'filenames' from matching.
			if (string.Compare(key, 0, name, 0,
				name.Length, true) == 0)
			{
				if ((key.Length > name.Length) &&
					(key[name.Length] == '*'))
				{
					// Matches keys made of the name, then '*', then anything, such as "filename*0"
					// or "filename*1*", in order of their segment number; the result is empty when
					// nothing matches.
					int segment = GetSegmentNumber(key, name.Length);
					// Insertion keeps segments in ascending number order whatever order the keys
					// arrive in. Keys filename*0, filename*1*, filename*10, filename*2 end up as
					// 0, 1, 2, 10. Equal numbers keep their arrival order.
					int insertAt = segments.Count;
					while (insertAt > 0 && segments[insertAt - 1].Key > segment)
					{
						insertAt--;
					}
					segments.Insert(insertAt, new KeyValuePair<int, zwvtxlci>(segment, values[index]));
				}
			}
		}

		foreach (KeyValuePair<int, zwvtxlci> item in segments)
		{
			result.zkcvmdyw(item.Value);
		}

		return result.zkcvmdza();
	}

	/// <summary>
	/// Reads the digits after the '*' at start: 'filename*12*' gives 12, and a bare 'filename*'
	/// gives 0.
	/// </summary>
	private static int GetSegmentNumber(string key, int start)
	{
		int number = 0;
		for (int i = start + 1; i < key.Length && key[i] >= '0' && key[i] <= '9'; i++)
		{
			number = number * 10 + (key[i] - '0');
		}
		return number;
	}

	private string GetDecodedContinuedParameter(string name)
	{
		StringBuilder result = new StringBuilder();
		List<KeyValuePair<int, zwvtxlci>> segments = new List<KeyValuePair<int, zwvtxlci>>();

		IList<string> keys =
			parameters.Keys;

		IList<zwvtxlci> values =
				parameters.Values;

		for (int index = 0;
			index < parameters.Count;
			index++)
		{
			string key = keys[index];

			if (string.Compare(key, 0, name, 0,
				name.Length, true) == 0)
			{
				if ((key.Length > name.Length) &&
					(key[name.Length] == '*'))
				{
					// Segments are decoded in the order of their number, as GetContinuedParameter
					// joins them: "filename*10" sorts before "filename*2".
					int segment = GetSegmentNumber(key, name.Length);
					int insertAt = segments.Count;
					while (insertAt > 0 && segments[insertAt - 1].Key > segment)
					{
						insertAt--;
					}
					segments.Insert(insertAt, new KeyValuePair<int, zwvtxlci>(segment, values[index]));
				}
			}
		}

		foreach (KeyValuePair<int, zwvtxlci> item in segments)
		{
			// Segment 0, which also covers a lone 'name*', may carry charset'language' and set
			// parameterEncoding. Because it comes first, later segments are read in that charset.
			if (item.Key == 0)
			{
				result.Append(DecodeExtendedValue(item.Value));
			}
			else
			{
				result.Append(UnescapePercent(UnfoldLines(item.Value)).zlhakrwt().zlhakryc(parameterEncoding));
			}
		}

		return result.ToString();
	}

	/// <summary>
	/// Returns the text unchanged when it has no LF; otherwise joins its lines, each passed through
	/// zlhakrwu, with single spaces.
	/// </summary>
	private zwvtxlci UnfoldLines(zwvtxlci text)
	{
		zwvtxlcj result;
		int position = text.zlhakrxn((byte)'\n');

		if (position == -1)
		{
			return text;
		}

		zwvtxlci[] lines = text.zlhakrwd(10, true);

		result = new zwvtxlcj();

		for (int index = 0;
			index < lines.Length;
			index++)
		{
			result.zkcvmdyw(lines[index].zlhakrwu());

			if (index < lines.Length - 1)
			{
				result.zkcvmdyz((byte)' ');
			}
		}

		return result.zkcvmdza();
	}

	/// <summary>
	/// For "utf-8'en'%C3%A9" the charset becomes utf-8, 'en' is skipped and the bytes C3 A9 are
	/// read as UTF-8. An unknown charset leaves parameterEncoding as it was.
	/// </summary>
	private string DecodeExtendedValue(zwvtxlci text)
	{
		int position;
		zwvtxlci charsetName;

		zwvtxlci value = UnescapePercent(UnfoldLines(text));

		position = value.zlhakrxn((byte)'\'');
		// With no apostrophe, the whole value is read with the current parameterEncoding.
		if (position == -1)
		{
			return value.zlhakrwt().zlhakryc(parameterEncoding);
		}

		charsetName = value.zlhakrxz(0, position);
		position++;

		try
		{
			parameterEncoding = Encoding.GetEncoding(charsetName.ToString());
			detectedCharset = charsetName.ToString();
		}
		catch
		{
		}

		value = value.zlhakrxy(position);

		// With only one apostrophe, as in "iso-8859-1'abc", no language is skipped and 'abc' is
		// the value.
		position = value.zlhakrxp((byte)'\'', 0);
		if (position != -1)
		{
			value = value.zlhakrxy(position + 1);
		}

		value = value.zlhakrwt();
		return value.zlhakryc(parameterEncoding);
	}

	/// <summary>
	/// Replaces '%' plus two hex digits with that byte. A '%' without two valid hex digits is kept
	/// literally, with the text after it. 'a%41b' gives 'aAb' and 'a%4' stays 'a%4'.
	/// </summary>
	private static zwvtxlci UnescapePercent(zwvtxlci text)
	{
		int start = 0, position = -1;
		byte decoded = 0;
		zwvtxlcj result = new zwvtxlcj();

		while ((position = text.zlhakrxp((byte)'%', start)) != -1)
		{
			result.zkcvmdyw(text.zlhakrxz(start, position - start));
			position++;
			start = position;

			if (start + 1 >= text.zweukbix)
			{
				result.zkcvmdyz((byte)'%');
				continue;
			}

			decoded = 0;
			if (!TryParseHexByte(text[start],
				text[start + 1], ref decoded))
			{
				result.zkcvmdyz((byte)'%');
				continue;
			}

			result.zkcvmdyz(decoded);
			start += 2;
		}

		if (result.zelakjyk > 0 && start < text.zweukbix)
		{
			result.zkcvmdyw(text.zlhakrxy(start));
		}

		// Nothing is written only when text has no '%', so the input is returned unchanged.
		if (result.zelakjyk <= 0)
		{
			return text;
		}

		return result.zkcvmdza();
	}

	/// <summary>
	/// Accepts 0-9, A-F and a-f; '4' and '1' give (4 &lt;&lt; 4) + 1 = 65. On false, value is left
	/// as passed.
	/// </summary>
	private static bool TryParseHexByte(byte high, byte low, ref byte value)
	{
		int highValue, lowValue;

		if (high >= 0x30 && high <= 0x39)
		{
			highValue = high - 0x30;
		}
		else if (high >= 0x41 && high <= 0x46)
		{
			highValue = 10 + high - 0x41;
		}
		else if (high >= 0x61 && high <= 0x66)
		{
			highValue = 10 + high - 0x61;
		}
		else
		{
			return false;
		}

		if (low >= 0x30 && low <= 0x39)
		{
			lowValue = low - 0x30;
		}
		else if (low >= 0x41 && low <= 0x46)
		{
			lowValue = 10 + low - 0x41;
		}
		else if (low >= 0x61 && low <= 0x66)
		{
			lowValue = 10 + low - 0x61;
		}
		else
		{
			return false;
		}

		value = (byte)((highValue << 4) + lowValue);

		return true;
	}

	private bool parseParameters;
	/// <summary>
	/// Null until EnsureParsed runs. Keys ignore case, and SortedList keeps them in key order,
	/// which the continuation search walks by index.
	/// </summary>
	private SortedList<string, zwvtxlci> parameters;
	private zwvtxlci rawValue;
	private zwvtxlci mainValue;
	private string charset = "utf-8";
	/// <summary>
	/// Set by the Charset setter and by each charset lookup that succeeds during decoding.
	/// </summary>
	private string detectedCharset = "utf-8";
	private Encoding textEncoding = Encoding.UTF8;
	private Encoding parameterEncoding = Encoding.UTF8;

}
