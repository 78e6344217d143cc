namespace IxneVexMail;

using System;
using System.Collections.Generic;
using System.Text;

internal class zwjmhpyx
{
	/// <summary>
	/// Splits text on the separator, keeping separators that fall inside quotes; tokens are trimmed
	/// of spaces, tabs and separators, and empty ones are dropped.
	/// </summary>
	public static string[] zmdbuqlr(string text, char separator, char quote)
	{
		int position = 0;
		char current;
		StringBuilder sb = new StringBuilder();
		List<string> tokenarray = new List<string>();
		bool escaped;
		char[] trimchars = new char[3] {' ', '\t', separator };
		bool inQuote = false;

		while (position < text.Length)
		{
			current = text[position];
			position++;

			// A quote in the last position is not handled here; it falls to the final-character
			// branch so it still reaches the last token.
			if ((current == quote) && (position != text.Length))
			{
				sb.Append(current);

				escaped = false;
				// A backslash just before a closing quote keeps the quote state, so "a\"b" stays
				// one quoted run.
				if ((inQuote == true) && (position > 2))
				{
					if (text[position - 2] == '\\')
					{
						escaped = true;
					}
				}

				if (escaped == false)
				{
					inQuote = !inQuote;
				}
			}
			else
			{
				// The final character always goes to the else branch so the last token is flushed
				// here.
				if (((inQuote == true) || (current != separator)) && (position != text.Length))
				{
					sb.Append(current);
				}
				else
				{
					// The final character is kept unless it is a separator, e.g. "a;b" gives "a"
					// and "b".
					if (current != separator)
					{
						sb.Append(current);
					}

					string tokenString = sb.ToString().Trim(trimchars);
					if(tokenString.Length > 0)
					    tokenarray.Add(tokenString);
					sb.Remove(0, sb.Length);
				}
			}
		}

		if (sb.Length > 0)
		{
			string tokenString = sb.ToString().Trim(trimchars);
			if(tokenString.Length > 0)
			    tokenarray.Add(tokenString);
		}

		return tokenarray.ToArray();
	}
}
