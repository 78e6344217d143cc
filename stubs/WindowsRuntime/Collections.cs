// Stand-in for the Windows Runtime collection and object interfaces that IxneVexMail implements or calls
// (Windows.Foundation IStringable; Windows.Foundation.Collections IVector<T>, IVectorView<T>,
// IIterable<T>, IIterator<T> and PropertySet; Windows.UI.Xaml.Interop IBindableIterable/IBindableIterator);
// runs on .NET collections.
using System.Collections.Generic;

namespace Windows.Foundation
{
    /// <summary>An object that gives its text through ToString.</summary>
    public interface IStringable
    {
        string ToString();
    }
}

namespace Windows.Foundation.Collections
{
    public interface IIterator<T>
    {
        T Current { get; }
        bool HasCurrent { get; }
        bool MoveNext();
        uint GetMany(T[] items);
    }

    public interface IIterable<T>
    {
        IIterator<T> First();
    }

    /// <summary>A read-only view of a vector.</summary>
    public interface IVectorView<T> : IIterable<T>
    {
        uint Size { get; }
        T GetAt(uint index);
        bool IndexOf(T value, out uint index);
        uint GetMany(uint startIndex, T[] items);
    }

    /// <summary>A list indexed by uint.</summary>
    public interface IVector<T> : IIterable<T>
    {
        uint Size { get; }
        T GetAt(uint index);
        IVectorView<T> GetView();
        bool IndexOf(T value, out uint index);
        void SetAt(uint index, T value);
        void InsertAt(uint index, T value);
        void RemoveAt(uint index);
        void Append(T value);
        void RemoveAtEnd();
        void Clear();
        uint GetMany(uint startIndex, T[] items);
        void ReplaceAll(T[] items);
    }

    /// <summary>A map of names to values; IxneVexMail fills it with XML namespace prefixes and URIs.</summary>
    public sealed class PropertySet : Dictionary<string, object>
    {
    }
}

namespace Windows.UI.Xaml.Interop
{
    public interface IBindableIterator
    {
        object Current { get; }
        bool HasCurrent { get; }
        bool MoveNext();
    }

    public interface IBindableIterable
    {
        IBindableIterator First();
    }
}
