namespace CoreResources.Services
{
    public static class PrinterService
	{
		/// <summary>
		/// Pobiera nazwę drukarki z <see cref="System.Windows.Controls.PrintDialog"/>.
		/// </summary>
		/// <param name="printerName">nazwa drukarki</param>
		/// <returns>true jeżeli wskazano drukarkę, false jeżeli anulowano dialog</returns>
		public static bool GetPrinterName(out string printerName)
		{
			// Opens a modal WPF dialog, so it must be called from a thread that can show WPF
			// windows.
			var printDialog = new System.Windows.Controls.PrintDialog();
			bool? result = printDialog.ShowDialog();
			if (result != null && result == true)
			{
				// FullName includes the server prefix for network printers, so it can be passed
				// straight to the print queue APIs.
				printerName = printDialog.PrintQueue.FullName;
				return !string.IsNullOrWhiteSpace(printerName);
			}

			printerName = null;
			return false;
		}
	}
}
