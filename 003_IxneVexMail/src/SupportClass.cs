/// <summary>
/// Holds nothing but a public constructor that does nothing.
/// </summary>
internal class SupportClass {
    public SupportClass() {
    }
}
