/*
 * Forwards file paths from a second launch to the running instance over a named pipe scoped to the
 * current Windows session. Send connects, writes a 4-byte length and then the JSON array of paths,
 * and waits for a one-byte acknowledgment. The listener started in the constructor serves one
 * client at a time: it validates the message, passes the paths to the receive callback and replies
 * with 1. Dispose cancels the listener and waits for its loop to end.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalneNo.Utilites;

/// <summary>Simple local channel for forwarding one file-open request to the running copy.</summary>
internal sealed class InstanceOpenChannel : IDisposable
{
    /// <summary>
    /// 64 KiB, checked by both the sender and the receiver.
    /// </summary>
    private const int MaxMessageBytes = 64 * 1024;
    /// <summary>
    /// Including the session ID keeps instances in different Windows sessions on separate pipes.
    /// </summary>
    private static string PipeName =>
        "ZaltaFen.UnionLabel.Open." + Process.GetCurrentProcess().SessionId;

    private readonly CancellationTokenSource stop = new();
    private readonly Action<string[]> receive;
    private readonly Task listener;

    public InstanceOpenChannel(Action<string[]> receive)
    {
        this.receive = receive;
        // Listening starts as soon as the object is built. The callback runs from the listener's
        // continuation, which is not necessarily the UI thread.
        listener = ListenAsync();
    }

    public static void Send(string[] paths)
    {
        // Blocks the caller until the whole exchange completes or the 15-second timeout expires.
        // Any failure surfaces as an exception from GetResult.
        Task.Run(async () =>
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            var data = JsonSerializer.SerializeToUtf8Bytes(paths);
            if (data.Length > MaxMessageBytes)
                throw new IOException("Слишком много файлов в запросе открытия.");
            // The length uses BitConverter on both sides, so the byte order matches on the same
            // machine.
            await pipe.WriteAsync(BitConverter.GetBytes(data.Length), timeout.Token);
            await pipe.WriteAsync(data, timeout.Token);
            await pipe.FlushAsync(timeout.Token);
            var ack = new byte[1];
            // Because Send waits for this acknowledgment, it returns only after receive has run in
            // the listening instance.
            await pipe.ReadExactlyAsync(ack, timeout.Token);
            if (ack[0] != 1) throw new IOException("Запрос открытия не принят.");
        }).GetAwaiter().GetResult();
    }

    async Task ListenAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // With one server instance and CurrentUserOnly, there is a single pending pipe,
                // and only clients of the same user can connect.
                using var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
                // Each accepted connection gets 5 seconds, and the limit is also linked to the
                // stop token.
                using var connectionTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                //Время передачи файлов не сокращается, но исчезает бесконечный вход
                connectionTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                var header = new byte[4];
                await pipe.ReadExactlyAsync(header, connectionTimeout.Token).ConfigureAwait(false);
                int length = BitConverter.ToInt32(header, 0);
                // A length outside 1..65536 is rejected before the buffer is allocated.
                if (length <= 0 || length > MaxMessageBytes)
                    throw new IOException("Invalid open request size.");
                var data = new byte[length];
                await pipe.ReadExactlyAsync(data, connectionTimeout.Token).ConfigureAwait(false);
                var paths = JsonSerializer.Deserialize<string[]>(data);
                // A null array or any blank path rejects the whole message without calling
                // receive. No acknowledgment is sent, so the sender's read fails.
                if (paths == null || Array.Exists(paths, string.IsNullOrWhiteSpace))
                    throw new IOException("Invalid open request.");
                receive(paths);
                await pipe.WriteAsync(new byte[] { 1 }, connectionTimeout.Token).ConfigureAwait(false);
                await pipe.FlushAsync(connectionTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                //Завершение приложения
                break;
            }
            catch (Exception exception)
            {
                // Other errors are logged, and the loop waits 250 ms before creating a fresh pipe.
                // Cancellation during that pause ends the loop.
                Log.Write($"File open channel: {exception}");
                try { await Task.Delay(250, stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    public void Dispose()
    {
        // Отменяет токен и даёт слушателю отработать через await в ListenAsync
        stop.Cancel();
        // Дождаться остановки слушателя, чтобы не было гонки при освобождении токена
        listener.GetAwaiter().GetResult();
        stop.Dispose();
    }
}
