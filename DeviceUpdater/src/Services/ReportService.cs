/*
 * Forwards firmware update progress reports to the library's ReportService, which is built once
 * with a fixed report endpoint. The object is shared through a singleton created on first use.
 */
namespace DeviceUpdater.Services
{
    public class ReportService
    {
        #region Fields

        private static ReportService instance;

        private readonly DeviceUpdaterLibrary.Services.ReportService internalReportService;

        #endregion

        #region  Singleton

        /// <summary>
        /// The constructor has no access modifier, so it is private and Instance is the only way to
        /// create the object.
        /// </summary>
        ReportService()
        {
            internalReportService = new DeviceUpdaterLibrary.Services.ReportService("http://download.vendor.example/report.php");
        }

        public static ReportService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ReportService();
                }

                return instance;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Passes all arguments through unchanged. Any exception from the report call is caught and
        /// dropped, so a failed report never interrupts the caller.
        /// </summary>
        public void ReportProgress(string customer, string fwOldVer, 
            string fwOldBuild, string fwOldDate, string fwNew,
            string fwFileName, string portName, string driveLetter, 
            string snr, bool success, string errorType, string errorMsg)
        {
            try
            {
                internalReportService?.ReportProgress(customer, fwOldVer, fwOldBuild, fwOldDate,
                    fwNew, fwFileName, portName, driveLetter, snr, success, errorType, errorMsg);
            }
            catch
            {
            }
        }

        #endregion
    }
}
