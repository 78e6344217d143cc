// Stand-in for the Windows Runtime async types that IxneVexMail calls (Windows.Foundation IAsyncAction and
// IAsyncOperation<T>; System.Runtime.InteropServices.WindowsRuntime AsyncInfo; the AsTask, GetAwaiter,
// AsAsyncAction and AsAsyncOperation extensions of System.WindowsRuntimeSystemExtensions); runs on Task.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>An operation without a result, already started; awaited directly or through AsTask.</summary>
    public interface IAsyncAction
    {
    }

    /// <summary>An operation with a result, already started; awaited directly or through AsTask.</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    /// <summary>Task-backed IAsyncAction. Cancelling it signals the token that its body was given.</summary>
    internal class AsyncAction : IAsyncAction
    {
        internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        internal Task Task;

        internal AsyncAction(Func<CancellationToken, Task> body)
        {
            Task = body(Cancellation.Token);
        }
    }

    /// <summary>Task-backed IAsyncOperation. Cancelling it signals the token that its body was given.</summary>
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
    /// <summary>Task views of the Windows Runtime async types, and the reverse.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// When the token is cancelled the operation is cancelled and the returned task ends as cancelled
        /// (await throws TaskCanceledException), even if the operation's body does not watch its token.
        /// </summary>
        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken)
        {
            AsyncAction action = (AsyncAction)source;
            return WhenDone(action.Task, action.Cancellation, cancellationToken);
        }

        public static async Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            AsyncOperation<TResult> operation = (AsyncOperation<TResult>)source;
            await WhenDone(operation.Task, operation.Cancellation, cancellationToken);
            return operation.Task.Result;
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return ((AsyncAction)source).Task.GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task.GetAwaiter();
        }

        public static IAsyncAction AsAsyncAction(this Task source)
        {
            return AsyncInfo.Run(token => source);
        }

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            return AsyncInfo.Run(token => source);
        }

        private static async Task WhenDone(Task task, CancellationTokenSource cancellation, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(cancellation.Cancel))
            {
                try
                {
                    // The operation's own token is cancelled first, so its body sees the cancellation before the caller goes on.
                    await task.WaitAsync(cancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException e) when (!(e is TaskCanceledException))
                {
                    throw new TaskCanceledException(e.Message, e, cancellationToken);
                }
            }
        }
    }
}
