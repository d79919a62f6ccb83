/*
 * Stand-in for the Windows Runtime's async operations (Windows.Foundation) and in-memory streams
 * (Windows.Storage.Streams), which Mono does not have. An operation here does its work when it is
 * made, so it has finished before its Completed handler is set, and setting the handler calls it at
 * once. Only the members that LocalOcrEngine uses are here.
 */
using System;
using System.IO;

namespace Windows.Foundation {
public enum AsyncStatus {
    Completed,
    Error
}

public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

public interface IAsyncOperation<TResult> {
    AsyncOperationCompletedHandler<TResult> Completed { get; set; }
    TResult GetResults();
}

internal sealed class FinishedOperation<TResult> : IAsyncOperation<TResult> {
    private readonly TResult result;
    private readonly Exception error;
    private AsyncOperationCompletedHandler<TResult> completed;

    public FinishedOperation(Func<TResult> work) {
        try {
            result = work();
        } catch (Exception exception) {
            error = exception;
        }
    }

    public AsyncOperationCompletedHandler<TResult> Completed {
        get {
            return completed;
        }
        set {
            completed = value;
            if (value != null) {
                value(this, error == null ? AsyncStatus.Completed : AsyncStatus.Error);
            }
        }
    }

    public TResult GetResults() {
        if (error != null) {
            throw error;
        }
        return result;
    }
}
}

namespace Windows.Storage.Streams {
using Windows.Foundation;

public sealed class InMemoryRandomAccessStream : IDisposable {
    internal readonly MemoryStream Data = new MemoryStream();

    public void Seek(ulong position) {
        Data.Position = (long)position;
    }

    public void Dispose() {
        Data.Dispose();
    }
}

public sealed class DataWriter : IDisposable {
    private readonly MemoryStream pending = new MemoryStream();
    private InMemoryRandomAccessStream stream;

    public DataWriter(InMemoryRandomAccessStream outputStream) {
        stream = outputStream;
    }

    public void WriteBytes(byte[] value) {
        pending.Write(value, 0, value.Length);
    }

    /// <summary>
    /// Moves the bytes written so far into the stream and gives their count.
    /// </summary>
    public IAsyncOperation<uint> StoreAsync() {
        return new FinishedOperation<uint>(delegate {
            uint count = (uint)pending.Length;
            pending.WriteTo(stream.Data);
            pending.SetLength(0);
            return count;
        });
    }

    public IAsyncOperation<bool> FlushAsync() {
        return new FinishedOperation<bool>(delegate { return true; });
    }

    public InMemoryRandomAccessStream DetachStream() {
        InMemoryRandomAccessStream detached = stream;
        stream = null;
        return detached;
    }

    /// <summary>
    /// Closes the stream too, unless it was detached.
    /// </summary>
    public void Dispose() {
        if (stream != null) {
            stream.Dispose();
        }
    }
}
}
