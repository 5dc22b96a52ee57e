/*
 * Base for bootloader requests sent as binary packets. CreateCommandBuffer puts a payload behind a
 * five-byte header, the same header that BootLoaderCommandInterface scans for in received data.
 * That interface's queue loop writes DataToSend, then waits on Handled against its timeout, and
 * passes each complete reply packet to ParsePacket, which subclasses implement. WrapUp records the
 * outcome in Result and completes Task only on its first call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace DeviceInterfaces.Core.CommandInterfaces.BootLoader
{
    public abstract class BootLoaderRequest
    {
        protected object internalLock = new object();

        protected BootLoaderRequest()
        {
            DataToSend = null;
            IsHandled = false;
            ExpectsAnswer = true;
        }

        protected internal IEnumerable<byte> DataToSend { get; set; }

        internal Task Handled { get; set; }

        protected bool IsHandled { get; set; }

        protected internal bool ExpectsAnswer { get; set; }

        /// <summary>
        /// The length is a byte, so a payload holds at most 255 bytes.
        /// </summary>
        protected byte[] CreateCommandBuffer(byte id, byte[] data)
        {
            return CreateCommandBuffer(id, data, 0, (byte)data.Length);
        }

        /// <summary>
        /// Layout: start byte, id, length, id XOR length, start byte, then length payload bytes
        /// taken from data at offset. Example: id 0x02 with three bytes gives an 8-byte buffer 55
        /// 02 03 01 55 d0 d1 d2, since 0x02 ^ 0x03 = 0x01.
        /// </summary>
        protected byte[] CreateCommandBuffer(byte id, byte[] data, int offset, byte length)
        {
            var buffer = new byte[5 + length];

            buffer[0] = Defines.HeaderStartStop;
            buffer[1] = id;
            buffer[2] = length;
            buffer[3] = (byte)(buffer[1] ^ buffer[2]);
            buffer[4] = Defines.HeaderStartStop;

            // Throws if offset plus length runs past the end of data.
            Array.Copy(data, offset, buffer, 5, length);

            return buffer;
        }

        protected internal abstract void ParsePacket(IEnumerable<byte> packet);

        protected internal abstract void WrapUp(bool success, RequestResult.RequestError errorState = RequestResult.RequestError.None, string errorMessage = null);
    }

    public abstract class BootLoaderRequest<T> : BootLoaderRequest
        where T : RequestResult
    {
        protected BootLoaderRequest(T result)
        {
            Result = result;

            // A reply completes the request on the thread that delivers the device's data; the
            // queue loop waiting on it must not go on (and block in its wait) on that thread.
            TaskCompletionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Task = TaskCompletionSource.Task;
            Handled = Task;
        }

        public Task<T> Task { get; protected set; }

        internal TaskCompletionSource<T> TaskCompletionSource { get; private set; }

        protected T Result { get; private set; }

        /// <summary>
        /// The first call wins. A timeout or abort that arrives after a reply, or a reply after
        /// either, returns at the IsHandled check without touching Result.
        /// </summary>
        protected internal override void WrapUp(bool success, RequestResult.RequestError errorState = RequestResult.RequestError.None, string errorMessage = null)
        {
            lock (internalLock)
            {
                if (IsHandled)
                    return;

                IsHandled = true;

                Result.Success = success;
                Result.Error = errorState;
                Result.ErrorMessage = errorMessage;

                TaskCompletionSource?.TrySetResult(Result);
            }
        }
    }
}
