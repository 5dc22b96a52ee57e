/*
 * Wraps one communication channel to an RFID reader so that only one of two command protocols, AT
 * commands or bootloader commands, is active on it at a time; switching to one disposes the other.
 * Callers send requests through the two Handle methods, which return false instead of a task when
 * the needed protocol is inactive or an update is running. The two firmware update paths share the
 * IsUpdating flag, claimed under internalLock, so only one update can start at a time, and both
 * end by restoring AT mode. Channel faults are forwarded as HasFaulted and set IsFaulted, except
 * while suppressFaulted is set during the SMD update's deliberate close and reopen of the channel.
 */
using DeviceInterfaces.Core.CommandInterfaces.AT;
using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
using DeviceInterfaces.Core.CommunicationInterfaces;
using DeviceInterfaces.RfidReader.CommandInterfaces;
using DeviceInterfaces.RfidReader.Requests.AT;
using DeviceInterfaces.RfidReader.Requests.BootLoader;
using DeviceInterfaces.RfidReader.Update;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DeviceInterfaces.RfidReader
{
    /// <summary>
    /// Owns the communication interface it is given: disposing this object also disposes the
    /// channel.
    /// </summary>
    public class RfidReaderInterface : IDisposable
    {
        /// <summary>
        /// Both initializers are overwritten in the constructor, which applies the same defaults
        /// when the argument is null; the values go unchanged to the command interface
        /// constructors.
        /// </summary>
        private readonly int atRequestTimeout = 5000;
        private readonly int bootLoaderRequestTimeout = 2000;
        /// <summary>
        /// Guards the check-then-set of IsUpdating and the use of the active command interface, so
        /// a request cannot start while an update is claiming the channel.
        /// </summary>
        private readonly object internalLock = new object();

        private readonly ICommunicationInterface communicationInterface;

        public ICommunicationInterface CommunicationInterface => communicationInterface;

        public bool IsFaulted { get; private set; }

        private ATCommandInterface atCommandInterface;
        private BootLoaderCommandInterface bootLoaderCommandInterface;

        private bool isDisposed = false;
        /// <summary>
        /// Set only around the channel close and reopen in UpdateSmdModuleFirmwareAsync, so that
        /// deliberate disconnect is not reported as a fault.
        /// </summary>
        private bool suppressFaulted = false;

        /// <summary>
        /// This event posts iff and only iff this RfidReaderInterface/ICommunicationInterface times out/faults during operation.
        /// </summary>
        public event EventHandler<InterfaceFaultedEventArgs> HasFaulted;


        /// <summary>
        /// The reader starts in AT mode, and IsFaulted is copied from the channel so that a channel
        /// already faulted before the subscription is still reflected.
        /// </summary>
        public RfidReaderInterface(ICommunicationInterface communicationInterface, int? atRequestTimeout = null, int? bootLoaderRequestTimeout = null)
        {
            this.communicationInterface = communicationInterface;
            this.atRequestTimeout = atRequestTimeout ?? 5000;
            this.bootLoaderRequestTimeout = bootLoaderRequestTimeout ?? 2000;

            EnableATCommandInterfaceInternal();

            communicationInterface.InterfaceFaulted += CommunicationInterface_InterfaceFaulted;

            IsFaulted = communicationInterface.IsFaulted;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns early; the command interfaces are closed before the channel they
        /// were built on is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            if (disposing)
            {
                CloseATCommandInterface();
                CloseBootLoaderCommandInterface();

                communicationInterface.Dispose();
                isDisposed = true;
            }
        }

        /// <summary>
        /// While suppressed, a channel fault neither sets IsFaulted nor raises HasFaulted; the SMD
        /// update's finally block reports the final state instead.
        /// </summary>
        private void CommunicationInterface_InterfaceFaulted(object sender, InterfaceFaultedEventArgs e)
        {
            if (suppressFaulted)
                return;

            IsFaulted = true;

            HasFaulted?.Invoke(this, e);
        }


        /// <summary>
        /// Returns false without switching while an update runs, because the update methods switch
        /// interfaces themselves and need them to stay put.
        /// </summary>
        public bool EnableATCommandInterface()
        {
            lock(internalLock)
            {
                if (IsUpdating)
                    return false;

                EnableATCommandInterfaceInternal();
            }
            return true;
        }

        public bool EnableBootLoaderInterface()
        {
            lock(internalLock)
            {
                if (IsUpdating)
                    return false;

                EnableBootLoaderInterfaceInternal();
            }
            return true;
        }


        /// <summary>
        /// The null-coalescing assignment keeps an existing AT interface, so calling this while
        /// already in AT mode does not recreate it; the bootloader interface is closed first so
        /// only one interface uses the channel.
        /// </summary>
        private void EnableATCommandInterfaceInternal()
        {
            CloseBootLoaderCommandInterface();
            atCommandInterface = atCommandInterface ?? new CustomATCommandInterface(communicationInterface, atRequestTimeout);
        }


        private void EnableBootLoaderInterfaceInternal()
        {
            CloseATCommandInterface();
            bootLoaderCommandInterface = bootLoaderCommandInterface ?? new BootLoaderCommandInterface(communicationInterface, bootLoaderRequestTimeout);
        }


        /// <summary>
        /// Setting the field to null after disposing is what lets the Enable methods detect that a
        /// new instance must be created.
        /// </summary>
        private void CloseATCommandInterface()
        {
            atCommandInterface?.Dispose();
            atCommandInterface = null;
        }


        private void CloseBootLoaderCommandInterface()
        {
            bootLoaderCommandInterface?.Dispose();
            bootLoaderCommandInterface = null;
        }


        /// <summary>
        /// Returns true with a running task when the AT interface is active and no update is in
        /// progress; otherwise task is null and the result is false.
        /// </summary>
        public bool HandleATRequestAsync<T>(ATRequest<T> request, out Task<T> task) where T : Core.CommandInterfaces.RequestResult
        {
            if (request == null)
            {
                throw new NullReferenceException(nameof(request));
            }

            lock(internalLock)
            {
                // The request is started inside the lock, so the interface cannot be closed
                // between the check and the call; awaiting the task happens outside.
                if (atCommandInterface != null && !IsUpdating)
                {
                    task = atCommandInterface.HandleRequestAsync(request);
                    return true;
                }
            }

            task = null;

            return false;
        }


        /// <summary>
        /// Mirrors HandleATRequestAsync but needs bootloader mode, which is entered only through
        /// EnableBootLoaderInterface or an SMD update.
        /// </summary>
        public bool HandleBootLoaderRequestAsync<T>(BootLoaderRequest<T> request, out Task<T> task) where T : Core.CommandInterfaces.RequestResult
        {
            if (request == null)
            {
                throw new NullReferenceException(nameof(request));
            }

            lock (internalLock)
            {
                if (bootLoaderCommandInterface != null && !IsUpdating)
                {
                    task = bootLoaderCommandInterface.HandleRequestAsync(request);
                    return true;
                }
            }

            task = null;

            return false;
        }


        /// <summary>
        /// Turns scanning off over AT, closes the AT interface, and then hands the raw channel to
        /// an UpdateInterface for the transfer.
        /// </summary>
        public async Task<UpdateResult> UpdateFirmwareAsync(byte[] firmware, IReportUpdateProgress progress)
        {
            if (firmware == null || firmware.Length == 0)
                return new UpdateResult(false, UpdateResultError.InvalidFirmware);

            // Claims the update under the lock, so a concurrent second call gets DeviceIsBusy
            // instead of sharing the channel.
            lock (internalLock)
            {
                if (IsUpdating)
                    return new UpdateResult(false, UpdateResultError.DeviceIsBusy);

                IsUpdating = true;
            }

            // Everything after the claim sits in try, so the finally block clears IsUpdating on
            // every return and exception.
            try
            {
                // Create AT-command interface (if necessary)
                EnableATCommandInterfaceInternal();

                if (atCommandInterface == null)
                    return new UpdateResult(false, UpdateResultError.CouldNotCreateAtCommandInterface);

                // Set scan-mode to off
                var result = await atCommandInterface.HandleRequestAsync(new SetScanModeRequest(Requests.AT.Defines.ScanModeFlags.OFF)).ConfigureAwait(false);
                // Scanning must be off before the channel is given to the update interface; if
                // that fails, the update is not attempted.
                if (!result.Success)
                    return new UpdateResult(false, UpdateResultError.CouldNotDisableScanMode);

                // Close AT-command interface
                CloseATCommandInterface();

                // (Re)start update-task
                using (var updateInterface = new UpdateInterface(CommunicationInterface, 30000))
                    return await updateInterface.StartUpdate(firmware, progress).ConfigureAwait(false);
            }
            finally
            {
                // Create AT-command interface (if necessary)
                EnableATCommandInterfaceInternal();

                // AT mode is restored whether the update succeeded or failed, so normal requests
                // work afterwards.
                lock (internalLock)
                    IsUpdating = false;
            }
        }


        /// <summary>
        /// Set only by the two update methods; while true, both Enable methods and both Handle
        /// methods refuse to act.
        /// </summary>
        public bool IsUpdating { get; private set; }


        /// <summary>
        /// The length must be a whole number of 256-byte pages, each written as eight 32-byte
        /// chunks; for example, 1024 bytes give four pages.
        /// </summary>
        public async Task<UpdateResult> UpdateSmdModuleFirmwareAsync(byte[] firmware, IReportUpdateProgress progress)
        {
            if (firmware == null || firmware.Length == 0 || (firmware.Length % 256) != 0)
                return new UpdateResult(false, UpdateResultError.InvalidFirmware);

            lock (internalLock)
            {
                if (IsUpdating)
                    return new UpdateResult(false, UpdateResultError.DeviceIsBusy);

                IsUpdating = true;
            }

            try
            {
                // Create BootLoader-command interface (if necessary)
                EnableBootLoaderInterfaceInternal();

                // Issue 'Unlock bootloader' command; if it succeeds, the bootloader is already active
                var unlockResult = await bootLoaderCommandInterface.HandleRequestAsync(new UnlockBootLoaderRequest()).ConfigureAwait(false);

                // A failed unlock means the bootloader is not running, so the device is asked over
                // AT to enter it, and the channel is then reconnected.
                if (!unlockResult.Success)
                {
                    // Switch back to AT-command interface
                    EnableATCommandInterfaceInternal();

                    CommunicationInterface?.WriteDataAsync(Encoding.ASCII.GetBytes("\r"));

                    var isInBootLoader = false;

                    // Request firmware update (twice)
                    for (var i=0; i<2; i++)
                    {
                        // The request is sent twice no matter what; success on either attempt is
                        // enough, and each failure waits 2.5 seconds, including after the second
                        // attempt.
                        var updateRequestResult = await atCommandInterface.HandleRequestAsync(new FirmwareUpdateRequest(firmware.Length)).ConfigureAwait(false);
                        if (updateRequestResult.Success)
                            isInBootLoader = true;
                        else
                            await Task.Delay(2500).ConfigureAwait(false);
                    }

                    if (!isInBootLoader)
                        return new UpdateResult(false, UpdateResultError.CouldNotSwitchToBootloader);

                    // Suppress 'HasFaulted'-event
                    suppressFaulted = true;

                    // Close communication interface
                    await communicationInterface.CloseInterfaceAsync().ConfigureAwait(false);

                    // Close AT-command interface and re-open communication interface
                    CloseATCommandInterface();

                    // Up to five reopen attempts: the first waits 5 seconds and the rest wait 2.5
                    // seconds each, so at most 15 seconds pass before giving up.
                    for (var i = 0; i < 5; i++)
                    {
                        await Task.Delay(i == 0 ? 5000 : 2500).ConfigureAwait(false);
                        var openResult = await communicationInterface.OpenInterfaceAsync().ConfigureAwait(false);
                        if (openResult.Success)
                            break;
                    }

                    // Suppression ends before the state check, so later faults are reported again.
                    suppressFaulted = false;

                    // Checks the channel's state rather than the last open result, which also
                    // catches a fault raised after a successful open.
                    if (!communicationInterface.IsOpen || communicationInterface.IsFaulted)
                    {
                        await communicationInterface.CloseInterfaceAsync().ConfigureAwait(false);
                        return new UpdateResult(false, UpdateResultError.CouldNotReOpenCommunicationInterface);
                    }

                    // Create BootLoader-command interface (if necessary)
                    EnableBootLoaderInterfaceInternal();
                }

                // Issue 'Unlock bootloader' command
                {
                    // Runs on both paths, so when the first unlock succeeded, this command is sent
                    // a second time.
                    var response = await bootLoaderCommandInterface.HandleRequestAsync(new UnlockBootLoaderRequest()).ConfigureAwait(false);
                    if (!response.Success)
                        return new UpdateResult(false, UpdateResultError.CouldNotUnlockBootloader);
                }

                // Write firmware
                var page = 0;
                // Holds the last reported percentage, so the same value is not reported twice.
                var pageProgress = 0;
                // page is the byte offset of the current 256-byte page in the firmware.
                while (page < firmware.Length)
                {
                    var success = false;

                    // Chunk i is read from firmware at page + i*32 and written at in-page address
                    // i*32; for example, page 256 with i = 3 writes bytes 352 to 383 at address
                    // 96.
                    for (var i=0; i< 8; i++)
                    {
                        // Write page to SMD module's memory
                        success = false;
                        // Each chunk gets up to four write, read-back and compare attempts;
                        // success is reset to true at the start of each attempt and cleared on any
                        // failure.
                        for(var j=0; j<4; j++)
                        {
                            success = true;
                            var writeResult = await bootLoaderCommandInterface.HandleRequestAsync(new WriteFlashMemoryRequest(firmware, page + i * 32, 32, (byte)(i*32))).ConfigureAwait(false);
                            if (!writeResult.Success)
                            {
                                success = false;
                                continue;
                            }

                            // Read memory back
                            var readResult = await bootLoaderCommandInterface.HandleRequestAsync(new ReadFlashMemoryRequest((byte)(i*32), 32)).ConfigureAwait(false);
                            // The read-back must succeed and return exactly 32 bytes before the
                            // comparison.
                            if (!readResult.Success || readResult.Buffer == null || readResult.Buffer.Count() != 32)
                            {
                                success = false;
                                continue;
                            }

                            // Compare to written memory
                            for(var k=0; k<32; k++)
                            {
                                // Any byte that differs from the source fails this attempt and
                                // starts the next try.
                                if (readResult.Buffer.ElementAt(k) != firmware[page + i * 32 + k])
                                {
                                    success = false;
                                    break;
                                }
                            }

                            // Stops retrying once a chunk has been verified; if all four tries
                            // fail, the whole update fails.
                            if (success)
                                break;
                        }

                        // Check success
                        if (!success)
                            return new UpdateResult(false, UpdateResultError.CouldNotWritePart);
                    }

                    // Execute the writing
                    var execWriteResult = await bootLoaderCommandInterface.HandleRequestAsync(new ExecuteWriteRequest(page)).ConfigureAwait(false);
                    // Commits the page after all eight chunks were verified; on failure, the
                    // update fails as a failed write.
                    if (!execWriteResult.Success)
                        return new UpdateResult(false, UpdateResultError.CouldNotWritePart);

                    // Increase page counter
                    page += 256;

                    // Report progress
                    var currentProgress = page * 100 / firmware.Length;
                    // Progress is an integer percentage; 768 bytes report 33, 66 and then 100
                    // after the three pages.
                    if (currentProgress != pageProgress)
                    {
                        progress?.ReportProgress(currentProgress);
                        pageProgress = currentProgress;
                    }
                }

                // Issue reboot-command
                await bootLoaderCommandInterface.HandleRequestAsync(new Requests.BootLoader.RebootRequest()).ConfigureAwait(false);

                // Reset everything
                return new UpdateResult(true, UpdateResultError.None);
            }
            catch (Exception)
            {
                // Every exception becomes UnknownException, and the exception object is discarded.
                return new UpdateResult(false, UpdateResultError.UnknownException);
            }
            finally
            {
                // Create AT-command interface (if necessary)
                EnableATCommandInterfaceInternal();

                // Both flags are cleared here, so an early return or exception between setting and
                // clearing suppressFaulted cannot leave faults muted.
                IsUpdating = false;
                suppressFaulted = false;

                // Faults that happened while suppressed were not forwarded, so a closed or faulted
                // channel is reported here with null event arguments.
                if (!communicationInterface.IsOpen || communicationInterface.IsFaulted)
                {
                    IsFaulted = true;
                    HasFaulted?.Invoke(this, new InterfaceFaultedEventArgs(null));
                }
            }
        }
    }
}
