// Stand-in for the Windows Runtime metadata attributes that IxneVexMail writes on its types (Windows.Foundation.Metadata,
// and ReadOnlyArray/WriteOnlyArray of System.Runtime.InteropServices.WindowsRuntime); plain .NET attributes: nothing
// here reads Windows Runtime metadata, so they take their arguments and keep none.
using System;

namespace Windows.Foundation.Metadata
{
    public enum ThreadingModel
    {
        Both = 3
    }

    public enum MarshalingType
    {
        Agile = 2
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version) { }
    }

    /// <summary>The interface identifier.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) { }
    }

    /// <summary>The interface belongs to that class only.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ExclusiveToAttribute : Attribute
    {
        public ExclusiveToAttribute(Type typeName) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior) { }
    }

    /// <summary>The class can be made with new: by its default constructor, or by the members of a factory interface.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version) { }
        public ActivatableAttribute(Type type, uint version) { }
    }

    /// <summary>The static members of the class, as an interface.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class StaticAttribute : Attribute
    {
        public StaticAttribute(Type type, uint version) { }
    }

    /// <summary>The Windows Runtime name of one overload of a method.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class OverloadAttribute : Attribute
    {
        public OverloadAttribute(string method) { }
    }

    /// <summary>Marks the overload that a caller without overloads gets.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class DefaultOverloadAttribute : Attribute
    {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>The array parameter is only read by the method.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ReadOnlyArrayAttribute : Attribute
    {
    }

    /// <summary>The array parameter is only written by the method.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class WriteOnlyArrayAttribute : Attribute
    {
    }
}
