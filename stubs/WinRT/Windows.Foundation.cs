// Stand-in for the Windows.Foundation (WinRT) members the helpers call: the asynchronous operation
// types, the typed event handler, the memory buffer reference a SoftwareBitmap's buffer hands
// out (read through the COM interface IMemoryBufferByteAccess), and the Rect a recognised word's
// box is given in. Done<T> and DoneAction are the
// stand-in's own: operations that have already finished, which the other stand-ins hand back.
using System;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IMemoryBufferReference : IDisposable
    {
        uint Capacity { get; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        void Close();
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    public interface IAsyncAction : IAsyncInfo
    {
        AsyncActionCompletedHandler Completed { get; set; }
        void GetResults();
    }

    // An operation that finished with a result, or failed with an error.
    public sealed class Done<T> : IAsyncOperation<T>
    {
        readonly T result;
        public Done(T result) { this.result = result; Status = AsyncStatus.Completed; }
        public Done(Exception error) { ErrorCode = error; Status = AsyncStatus.Error; }
        public AsyncStatus Status { get; private set; }
        public Exception ErrorCode { get; private set; }
        public void Cancel() { }
        public void Close() { }
        // As in WinRT, a handler set after the end runs at once.
        public AsyncOperationCompletedHandler<T> Completed { get { return null; } set { if (value != null) value(this, Status); } }
        public T GetResults() { if (ErrorCode != null) throw ErrorCode; return result; }
    }

    public sealed class DoneAction : IAsyncAction
    {
        public DoneAction(Exception error = null) { ErrorCode = error; Status = error == null ? AsyncStatus.Completed : AsyncStatus.Error; }
        public AsyncStatus Status { get; private set; }
        public Exception ErrorCode { get; private set; }
        public void Cancel() { }
        public void Close() { }
        public AsyncActionCompletedHandler Completed { get { return null; } set { if (value != null) value(this, Status); } }
        public void GetResults() { if (ErrorCode != null) throw ErrorCode; }
    }
}
