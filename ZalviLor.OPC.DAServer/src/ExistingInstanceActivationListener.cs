/*
 * Runs a long-lived background loop that lets a second launch of the program hand control to this
 * one over a named pipe. Each pass creates a fresh pipe server instance and waits for a client,
 * checking the shutdown event and cancellation once a second. It then reads a single line; when
 * that line equals the expected request, it invokes the activation callback and writes back the
 * acknowledgement line. The loop ends when the shutdown event is set, Dispose cancels it, or the
 * pipe is disposed. Other failures are logged and retried after a short pause.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviLor.OPC.DAServer
{
    internal sealed class ExistingInstanceActivationListener : IDisposable
    {
        private readonly WaitHandle _shutdownEvent;
        private readonly Action _onActivationRequested;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private Task _listenerTask;
        private bool _disposed;

        public ExistingInstanceActivationListener(WaitHandle shutdownEvent, Action onActivationRequested)
        {
            _shutdownEvent = shutdownEvent ?? throw new ArgumentNullException(nameof(shutdownEvent));
            _onActivationRequested = onActivationRequested ?? throw new ArgumentNullException(nameof(onActivationRequested));
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public void Start()
        {
            if (_listenerTask != null)
            {
                return;
            }

            // LongRunning gives the blocking loop its own thread rather than a pool thread. The
            // token also keeps the task from starting if Dispose has already cancelled it.
            _listenerTask = Task.Factory.StartNew(
                ListenLoop,
                _cancellationTokenSource.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _cancellationTokenSource.Cancel();

            try
            {
                // The loop rechecks cancellation at least once a second, so a one-second wait
                // normally lets it exit. Exceptions from the task are swallowed, so Dispose does
                // not throw from the wait.
                _listenerTask?.Wait(1000);
            }
            catch
            {
            }

            _cancellationTokenSource.Dispose();
        }

        private void ListenLoop()
        {
            var token = _cancellationTokenSource.Token;
            while (!token.IsCancellationRequested && !_shutdownEvent.WaitOne(0))
            {
                try
                {
                    // A new server instance is created on each pass and disposed at its end, so
                    // each instance serves at most one connection.
                    using (var pipeServer = new NamedPipeServerStream(
                        Program.ExistingInstanceActivationPipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous))
                    {
                        var connectAsyncResult = pipeServer.BeginWaitForConnection(null, null);
                        while (!token.IsCancellationRequested && !_shutdownEvent.WaitOne(0))
                        {
                            // Index 0 is the shutdown event and index 1 is the pending connection.
                            // WaitTimeout after 1000 ms just loops to recheck the token.
                            var waitResult = WaitHandle.WaitAny(new[] { _shutdownEvent, connectAsyncResult.AsyncWaitHandle }, 1000);
                            if (waitResult == 1)
                            {
                                break;
                            }

                            // Shutdown during the wait returns from the whole loop, not just from
                            // this pass.
                            if (waitResult == 0)
                            {
                                return;
                            }
                        }

                        // Reached when the inner loop stopped because of cancellation or shutdown
                        // rather than a connection, so the pending connect is abandoned.
                        if (token.IsCancellationRequested || _shutdownEvent.WaitOne(0))
                        {
                            break;
                        }

                        pipeServer.EndWaitForConnection(connectAsyncResult);

                        // leaveOpen is true for both the reader and the writer, so the pipe is
                        // closed only by the outer using.
                        using (var reader = new StreamReader(pipeServer, Encoding.UTF8, false, 1024, true))
                        using (var writer = new StreamWriter(pipeServer, new UTF8Encoding(false), 1024, true))
                        {
                            writer.AutoFlush = true;
                            var request = reader.ReadLine();
                            // The line is compared ordinally. Any other text, or null when the
                            // client closes first, is ignored and gets no reply.
                            if (string.Equals(request, Program.ExistingInstanceActivationRequest, StringComparison.Ordinal))
                            {
                                // The callback runs on this listener thread before the
                                // acknowledgement is sent, so the client waits until the callback
                                // returns.
                                _onActivationRequested();
                                writer.WriteLine(Program.ExistingInstanceActivationAck);
                            }
                        }
                    }
                }
                catch (IOException ex) when (ex.Message != null && ex.Message.IndexOf("所有的管道范例都在使用中", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // 管线忙时下轮循环重建监听即可。
                    Thread.Sleep(200);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Warning("监听已有实例接管请求失败。", ex);
                    Thread.Sleep(200);
                }
            }
        }
    }
}
