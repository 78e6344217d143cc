/// <summary>
/// Wraps one named stream's bytes together with the typed values read from them. Each constructor
/// and the Data setter first read the name, then the bytes. A name starting with "__substg1.0_"
/// yields a hex property id and type taken from fixed positions in the name. A stream named
/// "__properties_version1.0" is read as a header followed by 16-byte entries, which are added to
/// Properties. The header length depends on the parent type. BuildProperties writes the edited list
/// back after that same header, and the typed accessors read or write _data according to
/// _propertyType.
/// </summary>
internal class MsgStream {
  /// <summary>
  /// Copies the input so later changes to the caller's array don't reach this instance; _name and
  /// _parentType must be set before parsing, because both parse steps depend on them.
  /// </summary>
  internal MsgStream(string name, byte[] data, zwjmhpyb parentType) {
    _name = name;
    _parentType = parentType;
    _data = new byte[data.Length];
    System.Buffer.BlockCopy(data, 0, _data, 0, data.Length);
    _size = data.Length;
    ParseStreamName();
    ParseProperties();
  }
  /// <summary>
  /// Reads exactly size bytes from the named stream of storage; the finally releases the COM stream
  /// even when reading or parsing throws.
  /// </summary>
  public MsgStream(string name, int size, IxneVexMail.SStorage.IStorage storage, zwjmhpyb parentType) {
    _size = size;
    _name = name;
    _parentType = parentType;
    System.Runtime.InteropServices.ComTypes.IStream stream = default;
    try {
      stream = storage.OpenStream(name, default, IxneVexMail.SStorage.STGM.SHARE_EXCLUSIVE, default);
      _data = new byte[size];
      // The bytes actually read are not reported back, so a stream shorter than size leaves zeros
      // at the end of _data.
      stream.Read(_data, _data.Length, default);
      ParseStreamName();
      ParseProperties();
    } finally {
      if (stream != null) {
        System.Runtime.InteropServices.Marshal.ReleaseComObject(stream);
      }
    }
  }
  public zwjmhpyh Properties {
    get {
      return _properties;
    }
  }
  /// <summary>
  /// The copy goes through the copying constructor, so its list is rebuilt from _data; list changes
  /// not yet written back by BuildProperties are not carried over.
  /// </summary>
  public MsgStream Clone() {
    return new MsgStream(_name, _data, _parentType);
  }
  public zwjmhpya PropertyType {
    get {
      return _propertyType;
    }
  }
  public zwjmhpyb ParentType {
    get {
      return _parentType;
    }
  }
  public string Name {
    get {
      return _name;
    }
    set {
      _name = value;
    }
  }
  public int Size {
    get {
      return _size;
    }
  }
  /// <summary>
  /// Assigning Data copies the array and re-parses, replacing the _properties list with the table
  /// entries of the new data.
  /// </summary>
  public byte[] Data {
    get {
      return _data;
    }
    set {
      _size = value.Length;
      _data = new byte[value.Length];
      System.Buffer.BlockCopy(value, 0, _data, 0, value.Length);
      ParseStreamName();
      // ParseProperties only appends, so without a fresh list the old entries would stay ahead of
      // the new ones.
      _properties = new zwjmhpyh();
      ParseProperties();
    }
  }
  public zwjmhpyc PropertyId {
    get {
      return _propertyId;
    }
    set {
      _propertyId = value;
    }
  }
  /// <summary>
  /// Reads from offset 0: zjlygctn as a signed 16-bit value, zjlygcto and zjlygctu as 32-bit, and
  /// any other type as 0; for example, setting 70000 under zjlygctn stores 4464. The setter
  /// overwrites in place and leaves Size unchanged.
  /// </summary>
  public int IntValue {
    get {
      switch (_propertyType) {
      case zwjmhpya.zjlygctn:
        return System.BitConverter.ToInt16(_data, 0);
      case zwjmhpya.zjlygcto:
        return System.BitConverter.ToInt32(_data, 0);
      case zwjmhpya.zjlygctu:
        return System.BitConverter.ToInt32(_data, 0);
      }
      return 0;
    }
    set {
      switch (_propertyType) {
      case zwjmhpya.zjlygctn: {
        byte[] bytes = System.BitConverter.GetBytes((short)value);
        System.Buffer.BlockCopy(bytes, 0, _data, 0, bytes.Length);
        break;
      }
      case zwjmhpya.zjlygcto: {
        byte[] bytes = System.BitConverter.GetBytes(value);
        System.Buffer.BlockCopy(bytes, 0, _data, 0, bytes.Length);
        break;
      }
      case zwjmhpya.zjlygctu: {
        byte[] bytes = System.BitConverter.GetBytes(value);
        System.Buffer.BlockCopy(bytes, 0, _data, 0, bytes.Length);
        break;
      }
      }
    }
  }
  /// <summary>
  /// Unlike Data, this keeps the caller's array itself and parses neither the name nor the table
  /// again.
  /// </summary>
  public byte[] RawData {
    get {
      return _data;
    }
    set {
      _data = value;
      _size = _data.Length;
    }
  }
  /// <summary>
  /// zjlygcty is always decoded as UTF-16, while zjlygctx and zjlygcub use the given encoding. The
  /// whole array is decoded, including any trailing bytes.
  /// </summary>
  public string GetString(System.Text.Encoding encoding) {
    switch (_propertyType) {
    case zwjmhpya.zjlygcty:
      return System.Text.Encoding.Unicode.GetString(_data, 0, _data.Length);
    case zwjmhpya.zjlygctx:
      return encoding.GetString(_data, 0, _data.Length);
    case zwjmhpya.zjlygcub:
      return encoding.GetString(_data, 0, _data.Length);
    default:
      return "";
    }
  }
  public string StringValue {
    get {
      switch (_propertyType) {
      case zwjmhpya.zjlygcty:
        return System.Text.Encoding.Unicode.GetString(_data, 0, _data.Length);
      case zwjmhpya.zjlygctx:
        return System.Text.Encoding.UTF8.GetString(_data, 0, _data.Length);
      case zwjmhpya.zjlygcub:
        return System.Text.Encoding.UTF8.GetString(_data, 0, _data.Length);
      default:
        return "";
      }
    }
    // Only zjlygcty and zjlygctx re-encode; for other types _data stays as it was, but _size is
    // still reset to its length.
    set {
      switch (_propertyType) {
      case zwjmhpya.zjlygcty:
        _data = System.Text.Encoding.Unicode.GetBytes(value);
        break;
      case zwjmhpya.zjlygctx:
        _data = System.Text.Encoding.UTF8.GetBytes(value);
        break;
      }
      _size = _data.Length;
    }
  }
  private void ParseStreamName() {
    // Case-insensitive prefix test; for "__substg1.0_0037001F", characters 12–15 give id 0x0037
    // and characters 16–19 give type 0x001F. Names shorter than 20 characters keep the previous
    // values.
    if (string.Compare(_name, 0, "__substg1.0_", 0, "__substg1.0_".Length, true) == 0) {
      if (_name.Length >= 20) {
        try {
          _propertyType = (zwjmhpya)ushort.Parse(_name.Substring(16, 4), System.Globalization.NumberStyles.HexNumber);
        } catch {
          _propertyType = zwjmhpya.zjlygctl;
        }
        try {
          _propertyId = (zwjmhpyc)ushort.Parse(_name.Substring(12, 4), System.Globalization.NumberStyles.HexNumber);
        } catch {
          _propertyId = (zwjmhpyc)0;
        }
      }
    }
  }
  /// <summary>
  /// Only the properties stream with a header of 24 bytes or more is changed; the count goes at
  /// offsets 8 and 16 in machine byte order.
  /// </summary>
  public void SetRecipientCount(int count) {
    if (string.Compare(_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0) {
      return;
    }
    int headerSize = 32;
    if (_parentType == zwjmhpyb.zfgexfcq || _parentType == zwjmhpyb.zfgexfcp) {
      headerSize = 8;
    }
    if (_parentType == zwjmhpyb.zfgexfcr) {
      headerSize = 24;
    }
    if (headerSize < 24) {
      return;
    }
    byte[] bytes = System.BitConverter.GetBytes(count);
    System.Buffer.BlockCopy(bytes, 0, _data, 8, bytes.Length);
    System.Buffer.BlockCopy(bytes, 0, _data, 16, bytes.Length);
  }
  /// <summary>
  /// Same rules as SetRecipientCount, but the count is written at offsets 12 and 20.
  /// </summary>
  public void SetAttachmentCount(int count) {
    if (string.Compare(_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0) {
      return;
    }
    int headerSize = 32;
    if (_parentType == zwjmhpyb.zfgexfcq || _parentType == zwjmhpyb.zfgexfcp) {
      headerSize = 8;
    }
    if (_parentType == zwjmhpyb.zfgexfcr) {
      headerSize = 24;
    }
    if (headerSize < 24) {
      return;
    }
    byte[] bytes = System.BitConverter.GetBytes(count);
    System.Buffer.BlockCopy(bytes, 0, _data, 12, bytes.Length);
    System.Buffer.BlockCopy(bytes, 0, _data, 20, bytes.Length);
  }
  private void ParseProperties() {
    if (string.Compare(_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0) {
      return;
    }
    // The header is 32 bytes by default, 8 for zfgexfcq or zfgexfcp, and 24 for zfgexfcr.
    int headerSize = 32;
    if (_parentType == zwjmhpyb.zfgexfcq || _parentType == zwjmhpyb.zfgexfcp) {
      headerSize = 8;
    }
    if (_parentType == zwjmhpyb.zfgexfcr) {
      headerSize = 24;
    }
    byte[] source = _data;
    // Example: 72 bytes with a 32-byte header gives (72-32)/16 = 2 entries; leftover bytes short
    // of a full entry are skipped, and data shorter than the header gives no entries.
    int count = (source.Length - headerSize) / 16;
    byte[] entry;
    for (int i = 0; i < count; i++) {
      entry = new byte[16];
      System.Buffer.BlockCopy(source, headerSize + i * 16, entry, 0, entry.Length);
      zwjmhpyi property = new zwjmhpyi(entry);
      _properties.zldbsqct(property);
    }
  }
  public void BuildProperties() {
    if (string.Compare(_name, 0, "__properties_version1.0", 0, "__properties_version1.0".Length, true) != 0) {
      return;
    }
    int headerSize = 32;
    if (_parentType == zwjmhpyb.zfgexfcq || _parentType == zwjmhpyb.zfgexfcp) {
      headerSize = 8;
    }
    if (_parentType == zwjmhpyb.zfgexfcr) {
      headerSize = 24;
    }
    // Example: three entries under a 24-byte header give 72 bytes, with the old header copied
    // first and each zwsaryri result placed in list order.
    byte[] result = new byte[headerSize + _properties.zsmtsdax * 16];
    System.Buffer.BlockCopy(_data, 0, result, 0, headerSize);
    for (int i = 0; i < _properties.zsmtsdax; i++) {
      System.Buffer.BlockCopy(_properties[i].zwsaryri(), 0, result, headerSize + 16 * i, 16);
    }
    _data = result;
  }
  /// <summary>
  /// Left at zfgexfco, the properties stream uses the 32-byte header.
  /// </summary>
  private zwjmhpyb _parentType = zwjmhpyb.zfgexfco;
  private string _name = "";
  private zwjmhpyh _properties = new zwjmhpyh();
  private zwjmhpyc _propertyId;
  private byte[] _data;
  private int _size;
  private zwjmhpya _propertyType;
}
