namespace CoreResources.Services
{
    using Microsoft.Win32;


    /// <summary>
    /// All methods open modal dialogs and block until closed, so they must run on a thread that can
    /// host WPF windows.
    /// </summary>
    public static class FileService
	{
		/// <summary>
		/// Pobiera nazwę pliku z <see cref="SaveFileDialog"/>.
		/// </summary>
		/// <param name="fileName">nazwa pliku</param>
		/// <param name="defaultName">domyślna nazwa pliku</param>
		/// <returns>true jeżeli wskazano plik, false jeżeli anulowano dialog</returns>
		public static bool GetSaveFileName(out string fileName, string defaultName = null)
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog();

			// if default name is provided, set it
			if (!string.IsNullOrWhiteSpace(defaultName))
				saveFileDialog.FileName = defaultName;

			// if ok button is pressed
			bool? result = saveFileDialog.ShowDialog();
			// ShowDialog returns null or false when the dialog is cancelled; only an explicit true
			// counts as confirmation.
			if (result != null && result == true)
			{
				fileName = saveFileDialog.FileName;
				// A confirmed dialog with a blank name still returns false, but the blank name is
				// already stored in the out parameter.
				return !string.IsNullOrWhiteSpace(fileName);
			}

			fileName = null;
			return false;
		}

		/// <summary>
		/// Pobiera nazwę pliku z <see cref="OpenFileDialog"/>.
		/// </summary>
		/// <param name="fileName">nazwa pliku</param>
		/// <returns>true jeżeli wskazano plik, false jeżeli anulowano dialog</returns>
		public static bool GetOpenFileName(out string fileName)
		{
			// Configure open file dialog
			OpenFileDialog openFileDialog = new OpenFileDialog();

			// Show dialog
			bool? result = openFileDialog.ShowDialog();

			if (result != null && result == true)
			{
				fileName = openFileDialog.FileName;
				// A confirmed dialog with a blank name still returns false, though fileName keeps
				// the value.
				return !string.IsNullOrWhiteSpace(fileName);
			}

			fileName = null;
			return false;
		}
	}
}
