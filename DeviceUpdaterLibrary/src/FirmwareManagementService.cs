/*
 * Fetches a JSON list of firmware entries from an update server and keeps only the valid entries,
 * sorted in ascending firmware order. It picks one recommended entry from that list and downloads
 * firmware files on request. RefreshFirmwareCollection lets callers that overlap share a single
 * refresh task. The internal refresh downloads through DownloadService and deserializes with
 * Json.NET. It then filters the entries with RemoveInvalidFirmwareFromList and replaces
 * FirmwareCollection and RecommendedFirmware. DownloadFirmware keeps one FirmwareDownload per hash
 * and URL pair, so a repeated request goes to the same object.
 */
using CoreResources.MVVM;
using DeviceUpdaterLibrary.Interfaces;
using DeviceUpdaterLibrary.Models;
using DeviceUpdaterLibrary.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary
{
    public class FirmwareManagementService : BindableBase, IFirmwareManagementService, INotifyPropertyChanged
    {
        private readonly string requestUrl;
        private readonly string customerID;
        private readonly string authentication;
        private readonly string deviceClass;
        /// <summary>
        /// Built once in the constructor, with the values inserted as they are. For example,
        /// requestUrl "R", customer "42", authentication "abc" and class "X" give
        /// "R?cnr=42&amp;auth=abc&amp;type=X".
        /// </summary>
        private readonly string fullRequestUrl;
        private FirmwareInformation recommendedFirmware;

        /// <summary>
        /// This is non-null only while a refresh is running. It is set back to null after the first
        /// caller's await completes.
        /// </summary>
        private Task<RefreshFirmwareCollectionResult> refreshFirmwareListTask;
        /// <summary>
        /// Keyed by "hash+url", so two entries with the same hash and URL share one download
        /// object.
        /// </summary>
        private readonly Dictionary<string, FirmwareDownload> firmwareDownloads = new Dictionary<string, FirmwareDownload>();
        /// <summary>
        /// The field is readonly, so this instance is never replaced; a refresh only clears and
        /// refills it, and anything bound to it keeps seeing the same object.
        /// </summary>
        private readonly ObservableCollection<FirmwareInformation> firmwareCollection = new ObservableCollection<FirmwareInformation>();

        public FirmwareManagementService(string requestUrl, string customerID, string authentication, string deviceClass)
        {
            this.requestUrl = requestUrl ?? throw new ArgumentNullException(nameof(requestUrl));
            this.customerID = customerID ?? throw new ArgumentNullException(nameof(customerID));
            this.authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
            this.deviceClass = deviceClass ?? throw new ArgumentNullException(nameof(deviceClass));

            // generate real request url
            fullRequestUrl = string.Format("{0}?cnr={1}&auth={2}&type={3}", requestUrl, customerID, authentication, deviceClass);
        }

        public string RequestUrl => requestUrl;
        public string CustomerID => customerID;
        public string Authentication => authentication;
        public string DeviceClass => deviceClass;

        public ObservableCollection<FirmwareInformation> FirmwareCollection => firmwareCollection;

        /// <summary>
        /// Assigned only through SetProperty, which the class inherits from BindableBase, and only
        /// at the end of a successful refresh.
        /// </summary>
        public FirmwareInformation RecommendedFirmware { get => recommendedFirmware; private set => SetProperty(ref recommendedFirmware, value); }

        public async Task<RefreshFirmwareCollectionResult> RefreshFirmwareCollection()
        {
            // if we have a task already running, just return its result
            if (refreshFirmwareListTask != null)
            {
                // A caller that arrives during a refresh awaits the same task and receives the
                // same result object, so no second request reaches the server.
                return await refreshFirmwareListTask;
            }

            // create new task for refreshing firmware list
            refreshFirmwareListTask = RefreshFirmwareListInternalAsync();
            RefreshFirmwareCollectionResult result = await refreshFirmwareListTask;
            // Clearing the field lets the next call start a new refresh instead of reusing a
            // finished result.
            refreshFirmwareListTask = null;
            return result;
        }

        private async Task<RefreshFirmwareCollectionResult> RefreshFirmwareListInternalAsync()
        {
            List<FirmwareInformation> retrievedFirmwareCollection = new List<FirmwareInformation>();

            // request firmware information list from update server
            DownloadStringResult downloadStringResult = await DownloadService.DownloadStringAsync(fullRequestUrl);
            if (!downloadStringResult.Success)
            {
                // Failed results carry null for the list and the recommendation, and they return
                // before FirmwareCollection or RecommendedFirmware are touched, so both keep their
                // previous values.
                return new RefreshFirmwareCollectionResult(false, RefreshResultError.DownloadError, downloadStringResult.Exception, null, null);
            }

            List<FirmwareRequestData> firmwareData;
            try
            {
                // A JSON body of null deserializes to null and becomes an empty list. That gives a
                // successful refresh with an empty collection and no recommendation.
                firmwareData = JsonConvert.DeserializeObject<List<FirmwareRequestData>>(downloadStringResult.Value) ?? new List<FirmwareRequestData>();
            }
            catch (Exception e)
            {
                return new RefreshFirmwareCollectionResult(false, RefreshResultError.ParseError, e, null, null);
            }

            // Invalid entries are removed before conversion, so every FirmwareInformation is built
            // from data that passed CheckFirmwareRequestData.
            RemoveInvalidFirmwareFromList(firmwareData);
            firmwareData.ForEach(o => retrievedFirmwareCollection.Add(new FirmwareInformation(o)));

            retrievedFirmwareCollection.Sort((x, y) =>
            {
                // Returns 1 when x is greater, 0 when the two are equal and -1 otherwise, so the
                // list sorts ascending and its greatest firmware is last.
                return x.FirmwareGreaterThan(y) ? 1 : x.FirmwareEqual(y) ? 0 : -1;
            });

            FirmwareInformation recommendedFirmware = null;
            // Scanning from the end picks the greatest entry that is marked recommended. For
            // example, with 1.0 (recommended), 1.2 (recommended) and 2.0, the result is 1.2.
            for (int i = retrievedFirmwareCollection.Count - 1; i >= 0; i--)
            {
                if (retrievedFirmwareCollection[i].IsRecommended)
                {
                    recommendedFirmware = retrievedFirmwareCollection[i];
                    break;
                }
            }

            // fallback if no firmware is set recommended, use newest firmware
            if (recommendedFirmware == null && retrievedFirmwareCollection.Count > 0)
            {
                // With no recommended entry, the last element, which is the greatest after
                // sorting, is chosen; an empty list leaves the recommendation null.
                recommendedFirmware = retrievedFirmwareCollection[retrievedFirmwareCollection.Count - 1];
            }

            // set class variables
            FirmwareCollection.Clear();
            for (int i = 0; i < retrievedFirmwareCollection.Count(); i++)
            {
                FirmwareCollection.Add(retrievedFirmwareCollection[i]);
            }
            RecommendedFirmware = recommendedFirmware;

            // The returned list is a separate List from FirmwareCollection but holds the same
            // FirmwareInformation objects.
            return new RefreshFirmwareCollectionResult(true, RefreshResultError.None, null, retrievedFirmwareCollection, recommendedFirmware);
        }

        /// <summary>
        /// Removes entries in place. A null list is ignored.
        /// </summary>
        public static void RemoveInvalidFirmwareFromList(IList<FirmwareRequestData> list)
        {
            if (list == null)
            {
                return;
            }

            // The loop walks backwards so that RemoveAt shifts only indices already visited.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!CheckFirmwareRequestData(list[i]))
                {
                    list.RemoveAt(i);
                }
            }
        }

        private static bool CheckFirmwareRequestData(FirmwareRequestData data)
        {
            // Version must be digits, a dot and digits: "1.10" passes, while "1.2.3", "v1.2" and "
            // 1.2" fail. The file name, hash and download fields must contain more than
            // whitespace.
            return !string.IsNullOrEmpty(data.Version) && FirmwareVersionRegex.IsMatch(data.Version)
                && !string.IsNullOrWhiteSpace(data.FirmwareFilename)
                && !string.IsNullOrWhiteSpace(data.FirmwareHash)
                && !string.IsNullOrWhiteSpace(data.FirmwareDownload);
        }

        public async Task<FirmwareDownloadResult> DownloadFirmware(FirmwareInformation firmwareInformation)
        {
            if (firmwareInformation == null) { throw new ArgumentException(nameof(firmwareInformation)); }
            if (firmwareInformation.DownloadFileURL == null) { throw new ArgumentException(nameof(firmwareInformation.DownloadFileURL)); }
            if (firmwareInformation.FileHash == null) { throw new ArgumentException(nameof(firmwareInformation.FileHash)); }
            if (firmwareInformation.FileName == null) { throw new ArgumentException(nameof(firmwareInformation.FileName)); }

            // For example, hash "abc" and URL "R" give the key "abc+R".
            string key = string.Format("{0}+{1}", firmwareInformation.FileHash, firmwareInformation.DownloadFileURL);
            FirmwareDownload firmwareDownload;
            if (firmwareDownloads.TryGetValue(key, out firmwareDownload))
            {
                // A repeat request awaits DownloadFirmwareAsync again on the cached object rather
                // than creating a new one.
                return await firmwareDownload.DownloadFirmwareAsync();
            }

            firmwareDownload = new FirmwareDownload(firmwareInformation.DownloadFileURL, firmwareInformation.FileHash, firmwareInformation.FileName);
            // Entries are added here and never removed anywhere in this class.
            firmwareDownloads.Add(key, firmwareDownload);
            return await firmwareDownload.DownloadFirmwareAsync();
        }

        /// <summary>
        /// Matches <major-version-number>.<minor-version-number>
        /// </summary>
        private static Regex FirmwareVersionRegex = new Regex(@"^\d+\.\d+$", RegexOptions.Compiled);
    }
}
