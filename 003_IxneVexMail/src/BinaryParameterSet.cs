using System.Security;
using System.Runtime.CompilerServices;

using System.Net.Mime;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;


/// <summary>
/// Plain holder with no checks: every array starts null and the flag false until a caller sets
/// them, and any length, including empty or null, is accepted.
/// </summary>
internal class BinaryParameterSet
{
    private byte[] parameter1;
    private byte[] parameter2;
    private byte[] parameter3;
    private byte[] parameter4;
    private byte[] parameter5;
    private byte[] parameter6;
    private byte[] parameter7;
    private byte[] parameter8;
    private bool flag;

    public byte[] Parameter1
    {
        // The getter hands out the stored array itself, so changes made through it are seen by
        // every holder of this object; the same applies to all eight parameters.
        get { return parameter1; }
        // Stores the caller's reference, so later edits to that array show up here too.
        set { parameter1 = value; }
    }
    public byte[] Parameter2
    {
        get { return parameter2; }
        set { parameter2 = value; }
    }
    public byte[] Parameter3
    {
        get { return parameter3; }
        set { parameter3 = value; }
    }
    public byte[] Parameter4
    {
        get { return parameter4; }
        set { parameter4 = value; }
    }
    public byte[] Parameter5
    {
        get { return parameter5; }
        set { parameter5 = value; }
    }
    public byte[] Parameter6
    {
        get { return parameter6; }
        set { parameter6 = value; }
    }
    public byte[] Parameter7
    {
        get { return parameter7; }
        set { parameter7 = value; }
    }
    public byte[] Parameter8
    {
        get { return parameter8; }
        set { parameter8 = value; }
    }
    public bool Flag
    {
        get { return flag; }
        set { flag = value; }
    }
}
