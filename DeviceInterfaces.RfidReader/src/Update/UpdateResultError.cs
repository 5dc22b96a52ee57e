namespace DeviceInterfaces.RfidReader.Update
{
	/// <summary>
	/// Why an update failed; None on success.
	/// </summary>
	public enum UpdateResultError
	{
		None,
		InvalidFirmware,
		DeviceIsBusy,
		CouldNotCreateAtCommandInterface,
		CouldNotDisableScanMode,
		CouldNotSwitchToBootloader,
		CouldNotReOpenCommunicationInterface,
		CouldNotUnlockBootloader,
		CouldNotWritePart,
		CommunicationTimeout,
		UpdateCancelled,
		StoppedByDevice,
		UnknownException
	}
}
