/// <summary>
/// Holds eight byte arrays and a flag. The arrays stay null and the flag false until set, and
/// setters keep the caller's array reference without copying it.
/// </summary>
internal class ByteFieldSet {
    private byte[] field1;
    private byte[] field2;
    private byte[] field3;
    private byte[] field4;
    private byte[] field5;
    private byte[] field6;
    private byte[] field7;
    private byte[] field8;
    private bool flag;
    public byte[] Field1 {
        get {
            return field1;
        }
        set {
            field1 = value;
        }
    }
    public byte[] Field2 {
        get {
            return field2;
        }
        set {
            field2 = value;
        }
    }
    public byte[] Field3 {
        get {
            return field3;
        }
        set {
            field3 = value;
        }
    }
    public byte[] Field4 {
        get {
            return field4;
        }
        set {
            field4 = value;
        }
    }
    public byte[] Field5 {
        get {
            return field5;
        }
        set {
            field5 = value;
        }
    }
    public byte[] Field6 {
        get {
            return field6;
        }
        set {
            field6 = value;
        }
    }
    public byte[] Field7 {
        get {
            return field7;
        }
        set {
            field7 = value;
        }
    }
    public byte[] Field8 {
        get {
            return field8;
        }
        set {
            field8 = value;
        }
    }
    public bool Flag {
        get {
            return flag;
        }
        set {
            flag = value;
        }
    }
    public ByteFieldSet() {
    }
    /// <summary>
    /// Maps six fixed codes to results; any other code, including zero or negative ones, yields -1.
    /// Some mapped results are also negative, so callers must test for -1 exactly, not for any
    /// negative value.
    /// </summary>
    internal static int MapCode(int code) {
        switch (code) {
        case 122:
            return 248;
        case 123:
            return -12;
        case 124:
            return -249;
        case 131:
            return -248;
        case 136:
            return 240;
        case 138:
            return 252;
        default:
            return -1;
        }
    }
}
