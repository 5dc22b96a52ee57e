/*
 * Queues text commands and runs them one at a time on a background loop: HandleRequestAsync
 * enqueues a request and signals the event, and the loop writes the request's bytes, then either
 * completes it at once or blocks until the request reports it was handled or the timeout passes.
 * Incoming bytes are decoded as ASCII, added to a text buffer and split into "\r"-terminated
 * lines. Each line goes first to the registered parsers and otherwise to the request in flight.
 * The loop and the receive handler share currentRequest under its own lock. Dispose cancels the
 * token and wakes the loop, which then aborts the request in flight and the queued ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using DeviceInterfaces.Core.CommunicationInterfaces;


namespace DeviceInterfaces.Core.CommandInterfaces.AT
{
    /// <summary>
    /// Sends text commands one at a time and routes each received line either to the registered
    /// message parsers or to the pending request.
    /// </summary>
    public class ATCommandInterface : IDisposable
    {
        // ReSharper disable once InconsistentNaming
        public const string ResponseLineEnd = "\r";

        /// <summary>
        /// Milliseconds passed to Task.Wait; it applies when a request sets no CustomRequestTimeout
        /// of its own.
        /// </summary>
        private readonly int requestTimeout;

        private readonly ICommunicationInterface communicationInterface;

        /// <summary>
        /// Signalled by each enqueue, by Dispose and by the error path of the loop.
        /// </summary>
        private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);

        /// <summary>
        /// Also used as its own lock object by the enqueue, the loop and the abort path.
        /// </summary>
        private readonly Queue<ATRequest> requestQueue = new Queue<ATRequest>();

        private readonly List<IATMessageParser> messageParser = new List<IATMessageParser>();

        private readonly object currentRequestLock = new object();

        private readonly object receivedDataLock = new object();

        private CancellationTokenSource cancellationTokenSource;

        private CancellationToken cancellationToken;

        private Task handleRequestQueueTask;

        private ATRequest currentRequest;

        private bool isDisposed;

        /// <summary>
        /// Holds text received after the last complete line until its "\r" arrives.
        /// </summary>
        private string receivedData = "";

        public ATCommandInterface(ICommunicationInterface communicationInterface, int requestTimeout)
        {
            this.communicationInterface = communicationInterface ?? throw new ArgumentNullException(nameof(communicationInterface));
            this.communicationInterface.DataReceived += CommunicationInterface_DataReceived;

            this.requestTimeout = requestTimeout;

            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;

            // The loop starts at once and runs until cancellation makes it return.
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
                // Cancel comes before Set, so the woken loop sees cancellation at its next check
                // and aborts the queue instead of waiting again.
                cancellationTokenSource.Cancel();
                waitHandle.Set();
                isDisposed = true;
            }
        }

        public Task<T> HandleRequestAsync<T>(ATRequest<T> request)
            where T : RequestResult
        {
            if (request == null)
                throw new NullReferenceException(nameof(request));

            if (isDisposed)
            {
                request.WrapUp(false, RequestResult.RequestError.Aborted);
                return request.Task;
            }

            lock (requestQueue)
            {
                requestQueue.Enqueue(request);
                // Setting the event inside the lock keeps the enqueue and the wake-up together.
                waitHandle.Set();
            }

            return request.Task;
        }

        private async void HandleRequestQueueAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                ATRequest request = null;
                try
                {
                    waitHandle.WaitOne();
                    // The reset comes before the drain, so an enqueue during the drain sets the
                    // event again; the extra wake-up then finds an empty queue and breaks out of
                    // the inner loop.
                    waitHandle.Reset();

                    // Drains the whole queue per wake-up, so requests enqueued before the event
                    // was reset are not left waiting.
                    while (true)
                    {
                        request = null;

                        cancellationToken.ThrowIfCancellationRequested();

                        lock (requestQueue)
                        {
                            if (requestQueue.Count > 0)
                            {
                                request = requestQueue.Dequeue();
                            }
                        }

                        if (request == null)
                            break;

                        lock (currentRequestLock)
                        {
                            // The request is published before the write, so a reply that arrives
                            // right after the write already reaches it.
                            currentRequest = request;
                        }

                        // A false result from the write fails the request as IOError without
                        // waiting for a reply.
                        if (!await communicationInterface.WriteDataAsync(request.DataToSend?.ToArray()).ConfigureAwait(false))
                        {
                            request.WrapUp(false, RequestResult.RequestError.IOError);
                        }
                        else if (!request.ExpectsAnswer)
                        {
                            request.WrapUp(true);
                        }
                        else
                        {
                            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                            if (!request.Handled.Wait(request.CustomRequestTimeout ?? requestTimeout, cancellationToken))
                            {
                                // The wait uses CustomRequestTimeout when set, else the
                                // constructor value; for example null with requestTimeout 1000
                                // waits up to 1000 ms. Wait returns false on timeout, and
                                // cancellation during the wait throws OperationCanceledException,
                                // handled below.
                                request.WrapUp(false, RequestResult.RequestError.Timeout);
                            }
                        }

                        lock (currentRequestLock)
                        {
                            // Cleared so lines that arrive after completion are not handed to a
                            // finished request.
                            currentRequest = null;
                        }

                        // Cleared so that a later cancellation does not try to abort a request
                        // that already completed.
                        request = null;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Abort current request.
                    if (request != null)
                    {
                        // Reached only when cancellation came after a request was taken from the
                        // queue.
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

                    // The loop ends for good; requests sent after disposal are aborted directly by
                    // HandleRequestAsync.
                    return;
                }
                catch (Exception)
                {
                    // A failed write fails the request in flight; the loop wakes again for the
                    // requests still queued.
                    request?.WrapUp(false, RequestResult.RequestError.IOError);
                    lock (currentRequestLock)
                    {
                        currentRequest = null;
                    }

                    waitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Splits off one line that ends in "\r" and drops leading '\n' characters, so "\r\n" line
        /// ends also work. Returns false and keeps the rest when no terminator has arrived yet.
        /// </summary>
        protected virtual bool ParseLine(ref string line, ref string receivedData)
        {
            if (receivedData == null)
                return false;

            while (!string.IsNullOrEmpty(receivedData) && receivedData[0] == '\n')
                receivedData = receivedData.Substring(1);

            // Example: "\nOK\r\nERR" loses its leading '\n', "\r" is found at index 2, line
            // becomes "OK" and the rest is "\nERR"; the next call strips the '\n', finds no "\r"
            // and keeps "ERR".
            var index = receivedData.IndexOf(ResponseLineEnd, StringComparison.Ordinal);

            if (index == -1)
                return false;

            line = receivedData.Substring(0, index);
            // The +1 skips the single-character line end.
            receivedData = receivedData.Substring(index + 1);

            return true;
        }

        /// <summary>
        /// Ignored after disposal or for null. Parsers are asked in the order they were added.
        /// </summary>
        public void AddMessageParser(IATMessageParser parser)
        {
            if (isDisposed)
                return;

            if (parser == null)
                return;

            lock (messageParser)
            {
                // A parser added while a line is being dispatched waits for the lock and only sees
                // later lines.
                messageParser.Add(parser);
            }
        }

        private bool ParseReceivedMessage(string line)
        {
            lock (messageParser)
            {
                for (var index = 0; index < messageParser.Count; index++)
                {
                    // The first parser that accepts a line consumes it, and the request never sees
                    // it.
                    if (messageParser[index].ParseMessage(line))
                        return true;
                }
            }

            return false;
        }

        private void CommunicationInterface_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // Empty or null chunks leave the buffer untouched.
            if (e.Data == null || e.Data.Count() == 0)
                return;

            // Serializes overlapping receive events so appends and line splitting do not
            // interleave; the parser lock and the request lock are taken inside it, always in that
            // order.
            lock (receivedDataLock)
            {
                // ASCII decoding turns bytes above 0x7F into '?'.
                receivedData += Encoding.ASCII.GetString(e.Data.ToArray());

                string line = null;
                // One chunk can hold several lines, so each complete line is dispatched in the
                // order received.
                while (ParseLine(ref line, ref receivedData))
                {
                    if (!ParseReceivedMessage(line))
                    {
                        lock (currentRequestLock)
                        {
                            // Lines that no parser claims go to the pending request; with none
                            // pending they are dropped.
                            currentRequest?.ParseLine(line);
                        }
                    }
                }
            }
        }
    }
}
