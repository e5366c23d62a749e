// Stand-in for the WinRT async plumbing (Windows.Foundation, the AsTask/GetAwaiter extensions and
// IBuffer.ToArray) that 003_nordavik's bluetooth code awaits. WinRT does not exist under Mono; an
// operation here is a plain Task with a cancellation source.
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>
    /// Only operations made by this stub's AsyncOperation can become tasks here, because AsTask
    /// casts to it; WinRT's AsTask accepts any IAsyncOperation.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        void Cancel();
        TResult GetResults();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        internal readonly Task<TResult> Task;

        internal AsyncOperation(System.Func<CancellationToken, Task<TResult>> work)
        {
            Task = System.Threading.Tasks.Task.Run(() => work(cancel.Token));
        }

        internal static AsyncOperation<TResult> From(System.Func<TResult> work)
        {
            return new AsyncOperation<TResult>(token => System.Threading.Tasks.Task.FromResult(work()));
        }

        public void Cancel()
        {
            cancel.Cancel();
        }

        public TResult GetResults()
        {
            // GetResults here blocks until the work finishes, while WinRT's GetResults fails when
            // the operation has not yet completed.
            return Task.GetAwaiter().GetResult();
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task;
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((global::Windows.Storage.Streams.Buffer)source).Data.Clone();
        }
    }
}
