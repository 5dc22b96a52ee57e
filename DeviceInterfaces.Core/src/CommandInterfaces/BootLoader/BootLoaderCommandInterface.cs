using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DeviceInterfaces.Core.CommunicationInterfaces;


namespace DeviceInterfaces.Core.CommandInterfaces.BootLoader
{
    /// <summary>
    /// Sends boot-loader packets one at a time from a queue on a background loop and hands each
    /// incoming framed packet to the request that is currently pending.
    /// </summary>
    public class BootLoaderCommandInterface : IDisposable
    {
        private readonly int requestTimeout;

        private readonly ICommunicationInterface communicationInterface;

        private CancellationTokenSource cancellationTokenSource;

        private CancellationToken cancellationToken;

        private Task handleRequestQueueTask;

        private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);

        private readonly Queue<BootLoaderRequest> requestQueue = new Queue<BootLoaderRequest>();

        private readonly List<byte> receivedData = new List<byte>();

        private readonly object currentRequestLock = new object();

        private readonly object receivedDataLock = new object();

        private BootLoaderRequest currentRequest;

        private bool isDisposed;

        public BootLoaderCommandInterface(ICommunicationInterface communicationInterface, int requestTimeout)
        {
            this.communicationInterface = communicationInterface ?? throw new ArgumentNullException(nameof(communicationInterface));
            this.communicationInterface.DataReceived += CommunicationInterface_DataReceived;

            this.requestTimeout = requestTimeout;

            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;

            // The loop starts at once and runs until Dispose cancels the token.
            handleRequestQueueTask = Task.Run(() => HandleRequestQueueAsync(cancellationToken), cancellationToken);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            if (disposing)
            {
                communicationInterface.DataReceived -= CommunicationInterface_DataReceived;
                // Cancel must come before Set so the woken loop sees cancellation and aborts the
                // queued requests instead of waiting again.
                cancellationTokenSource.Cancel();
                waitHandle.Set();
                isDisposed = true;
            }
        }

        public Task<T> HandleRequestAsync<T>(BootLoaderRequest<T> request) where T : RequestResult
        {
            if (request == null)
                throw new NullReferenceException(nameof(request));

            if (isDisposed)
            {
                // After disposal no loop is running, so the request completes at once as Aborted
                // rather than waiting forever.
                request.WrapUp(false, RequestResult.RequestError.Aborted);
                return request.Task;
            }

            lock (requestQueue)
            {
                requestQueue.Enqueue(request);
                // Setting the event inside the lock keeps the enqueue and the wake-up together, so
                // the loop cannot miss the new request.
                waitHandle.Set();
            }

            return request.Task;
        }

        /// <summary>
        /// Takes one request per wake-up; the event is reset only once the queue is empty, so every
        /// queued request is taken in turn.
        /// </summary>
        private async void HandleRequestQueueAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                BootLoaderRequest request = null;
                try
                {
                    // Cancel can resume this loop on the thread that is still inside Dispose,
                    // before Dispose sets the event, so a cancelled loop must not wait again.
                    cancellationToken.ThrowIfCancellationRequested();
                    waitHandle.WaitOne();

                    cancellationToken.ThrowIfCancellationRequested();

                    lock (requestQueue)
                    {
                        if (requestQueue.Count > 0)
                        {
                            request = requestQueue.Dequeue();
                        }

                        // Reset under the lock that the enqueue and its Set share, so a Set from a
                        // later enqueue is not lost.
                        if (requestQueue.Count == 0)
                        {
                            waitHandle.Reset();
                        }
                    }

                    if (request == null)
                        return;

                    // The receive handler reads currentRequest under the same lock, so replies
                    // only reach the request that is in flight.
                    lock (currentRequestLock)
                    {
                        currentRequest = request;
                    }

                    if (!await communicationInterface.WriteDataAsync(currentRequest.DataToSend?.ToArray()).ConfigureAwait(false))
                    {
                        currentRequest.WrapUp(false, RequestResult.RequestError.IOError);
                    }
                    else if (!currentRequest.ExpectsAnswer)
                    {
                        currentRequest.WrapUp(true);
                    }
                    else
                    {
                        // The Delay uses the token, so cancellation during the wait surfaces as
                        // OperationCanceledException and the request is aborted.
                        var task = await Task.WhenAny(
                            currentRequest.Handled,
                            Task.Delay(requestTimeout, cancellationToken)).ConfigureAwait(false);

                        if (task != currentRequest.Handled)
                        {
                            // WrapUp is ignored if a reply completed the request in the meantime,
                            // so a late reply and the timeout cannot both set the result.
                            currentRequest.WrapUp(false, RequestResult.RequestError.Timeout);
                        }
                    }

                    lock (currentRequestLock)
                    {
                        currentRequest = null;
                    }

                    request = null;
                }
                catch (OperationCanceledException)
                {
                    // Abort current request.
                    if (request != null)
                    {
                        currentRequest.WrapUp(false, RequestResult.RequestError.Aborted);
                    }

                    // Abort all enqueued requests.
                    lock (requestQueue)
                    {
                        foreach (var enqueuedRequest in requestQueue)
                        {
                            enqueuedRequest.WrapUp(false, RequestResult.RequestError.Aborted);
                        }
                    }

                    return;
                }
                catch (Exception)
                {
                    // A failed write fails the request in flight; the loop goes on with the next.
                    request?.WrapUp(false, RequestResult.RequestError.IOError);
                    lock (currentRequestLock)
                    {
                        currentRequest = null;
                    }
                }
            }
        }

        /// <summary>
        /// Frame: start byte, id, payload length, id XOR length, start byte, then the payload.
        /// Example: id 0x10 with 3 payload bytes gives an 8-byte packet.
        /// </summary>
        private static bool ParseResponsePacket(List<byte> response, out List<byte> packet)
        {
            packet = null;

            // "Scan" received data for headers.
            // We need at least 5 byte for a valid header, if we have a header but not the actual received packet,
            // continue checking the rest of the received data.
            for (var index = 0; index < response.Count - 4; index++)
            {
                // A header begins and ends with the start/stop byte and holds id XOR length.
                if (response[index] == Defines.HeaderStartStop && response[index + 4] == Defines.HeaderStartStop
                    && response[index + 3] == (byte)(response[index + 1] ^ response[index + 2]))
                {
                    var payloadLength = response[index + 2];

                    // Yes, now check if the packet is complete (response needs to be at least header plus length of payload).
                    if (response.Count >= index + 5 + payloadLength)
                    {
                        packet = response.GetRange(index, 5 + payloadLength);
                        // Removes everything up to the end of the packet, including leading bytes
                        // that belong to no frame.
                        response.RemoveRange(0, index + 5 + payloadLength);

                        return true;
                    }
                }
            }

            return false;
        }

        private void CommunicationInterface_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null || e.Data.Count() == 0)
                return;

            lock (receivedDataLock)
            {
                receivedData.AddRange(e.Data);

                // A single chunk may hold several packets, so parsing repeats until no complete
                // frame is left.
                while (ParseResponsePacket(receivedData, out List<byte> packet))
                {
                    lock (currentRequestLock)
                    {
                        // Packets that arrive while no request is pending are dropped.
                        currentRequest?.ParsePacket(packet);
                    }
                }
            }
        }
    }
}
