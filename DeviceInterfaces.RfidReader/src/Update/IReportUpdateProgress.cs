namespace DeviceInterfaces.RfidReader.Update
{
	/// <summary>
	/// Receives the progress of a firmware update in whole percent.
	/// </summary>
	public interface IReportUpdateProgress
	{
		void ReportProgress(int progressPercent);
	}
}
