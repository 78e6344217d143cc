/// <summary>
/// Holds eight byte arrays and one boolean, each behind a property that reads and writes its own
/// private field with no checks or conversion. Setters keep the array reference given, so later
/// edits to that array show through the getter.
/// </summary>
internal class RsaKey
{
    byte[] field1;
    byte[] field2;
    byte[] field3;
    byte[] field4;
    byte[] field5;
    byte[] field6;
    byte[] field7;
    byte[] field8;
    /// <summary>
    /// Stays false until Flag is set.
    /// </summary>
    bool flag;
    public byte[] Modulus
    {
        get { return this.field1; }
        set { this.field1 = value; }
    }
    public byte[] Exponent
    {
        get { return this.field2; }
        set { this.field2 = value; }
    }
    public byte[] D
    {
        get { return this.field3; }
        set { this.field3 = value; }
    }
    public byte[] P
    {
        get { return this.field4; }
        set { this.field4 = value; }
    }
    public byte[] Q
    {
        get { return this.field5; }
        set { this.field5 = value; }
    }
    public byte[] DP
    {
        get { return this.field6; }
        set { this.field6 = value; }
    }
    public byte[] DQ
    {
        get { return this.field7; }
        set { this.field7 = value; }
    }
    public byte[] InverseQ
    {
        get { return this.field8; }
        set { this.field8 = value; }
    }
    public bool Flag
    {
        get { return this.flag; }
        set { this.flag = value; }
    }
    /// <summary>
    /// Leaves every array null, so callers must set each property they need before reading it.
    /// </summary>
    public RsaKey()
    {
    }
}
