/// <summary>
/// Plain holder with no validation: every buffer starts null and the flag false until a caller
/// assigns them, and callers must handle null.
/// </summary>
internal class BinaryFieldSet
{
    byte[] field1;
    byte[] field2;
    byte[] field3;
    byte[] field4;
    byte[] field5;
    byte[] field6;
    byte[] field7;
    byte[] field8;
    bool flag;
    /// <summary>
    /// Getters and setters hand out the same array reference, so changing its bytes changes what
    /// this object holds.
    /// </summary>
    public byte[] Field1
    {
        get { return this.field1; }
        set { this.field1 = value; }
    }
    public byte[] Field2
    {
        get { return this.field2; }
        set { this.field2 = value; }
    }
    public byte[] Field3
    {
        get { return this.field3; }
        set { this.field3 = value; }
    }
    public byte[] Field4
    {
        get { return this.field4; }
        set { this.field4 = value; }
    }
    public byte[] Field5
    {
        get { return this.field5; }
        set { this.field5 = value; }
    }
    public byte[] Field6
    {
        get { return this.field6; }
        set { this.field6 = value; }
    }
    public byte[] Field7
    {
        get { return this.field7; }
        set { this.field7 = value; }
    }
    public byte[] Field8
    {
        get { return this.field8; }
        set { this.field8 = value; }
    }
    public bool Flag
    {
        get { return this.flag; }
        set { this.flag = value; }
    }
    public BinaryFieldSet()
    {
    }
}
