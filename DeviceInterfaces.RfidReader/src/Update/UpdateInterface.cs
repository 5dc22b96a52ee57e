/*
 * Streams a firmware image to the reader in four-byte packets, with the device pacing the transfer
 * by sending back single command bytes. StartUpdate sends the flash-update AT command and starts
 * CancelOnTimeout. Every received byte then goes through InterpretUpdateCommand, which sends the
 * next packet on Start, reports progress or finishes on End, aborts on Halt, and resends on
 * Restart. Shared state is guarded by internalLock, and CompleteUpdate alone ends an update: it
 * clears state, stops the timeout loop and sets the task's result.
 */
using DeviceInterfaces.Core.CommunicationInterfaces;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceInterfaces.RfidReader.Update
{
	public class UpdateInterface : IDisposable
	{
		/// <summary>
		/// Single bytes exchanged with the device during the transfer; Start and End also frame
		/// each outgoing packet.
		/// </summary>
		private enum UpdateCommand :byte
		{
			Start = 0x18,
			End = 0x0D,
			Halt = 0x04,
			Restart = 0x00
		}

		private readonly int timeout;
		private readonly ICommunicationInterface communicationInterface;

		private bool isDisposed = false;

		private bool isUpdating;
		/// <summary>
		/// -1 means no packet has been sent yet; the first Start or Restart moves it to 0.
		/// </summary>
		private int currentPacketIndex = -1;
		private IReportUpdateProgress progress;
		private TaskCompletionSource<UpdateResult> taskCompletionSource;
		private byte[] firmware;
		private int totalPackets;
		private DateTime lastReceivedCommandTime = DateTime.Now;
		private readonly TimeSpan restartCommandWaitTimeout = new TimeSpan(0, 0, 1);
		private object internalLock = new object();
		private int lastProgressReport;
		/// <summary>
		/// Time the last packet was sent. CancelOnTimeout fails the update when this grows older
		/// than the timeout.
		/// </summary>
		private DateTime lastUpdateHandling = DateTime.Now;
		private object receivedDataLock = new object();
		private CancellationToken? externalCancellationToken;
		private CancellationTokenSource cancellationTokenSource;

		public UpdateInterface(ICommunicationInterface communicationInterface, int timeout, CancellationToken? cancellationToken = null)
		{
			this.communicationInterface = communicationInterface ?? throw new ArgumentNullException("communicationInterface");
			this.communicationInterface.DataReceived += CommunicationInterface_DataReceived;
			this.timeout = timeout;
			externalCancellationToken = cancellationToken;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (isDisposed)
			{
				return;
			}

			if (disposing)
			{
				communicationInterface.DataReceived -= CommunicationInterface_DataReceived;

				StopUpdate();

				isDisposed = true;
			}
		}

		public static bool IsValidFirmware(byte[] firmware)
		{
			return firmware != null && firmware.Length > 0;
		}

		/// <summary>
		/// Starts the update process.
		/// </summary>
		/// <param name="firmware">The firmware as an array of bytes.</param>
		/// <param name="progress">The optional IReportUpdateProgress object to be called on granular progress updates.</param>
		/// <returns>A task that waits until the update process is finished.</returns>
		public Task<UpdateResult> StartUpdate(byte[] firmware, IReportUpdateProgress progress)
		{
			// A busy or invalid call returns an already completed task carrying the error, without
			// touching the running update's state.
			TaskCompletionSource<UpdateResult> tcs = null;
			lock (internalLock)
			{
				if (isUpdating)
				{
					tcs = new TaskCompletionSource<UpdateResult>();
					tcs.TrySetResult(new UpdateResult(false, UpdateResultError.DeviceIsBusy));
					return tcs.Task;
				}
				else if (!IsValidFirmware(firmware))
				{
					tcs = new TaskCompletionSource<UpdateResult>();
					tcs.TrySetResult(new UpdateResult(false, UpdateResultError.InvalidFirmware));
					return tcs.Task;
				}

				isUpdating = true;

				lastProgressReport = 0;
				currentPacketIndex = -1;

				this.firmware = firmware;
				this.progress = progress;

				// Four firmware bytes per packet, rounded up: 10 bytes give 3 packets, and the
				// last one carries 2.
				totalPackets = (int)Math.Ceiling(firmware.Length / 4d);

				tcs = new TaskCompletionSource<UpdateResult>();
				taskCompletionSource = tcs;

				cancellationTokenSource = new CancellationTokenSource();

				byte[] bytesToSend = Encoding.ASCII.GetBytes("AT+flash-update!" + firmware.Length + "\r");
				communicationInterface.WriteDataAsync(bytesToSend);

				CancelOnTimeout(TimeSpan.FromMilliseconds(timeout), cancellationTokenSource.Token, externalCancellationToken);
			}

			return tcs.Task;
		}

		/// <summary>
		/// Polls once per timeSpan. An external cancellation stops the update as cancelled, and if
		/// no packet has been sent for longer than timeSpan, the update fails with
		/// CommunicationTimeout. Because checks happen only once per timeSpan, a stall can go
		/// unnoticed for nearly twice that long.
		/// </summary>
		public async void CancelOnTimeout(TimeSpan timeSpan, CancellationToken cancellationToken, CancellationToken? externalCancellationToken)
		{
			try
			{
				lastUpdateHandling = DateTime.Now;
				while (true)
				{
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						externalCancellationToken?.ThrowIfCancellationRequested();
					}
					catch
					{
						StopUpdate();
						break;
					}

					if (DateTime.Now > lastUpdateHandling.Add(timeSpan))
					{
						CompleteUpdate(false, UpdateResultError.CommunicationTimeout);
						// CompleteUpdate cancels the token, so the next iteration throws
						// OperationCanceledException and the loop ends in the catch.
						continue;
					}
					await Task.Delay(timeSpan, cancellationToken).ConfigureAwait(false);
				}
			}
			catch(OperationCanceledException) { }
		}

		public void StopUpdate()
		{
			lock (internalLock)
			{
				if (!isUpdating)
				{
					return;
				}

				CompleteUpdate(false, UpdateResultError.UpdateCancelled);
			}
		}

		/// <summary>
		/// The isUpdating check makes repeated calls no-ops, so a timeout, a device halt and a
		/// cancellation cannot end the same update twice.
		/// </summary>
		private void CompleteUpdate(bool success, UpdateResultError error)
		{
			TaskCompletionSource<UpdateResult> tcs = null;
			lock (internalLock)
			{
				if (!isUpdating)
				{
					return;
				}

				isUpdating = false;

				firmware = null;
				progress = null;
				totalPackets = 0;

				tcs = taskCompletionSource;
				taskCompletionSource = null;

				cancellationTokenSource.Cancel();
				cancellationTokenSource = null;
			}

			// The result is set after the state is cleared, so code resuming on the task sees no
			// update in progress.
			tcs.TrySetResult(new UpdateResult(success, error));
		}

		private void CommunicationInterface_DataReceived(object sender, DataReceivedEventArgs e)
		{
			lock(receivedDataLock)
			{
				if (e.Data == null || e.Data.Count() <= 0)
				{
					return;
				}

				foreach (byte command in e.Data)
				{
					InterpretUpdateCommand(command);
				}
			}
		}

		private void InterpretUpdateCommand(byte command)
		{
			lock (internalLock)
			{
				if (!isUpdating)
				{
					return;
				}

				// Start asks for the next packet; the first Start sends packet 0.
				if (command == (byte)UpdateCommand.Start)
				{
					lastReceivedCommandTime = DateTime.Now;

					currentPacketIndex++;
					SendUpdatePacket(currentPacketIndex);

					return;
				}
				else if (command == (byte)UpdateCommand.End)
				{
					// End acknowledges the current packet. With 10 bytes, End after packet 0 finds
					// 4 < 10 and reports 1*100/3 = 33 percent; End after packet 2 finds 12 >= 10
					// and completes at 100.
					lastReceivedCommandTime = DateTime.Now;

					// More data must be sent.
					if ((currentPacketIndex + 1) * 4 < firmware.Length)
					{
						if (progress != null)
						{
							int newProgress = (currentPacketIndex + 1) * 100 / totalPackets;
							if (newProgress != lastProgressReport)
							{
								progress?.ReportProgress(newProgress);
								lastProgressReport = newProgress;
							}
						}
						return;
					}
					else
					{
						progress?.ReportProgress(100);
						lastProgressReport = 100;
						CompleteUpdate(true, UpdateResultError.None);

						return;
					}
				}
				else if (command == (byte)UpdateCommand.Halt)
				{
					lastReceivedCommandTime = DateTime.Now;
					CompleteUpdate(false, UpdateResultError.StoppedByDevice);

					return;
				}
				else if(command == (byte)UpdateCommand.Restart)
				{
					// A Restart before any Start asks for the first packet, without the time check.
					if (currentPacketIndex == -1)
					{
						lastReceivedCommandTime = DateTime.Now;
						currentPacketIndex = 0;
						SendUpdatePacket(currentPacketIndex);
					}
					else if (DateTime.Now > lastReceivedCommandTime.Add(restartCommandWaitTimeout))
					{
						// Reached only when more than one second has passed since the last handled
						// command, so a run of Restart bytes does not trigger a burst of resends.
						lastReceivedCommandTime = DateTime.Now;
						SendUpdatePacket(currentPacketIndex);
					}
				}
			}
		}

		private void SendUpdatePacket(int packetIndex)
		{
			// A Start past the last packet is answered with a Halt byte instead of data.
			if (currentPacketIndex * 4 >= firmware.Length)
			{
				communicationInterface.WriteDataAsync(new byte[] { (byte)UpdateCommand.Halt });
				return;
			}

			int packetSize = Math.Min(4, firmware.Length - currentPacketIndex * 4);
			// Each data byte takes two output bytes, one per nibble, framed by Start and End, so 4
			// data bytes give a 10-byte packet.
			byte[] packetBuffer = new byte[(packetSize * 2) + 2];

			packetBuffer[0] = (byte)UpdateCommand.Start;
			for (int i = 0; i < packetSize; i++)
			{
				// The low nibble comes before the high nibble. Each is encoded by Encode4b5b and
				// ORed with its position in the packet, 0 to 7, shifted left by 5; for example,
				// the second byte's high nibble carries 3 << 5 = 0x60.
				packetBuffer[i * 2 + 1] = (byte)(EncodingService.Encode4b5b((byte)(firmware[packetIndex * 4 + i] & 0x0F)) | (((i * 2) << 5)));
				packetBuffer[i * 2 + 2] = (byte)(EncodingService.Encode4b5b((byte)(firmware[packetIndex * 4 + i] >> 4)) | ((((i * 2) + 1) << 5)));
			}
			packetBuffer[packetSize * 2 + 1] = (byte)UpdateCommand.End;
			
			communicationInterface.WriteDataAsync(packetBuffer);
			lastUpdateHandling = DateTime.Now;
		}
	}
}
