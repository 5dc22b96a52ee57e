/*
 * Wraps one firmware entry from a request response for binding and compares firmware versions. The
 * constructor copies the fields of FirmwareRequestData, turns the Recommended text into a bool and
 * parses the version once into a major/minor pair, which every comparison then uses. All
 * properties are assigned only there, through SetProperty from BindableBase.
 */
using CoreResources.MVVM;
using System;
using System.Text.RegularExpressions;

namespace DeviceUpdaterLibrary.Models
{
    public class FirmwareInformation : BindableBase
    {

        private string firmwareVersion;
        private Tuple<short, short> firmwareVersionSplit;
        private string fileName;
        private string downloadFileURL;
        private string fileHash;
        private string changelog;
        private bool isRecommended;

        private static Regex FirmwareVersionRegex = new Regex(@"^\d+\.\d+$", RegexOptions.Compiled);


        public FirmwareInformation (FirmwareRequestData data)
        {
            FirmwareVersion = data.Version;
            FirmwareVersionSplit = SplitVersionIntoComponents(FirmwareVersion);
            FileName = data.FirmwareFilename;
            DownloadFileURL = data.FirmwareDownload;
            FileHash = data.FirmwareHash;
            // Only the text "true", in any letter case, counts; null or any other value gives
            // false.
            IsRecommended = data.Recommended != null && data.Recommended.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            Changelog = data.ChangelogText;

        }

        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            private set { SetProperty(ref firmwareVersion, value); }
        }

        public Tuple<short, short> FirmwareVersionSplit
        {
            get { return firmwareVersionSplit; }
            private set { SetProperty(ref firmwareVersionSplit, value); }
        }

        public string FileName
        {
            get { return fileName; }
            private set { SetProperty(ref fileName, value); }
        }

        public string DownloadFileURL
        {
            get { return downloadFileURL; }
            private set { SetProperty(ref downloadFileURL, value); }
        }

        public string FileHash
        {
            get { return fileHash; }
            private set { SetProperty(ref fileHash, value); }
        }

        public string Changelog
        {
            get { return changelog; }
            private set { SetProperty(ref changelog, value); }
        }

        public bool IsRecommended
        {
            get { return isRecommended; }
            private set { SetProperty(ref isRecommended, value); }
        }

        public bool FirmwareGreaterThan(string reference)
        {
            return FirmwareGreaterThan(SplitVersionIntoComponents(reference));
        }
        public bool FirmwareGreaterThan(FirmwareInformation reference)
        {
            return FirmwareGreaterThan (reference?.FirmwareVersionSplit);
        }
        /// <summary>
        /// A null reference, meaning an absent or unparsable version, counts as older, so any entry
        /// beats it, while an entry with an unparsable version of its own never wins. Major decides
        /// first and minor only on a tie: (2,5) against (2,3) is true, and (1,9) against (2,0) is
        /// false.
        /// </summary>
        public bool FirmwareGreaterThan(Tuple<short, short> reference)
        {
            if (reference == null)
            {
                return true;
            }
            if (FirmwareVersionSplit == null)
            {
                return false;
            }

            return FirmwareVersionSplit.Item1 > reference.Item1 || (FirmwareVersionSplit.Item1 == reference.Item1 && FirmwareVersionSplit.Item2 > reference.Item2);
        }
        public bool FirmwareEqual(FirmwareInformation reference)
        {
            return FirmwareEqual(reference?.FirmwareVersionSplit);
        }
        public bool FirmwareEqual(Tuple<short, short> reference)
        {
            // An unparsable version on either side is never equal, even when both sides are null.
            if(reference == null || FirmwareVersionSplit == null)
            {
                return false;
            }
            return FirmwareVersionSplit.Item1 == reference.Item1 && FirmwareVersionSplit.Item2 == reference.Item2;
        }

        /// <summary>
        /// Parses the first two dot-separated parts as shorts and ignores the rest, so "3.12" and
        /// "3.12.7" both give (3,12). Any failure returns null instead of throwing, for example "3"
        /// with no second part, a part above 32767, or a null string.
        /// </summary>
        public static Tuple<short, short> SplitVersionIntoComponents(string version)
        {
            try
            {
                var splitVersion = version.Split('.');
                return new Tuple<short, short>(Convert.ToInt16(splitVersion[0]), Convert.ToInt16(splitVersion[1]));
            }
            catch
            {
                return null;
            }
        }

        public override string ToString()
        {
            return FirmwareVersion.ToString();
        }
    }
}
