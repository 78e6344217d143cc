namespace IxneVexMail;

using System;
using System.Security;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.ComponentModel;
using System.Runtime.InteropServices.ComTypes;

/// <summary>
/// Client for a local named pipe that exchanges framed messages: a big-endian header followed by a
/// body.
/// </summary>
internal class zwjmhpyy
{
	protected nint pipeHandle;
	protected static string pipeName;
	[DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	protected static extern nint CreateFileA(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);
	[DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	protected static extern bool ReadFile(nint handle, nint buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, nint overlapped);
	[DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	protected static extern bool WriteFile(nint handle, nint buffer, uint numberOfBytesToWrite, ref uint numberOfBytesWritten, nint overlapped);
	[DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	protected static extern bool CloseHandle(nint handle);
	[DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	protected static extern bool WaitNamedPipeA(string name, uint timeout);
	[DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	protected static extern bool SetNamedPipeHandleState(nint handle, ref uint mode, nint maxCollectionCount, nint collectDataTimeout);
	protected static nint invalidHandle;
	protected static uint openExisting;
	protected static uint genericRead;
	protected static uint genericWrite;
	protected static uint errorPipeBusy;
	protected static uint readModeMessage;
	protected static uint pipeWait;

	protected static int headerSize;
	public static int zcqtfctc;

	public zwjmhpyy()
	{
		this.pipeHandle = new IntPtr(-1);
	}

	/// <summary>
	/// Opens the pipe in message read mode; while every instance is busy it waits up to 10 seconds
	/// per try and retries.
	/// </summary>
	public void zsrcavsk()
	{
		int errorCode;
		do
		{
			pipeHandle = CreateFileA(pipeName, genericRead | genericWrite, 0, IntPtr.Zero, openExisting, 0, IntPtr.Zero);

			if (pipeHandle != invalidHandle)
			{
				uint mode = readModeMessage | pipeWait;
				SetNamedPipeHandleState(pipeHandle, ref mode, IntPtr.Zero, IntPtr.Zero);
				return;
			}

			errorCode = zwjmhpyv.ztkublxt();
			// Only ERROR_PIPE_BUSY is retried; any other failure throws at once.
			if (errorCode != errorPipeBusy)
				throw new Win32Exception(errorCode);

		} while (WaitNamedPipeA(pipeName, 10000));
		errorCode = zwjmhpyv.ztkublxt();
		throw new Win32Exception(errorCode);
	}

	/// <summary>
	/// Frame header: three 32-bit ints in network byte order.
	/// </summary>
	public struct zlctjknz
	{
		public int zysvrxsn;
		public zlctjkny zysvrxso;
		public int zysvrxsp;
	}

	public enum zlctjkny
	{
		zvrqxumj,
		zvrqxumk,
		zvrqxuml,
		zvrqxumm,
		zvrqxumn
	}

	public struct zlctjkoa
	{
		public zlctjknz zltavmjv;
		public int zltavmjw;
		public string zltavmjx;
	}

	/// <summary>
	/// Reads one frame: a 12-byte header, then exactly the byte count the header's third field
	/// gives.
	/// </summary>
	public zlctjkoa zsrcavsl()
	{
		zlctjkoa mailItem = new zlctjkoa();
		byte[] contentBuffer;
		int signature;
		int command;
		int totalLength;

		contentBuffer = new byte[headerSize];
		zsrcavsp(contentBuffer, 0, headerSize);

		IntPtr unmanagedPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(headerSize);
		Marshal.Copy(contentBuffer, 0, unmanagedPtr, headerSize);

		signature = System.Runtime.InteropServices.Marshal.ReadInt32(unmanagedPtr);
		command = System.Runtime.InteropServices.Marshal.ReadInt32(AddOffset(unmanagedPtr, 4));
		totalLength = System.Runtime.InteropServices.Marshal.ReadInt32(AddOffset(unmanagedPtr, 8));

		mailItem.zltavmjv.zysvrxsn = IPAddress.NetworkToHostOrder(signature);
		mailItem.zltavmjv.zysvrxso = (zlctjkny)(IPAddress.NetworkToHostOrder(command));
		mailItem.zltavmjv.zysvrxsp = IPAddress.NetworkToHostOrder(totalLength);

		System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPtr);

		// The body starts with a 4-byte inner length that is skipped; a length of 10 gives a
		// 6-byte string from offset 4.
		contentBuffer = new byte[mailItem.zltavmjv.zysvrxsp];
		zsrcavsp(contentBuffer, 0, mailItem.zltavmjv.zysvrxsp);

		mailItem.zltavmjw = mailItem.zltavmjv.zysvrxsp - 4;
		mailItem.zltavmjx = Encoding.Default.GetString(contentBuffer, 4, mailItem.zltavmjw);

		return mailItem;
	}


	/// <summary>
	/// Pointer arithmetic sized for the process, so 32-bit processes do not overflow ToInt64
	/// conversions.
	/// </summary>
	private static nint AddOffset(nint pointer, int offset)
	{
        if(Marshal.SizeOf(typeof(nint)) == Marshal.SizeOf(typeof(int)))
            return new IntPtr(pointer.ToInt32() + offset);
        return new IntPtr(pointer.ToInt64() + offset);
	}

	/// <summary>
	/// Sends a 16-byte header (three header fields and the inner length) and then the body; the
	/// first field is always replaced with zcqtfctc.
	/// </summary>
	public void zsrcavsn(zlctjkoa message)
	{
		int signature;
		int command;
		int totalLength;
		byte[] contentBuffer;
		byte[] buffer;

		message.zltavmjv.zysvrxsn = zcqtfctc;
		signature = IPAddress.HostToNetworkOrder(message.zltavmjv.zysvrxsn);
		command = IPAddress.HostToNetworkOrder((int)message.zltavmjv.zysvrxso);
		totalLength = IPAddress.HostToNetworkOrder(message.zltavmjv.zysvrxsp);

		// Encoding.Default is UTF-8 on .NET 8, so the byte count can differ from the string
		// length.
		contentBuffer = Encoding.Default.GetBytes(message.zltavmjx);
		var internalLen = IPAddress.HostToNetworkOrder(message.zltavmjw);

		var unmanagedPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(4*4);

		System.Runtime.InteropServices.Marshal.WriteInt32(unmanagedPtr, signature);
		System.Runtime.InteropServices.Marshal.WriteInt32(AddOffset(unmanagedPtr, 4), command);
		System.Runtime.InteropServices.Marshal.WriteInt32(AddOffset(unmanagedPtr, 8), totalLength);
		System.Runtime.InteropServices.Marshal.WriteInt32(AddOffset(unmanagedPtr, 12), internalLen);

		buffer = new byte[4 * 4];

		System.Runtime.InteropServices.Marshal.Copy(unmanagedPtr, buffer, 0, 16);
		System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPtr);

		zsrcavso(buffer, 0, buffer.Length);
		zsrcavso(contentBuffer, 0, contentBuffer.Length);
	}

	/// <summary>
	/// Writes in chunks of at most 8194 bytes and advances by the count WriteFile reports, so
	/// partial writes are resumed.
	/// </summary>
	public void zsrcavso(byte[] data, int offset, int count)
	{
		int remaining = count;
		int chunkLimit = 8194;

		while (remaining > 0)
		{
			var bytesToWrite = remaining;
			uint result;

			if (bytesToWrite > chunkLimit)
			{
				bytesToWrite = chunkLimit;
			}

			var bufPtr = Marshal.AllocHGlobal(bytesToWrite);
			Marshal.Copy(data, offset + (count - remaining), bufPtr, bytesToWrite);

			result = 0;
			WriteFile(pipeHandle, bufPtr, (uint)bytesToWrite, ref result, IntPtr.Zero);
			Marshal.FreeHGlobal(bufPtr);

			// A write that reports zero bytes counts as failure and throws with the last Win32
			// error.
			if (result == 0)
				throw new Win32Exception(zwjmhpyv.ztkublxt());

			remaining -= (int)result;
		}
	}

	/// <summary>
	/// Blocks until count bytes have arrived; each call asks only for the bytes still missing, so
	/// data for the next frame is not consumed.
	/// </summary>
	public void zsrcavsp(byte[] data, int offset, int count)
	{
        int totalBytesRead = 0;
		while (true)
		{
			uint smallDataLen;
			IntPtr bufPtr;
			uint bytesRead;

			smallDataLen = (uint)(count - totalBytesRead);
			bufPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)smallDataLen);
			bytesRead = 0;

			ReadFile(pipeHandle, bufPtr, smallDataLen, ref bytesRead, IntPtr.Zero);
			// Zero bytes read means the pipe closed or failed, so the read throws instead of
			// looping forever.
			if (bytesRead == 0)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(bufPtr);
				throw new Win32Exception(zwjmhpyv.ztkublxt());
			}

			System.Runtime.InteropServices.Marshal.Copy(bufPtr, data, offset + totalBytesRead, (int)bytesRead);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(bufPtr);

			totalBytesRead += (int)bytesRead;
			if (totalBytesRead >= count)
				break;
		}
	}

	/// <summary>
	/// Safe to call more than once, because the handle is reset to invalid after closing.
	/// </summary>
	public void zsrcavsq()
	{
		if (pipeHandle != invalidHandle)
		{
			CloseHandle(pipeHandle);
			pipeHandle = new IntPtr(-1);
		}
	}

	static zwjmhpyy()
	{
		pipeName = "\\\\.\\pipe\\{CA70788E-5739-40f7-8CC7-AEB09FC482F0}";
		genericWrite = 0x40000000;
		invalidHandle = new IntPtr(-1);
		pipeWait = 0x00;
		openExisting = 0x03;
		errorPipeBusy = 0xE7;
		// The receive header holds three ints; send writes a fourth, the inner length, which the
		// reader skips inside the body.
		headerSize = 3 * 4;
		readModeMessage = 0x02;
		genericRead = 0x80000000;
		zcqtfctc = 0xEF01;
	}

}
