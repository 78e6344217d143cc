/// <summary>
/// Plain holder grouping a byte array with two further public fields.
/// </summary>
internal class DataBlock
{
    public byte[] Data;
    public zwvtxleg Kind;
    public zwvtxlei Mode;
}
