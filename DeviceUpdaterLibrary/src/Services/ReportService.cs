/*
 * Sends one update outcome to a fixed URL as a form POST, with one named field per argument. It
 * returns whether the upload completed without an exception.
 */
using CoreResources.MVVM;
using DeviceUpdaterLibrary.Interfaces;
using System;
using System.Collections.Specialized;
using System.Net;

namespace DeviceUpdaterLibrary.Services
{
    public class ReportService : BindableBase, IReportService
    {
        private readonly string reportUrl;

        public ReportService(string reportUrl)
        {
            // A null or empty URL fails at construction, so reportUrl is always non-empty
            // afterwards.
            if (string.IsNullOrEmpty(reportUrl)) { throw new ArgumentNullException(nameof(reportUrl)); }

            this.reportUrl = reportUrl;
        }

        public bool ReportProgress(string customer, string fwOldVer, string fwOldBuild, string fwOldDate, string fwNew, string fwFileName, 
            string portName, string driveLetter, string snr, bool success, string errorType, string errorMsg)
        {
            using (WebClient webClient = new WebClient())
            {
                try
                {
                    // Null or empty values become "-" so that every field is always sent, and the
                    // success flag becomes the text "True" or "False".
                    NameValueCollection nameValuePairs = new NameValueCollection
                    {
                        { "CustomerHash", string.IsNullOrEmpty(customer) ? "-" : customer },
                        { "FirmwareVersionOld", string.IsNullOrEmpty(fwOldVer) ? "-" : fwOldVer },
                        { "FirmwareBuild", string.IsNullOrEmpty(fwOldBuild) ? "-" : fwOldBuild},
                        { "FirmwareDate", string.IsNullOrEmpty(fwOldDate) ? "-" : fwOldDate },
                        { "FirmwareVersionNew", string.IsNullOrEmpty(fwNew) ? "-" : fwNew },
                        { "FirmwareFileName", string.IsNullOrEmpty(fwFileName) ? "-" : fwFileName},
                        { "COMPort", string.IsNullOrEmpty(portName) ? "-" : portName },
                        { "DriveLetter", string.IsNullOrEmpty(driveLetter) ? "-" : driveLetter },
                        { "SerialNumber", string.IsNullOrEmpty(snr) ? "-" : snr },
                        { "Status", success ? "True" : "False" },
                        { "ErrorType", string.IsNullOrEmpty(errorType) ? "-" : errorType },
                        { "ErrorMessage", string.IsNullOrEmpty(errorMsg) ? "-" : errorMsg }
                    };

                    // The upload is synchronous and blocks the caller until the server responds.
                    // The response body is ignored, and any exception, including an HTTP error
                    // status that WebClient raises as a WebException, makes the method return
                    // false.
                    webClient.UploadValues(reportUrl, "POST", nameValuePairs);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
