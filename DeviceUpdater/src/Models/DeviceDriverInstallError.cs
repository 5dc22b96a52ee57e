/*
 * Outcome codes for driver installation, with None for success and one value per failure kind.
 */
namespace DeviceUpdater.Models
{
    public enum DeviceDriverInstallError
    {
        None,
        MissingRights,
        InstallationFailed,
        IsInstalling,
        DownloadFailed,
        ParseError,
        UnzipFailed,
        FileNotFound,
        CreateTemporaryDirectoryFailed,
        WrongHash
    }
}
