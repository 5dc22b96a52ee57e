/*
 * A binding converter that turns a bound value into its reader type name. A value that is not a
 * RfidReaderType reaches the service as null, and converting back always throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DeviceUpdater.Services;

namespace DeviceUpdater.Converter
{
    /// <summary>
    /// Shows a reader type by its name, through <see cref="ReaderTypeService.GetReaderTypeName"/>.
    /// </summary>
    public class ReaderTypeNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ReaderTypeService.GetReaderTypeName(value as Defines.RfidReaderType?);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
