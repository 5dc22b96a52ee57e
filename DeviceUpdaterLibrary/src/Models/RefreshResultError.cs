/*
 * Reasons a firmware refresh can fail, with None meaning no error.
 */
namespace DeviceUpdaterLibrary.Models
{
    public enum RefreshResultError
    {
        None,
        DownloadError,
        ParseError
    }
}
