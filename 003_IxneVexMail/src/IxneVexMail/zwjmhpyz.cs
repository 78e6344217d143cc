namespace IxneVexMail;

using System;
using System.Collections.Specialized;

internal class zwjmhpyz
{
	/// <summary>
	/// Parses "a=1; b=\"x;y\"" into name/value pairs; an item without '=' is stored under
	/// "X-Default".
	/// </summary>
	public static NameValueCollection zdlpnipx(string text)
	{
		string[] paramArray = zwjmhpyx.zmdbuqlr(text, ';', '\"');
		int i = 0;
		string item;
		int pos;
		string name;
		string value;
		
		NameValueCollection mapping = new NameValueCollection();
		while (i < paramArray.Length)
		{
			item = paramArray[i];
			pos = item.IndexOf('=');
			name = pos != -1 ? item.Substring(0, pos) : "X-Default";
			value = pos != -1 ? item.Substring(pos + 1) : item;
			name = name.Trim(" \t\r\n".ToCharArray()); 
			// Surrounding quotes are trimmed from values, but a backslash before an inner quote is
			// kept.
			value = value.Trim(" \t\r\n\"".ToCharArray());
			// NameValueCollection.Add keeps duplicate names by joining their values with commas.
			mapping.Add(name, value);
			i++;
		}

		return mapping;
	}
}
