// Stand-in for the Windows Runtime async types that IxneVexMail calls (Windows.Foundation IAsyncAction and
// IAsyncOperation<T>; System.Runtime.InteropServices.WindowsRuntime AsyncInfo.Run; the GetAwaiter extensions of
// System.WindowsRuntimeSystemExtensions, which let them be awaited); runs on Task.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>An operation without a result, already started; awaited.</summary>
    public interface IAsyncAction
    {
    }

    /// <summary>An operation with a result, already started; awaited.</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    /// <summary>Task-backed IAsyncAction; its body is given the token of its own cancellation source.</summary>
    internal class AsyncAction : IAsyncAction
    {
        internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        internal Task Task;

        internal AsyncAction(Func<CancellationToken, Task> body)
        {
            Task = body(Cancellation.Token);
        }
    }

    /// <summary>Task-backed IAsyncOperation; its body is given the token of its own cancellation source.</summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        internal Task<TResult> Task;

        internal AsyncOperation(Func<CancellationToken, Task<TResult>> body)
        {
            Task = body(Cancellation.Token);
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>Starts a task-returning body as a Windows Runtime async action or operation.</summary>
    public static class AsyncInfo
    {
        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider)
        {
            return new AsyncAction(taskProvider);
        }

        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider)
        {
            return new AsyncOperation<TResult>(taskProvider);
        }
    }
}

namespace System
{
    /// <summary>Awaiting the Windows Runtime async types.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return ((AsyncAction)source).Task.GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task.GetAwaiter();
        }
    }
}
