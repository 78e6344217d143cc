namespace IxneVexMail;

using System;
using System.Text;

/// <summary>
/// Mutable character buffer with search and edit helpers; every index is a char position in the
/// buffer.
/// </summary>
internal class zwjmhpyw
{
	protected StringBuilder buffer = new StringBuilder();

	public zwjmhpyw()
	{

	}

	/// <summary>
	/// Returns the first index of the char, or -1 when absent or the buffer is empty.
	/// </summary>
	public int zquqsrqn(char value)
	{
		int position = -1;
		int i = 0;

		while (i < buffer.Length)
		{
			if (value == buffer[i])
			{
				position = i;
				break;
			}

			i++;
		}

		return position;
	}

	/// <summary>
	/// Convert.ToChar maps the byte to the char with the same code, 0 to 255, so only those chars
	/// can match.
	/// </summary>
	public int zquqsrqo(byte value)
	{
		return zquqsrqn(Convert.ToChar(value));
	}

	/// <summary>
	/// Scans from the end, so it returns the last index of the char, or -1.
	/// </summary>
	public int zquqsrqp(char value)
	{
		int position = -1;
		for(int i = buffer.Length - 1; i >= 0; i--)
		{
			if(value == buffer[i])
			{
				position = i;
				break;
			}
		}

		return position;
	}

	public int zquqsrqq(byte value)
	{
		return zquqsrqp(Convert.ToChar(value));
	}

	public int zquqsrqr()
	{
		return buffer.Length;
	}

	public void zquqsrqs()
	{
		buffer.Remove(0, buffer.Length);
	}

	public void zquqsrqt(int startIndex, int length)
	{
		buffer.Remove(startIndex, length);
	}

	public void zquqsrqu(int index, string value)
	{
		buffer.Insert(index, value);
	}

	public void zquqsrqv(int index, char value)
	{
		buffer.Insert(index, value);
	}

	public void zquqsrqw(int index, byte value)
	{
		buffer.Insert(index, Convert.ToChar(value));
	}

	public void zquqsrqx(int capacity)
	{
		buffer.EnsureCapacity(capacity);
	}

	/// <summary>
	/// Copies the range into a new buffer; later edits to either buffer do not affect the other.
	/// </summary>
	public zwjmhpyw zquqsrqy(int startIndex, int length)
	{
		zwjmhpyw substring = new zwjmhpyw();
		substring.zquqsrrc(zquqsrra(startIndex, length));
		return substring;
	}

	public zwjmhpyw zquqsrqz(int startIndex)
	{
		zwjmhpyw substring = new zwjmhpyw();
		substring.zquqsrrc(zquqsrrb(startIndex));
		return substring;
	}

	public string zquqsrra(int startIndex, int length)
	{
		return buffer.ToString(startIndex, length);
	}

	public string zquqsrrb(int startIndex)
	{
		// Takes everything from startIndex to the end; startIndex equal to the length yields an
		// empty string.
		return buffer.ToString(startIndex, buffer.Length - startIndex);
	}

	public void zquqsrrc(string value)
	{
		buffer.Append(value);
	}

	public void zquqsrrd(string value, int startIndex, int length)
	{
		buffer.Append(value.Substring(startIndex, length));
	}

	public void zquqsrre(char value)
	{
		buffer.Append(value);
	}

	public void zquqsrrf(byte value)
	{
		buffer.Append(Convert.ToChar(value));
	}

	public char zquqsrrg(int index)
	{
		return buffer[index];
	}

	public byte zquqsrrh(int index)
	{
		// Convert.ToByte throws OverflowException for any char above 255.
		return Convert.ToByte(buffer[index]);
	}

	public override string ToString()
	{
		return buffer.ToString();
	}
}
