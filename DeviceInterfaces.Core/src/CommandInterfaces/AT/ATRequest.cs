/*
 * Base for requests to a device that answers in text lines. Each received line goes to ParseLine,
 * which finishes the request on an exact "OK" or on a line starting with "ERROR", and ignores
 * other lines unless a subclass overrides it. WrapUp fills Result and completes the task only on
 * its first call. Handled is the same task without its result type, for code that only needs to
 * await completion.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;


namespace DeviceInterfaces.Core.CommandInterfaces.AT
{
    public abstract class ATRequest
    {
        // ReSharper disable once InconsistentNaming
        public const string CommandEnd = "\r";

        // ReSharper disable once InconsistentNaming
        public const string RequestResponseOk = "OK";

        // ReSharper disable once InconsistentNaming
        public const string RequestResponseError = "ERROR";

        /// <summary>
        /// Monitor locks are reentrant, so ParseLine can call WrapUp while holding this lock. The
        /// lock also makes the IsHandled check and set a single step for competing callers.
        /// </summary>
        protected object internalLock = new object();

        /// <summary>
        /// By default an answer is expected, no data line is required and no custom timeout is set.
        /// </summary>
        protected ATRequest()
        {
            DataToSend = null;
            IsHandled = false;
            ExpectsAnswer = true;
            ExpectsData = false;
            DataReceived = false;
            CustomRequestTimeout = null;
        }

        protected internal IEnumerable<byte> DataToSend { get; set; }

        internal Task Handled { get; set; }

        protected bool IsHandled { get; set; }

        protected internal bool ExpectsAnswer { get; set; }

        protected bool ExpectsData { get; set; }

        /// <summary>
        /// A subclass sets this when it sees its data line. If ExpectsData is set and this stays
        /// false, OK finishes the request with NoData.
        /// </summary>
        protected bool DataReceived { get; set; }

        protected internal int? CustomRequestTimeout { get; set; }

        protected internal abstract void ParseLine(string line);

        internal abstract void WrapUp(bool success, RequestResult.RequestError error = RequestResult.RequestError.None, string errorMessage = null);
    }

    public abstract class ATRequest<T> : ATRequest
        where T : RequestResult
    {
        protected ATRequest(T result)
        {
            Result = result;

            TaskCompletionSource = new TaskCompletionSource<T>();
            Task = TaskCompletionSource.Task;
            Handled = Task;
        }

        public Task<T> Task { get; protected set; }

        internal TaskCompletionSource<T> TaskCompletionSource { get; private set; }

        protected T Result { get; private set; }

        protected internal override void ParseLine(string line)
        {
            lock (internalLock)
            {
                if (IsHandled)
                    return;

                // This is an exact, case-sensitive match, so "OK " or "ok" falls through and is
                // ignored.
                if (line.Equals(RequestResponseOk))
                {
                    if (ExpectsData && !DataReceived)
                    {
                        WrapUp(false, RequestResult.RequestError.NoData);
                    }
                    else
                    {
                        WrapUp(true);
                    }
                }
                else if (line.StartsWith(RequestResponseError, StringComparison.Ordinal))
                {
                    WrapUp(false, RequestResult.RequestError.ErrorMessage, GetErrorMessage(line));
                }
            }
        }

        protected string GetErrorMessage(string line)
        {
            // Example: "ERROR=42" has length 8 > 6 and '=' at index 5, giving "42"; "ERROR=" and
            // plain "ERROR" both give null.
            if (line.StartsWith(RequestResponseError, StringComparison.Ordinal) && line.Length > RequestResponseError.Length + 1 && line[RequestResponseError.Length] == '=')
                return line.Substring(RequestResponseError.Length + 1);

            return null;
        }

        internal override void WrapUp(bool success, RequestResult.RequestError error = RequestResult.RequestError.None, string errorMessage = null)
        {
            lock (internalLock)
            {
                if (IsHandled)
                    return;

                IsHandled = true;

                Result.Success = success;
                Result.Error = error;
                Result.ErrorMessage = errorMessage;

                TaskCompletionSource?.TrySetResult(Result);
            }
        }

        protected byte[] EncodeDataToSend(string data)
        {
            // Null or empty input gives an empty array, and characters outside ASCII encode as
            // '?'.
            if (!string.IsNullOrEmpty(data))
                return Encoding.ASCII.GetBytes(data);

            return new byte[] { };
        }
    }
}
