// Stand-in for the Windows Runtime metadata attributes that IxneVexMail writes on its types (Version, Threading and
// MarshalingBehavior of Windows.Foundation.Metadata, and ReadOnlyArray of System.Runtime.InteropServices.WindowsRuntime);
// plain .NET attributes: nothing here reads Windows Runtime metadata, so they take their arguments and keep none.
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
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>The array parameter is only read by the method.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ReadOnlyArrayAttribute : Attribute
    {
    }
}
