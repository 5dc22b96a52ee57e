/*
 * Contract for reporting the result of a device firmware update.
 */
namespace DeviceUpdaterLibrary.Interfaces
{
    public interface IReportService
    {
        bool ReportProgress(string customer, string fwOldVer, string fwOldBuild, string fwOldDate, string fwNew, string fwFileName,
            string portName, string driveLetter, string snr, bool success, string errorType, string errorMsg);

    }
}
