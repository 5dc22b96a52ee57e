/*
 * Stores update jobs in a dictionary that maps a string key to its firmware information, shared
 * through a singleton created on first use.
 */
using DeviceUpdaterLibrary.Models;
using System.Collections.Generic;

namespace DeviceUpdater.Services
{
    public class UpdateJobService
    {
        #region Fields

        private static UpdateJobService instance;

        #endregion

        /// <summary>
        /// The constructor is public, so other instances, each with its own empty dictionary, can
        /// exist beside Instance.
        /// </summary>
        public UpdateJobService()
        {
            RfidReaderUpdateJobs = new Dictionary<string, FirmwareInformation>();
        }

        #region Public properties

        public Dictionary<string, FirmwareInformation> RfidReaderUpdateJobs { get; private set; }

        #endregion

        #region Singleton

        public static UpdateJobService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UpdateJobService();
                }

                return instance;
            }
        }

        #endregion
    }
}
