/*
 * Shared constant for the loading animation: ellipse sizes are divided by 7.
 */
namespace DeviceUpdater.Converter
{
    internal static class LoadingAnimationDefines
    {
        internal const double ELLIPSE_SIZE_DIVISOR = 7d;
    }
}
