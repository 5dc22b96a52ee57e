namespace CoreResources.Services
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Security.Principal;

    public static class UserPrivilegesService
	{
		/// <summary>
		/// Określa czy użytkownik jest administratorem.
		/// </summary>
		/// <returns>true = jest administratorem, false = nie jest administratorem, null = wystąpił błąd lub brak informacji</returns>
		public static bool? IsAdministrator()
		{
			try
			{
				// Under UAC a non-elevated process of an administrator account reports false here,
				// because its token is filtered.
				return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (Exception)
			{
				// Null lets callers tell an unknown result apart from a definite false.
				return null;
			}
		}

		/// <summary>
		/// Uruchamia plik jako administrator.
		/// </summary>
		/// <param name="fileName">ścieżka do pliku wykonywalnego</param>
		/// <returns>true jeżeli udało się uruchomić</returns>
		public static bool RunElevated(string fileName)
		{
			var process = new ProcessStartInfo();
			// The runas verb requests elevation through the shell, which triggers the UAC prompt.
			process.Verb = "runas";
			process.FileName = fileName;
			try
			{
				// Returns as soon as the process starts and does not wait for it to exit.
				Process.Start(process);
				return true;
			}
			catch (Win32Exception)
			{
				// Do nothing. Probably the user canceled the UAC window
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
