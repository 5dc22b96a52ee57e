using CoreResources.Interfaces;
using System.ServiceProcess;

namespace CoreResources.Services
{
    public class WindowsServiceService : IWindowsServiceService
    {
        /// <summary>
        /// Sprawdza czy usługa istnieje.
        /// </summary>
        /// <param name="serviceName">nazwa usługi</param>
        /// <returns>true = istnieje, false = nie istnieje</returns>
        public bool ServiceExists(string serviceName)
        {
            bool result = false;

            try
            {
                // Every service is scanned, so matching continues after a hit. Name comparison is
                // case-sensitive here, unlike the service manager itself.
                foreach (ServiceController s in ServiceController.GetServices())
                {
                    if (s.ServiceName == serviceName)
                    {
                        result = true;
                        // Only the matching controller is disposed; all the others are left to the
                        // finalizer.
                        s.Dispose();
                    }
                }

                return result;
            }
            catch
            {
                // An enumeration error is reported the same as a missing service.
                return false;
            }
        }

        /// <summary>
        /// Sprawdza, czy usługa jest uruchomiona.
        /// </summary>
        /// <param name="serviceName">nazwa usługi</param>
        /// <returns>true = uruchomiona, false = nieuruchomiona</returns>
		public bool IsRunning(string serviceName)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    // Transitional states such as StartPending count as not running.
                    return controller.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uruchamia usługę.
        /// </summary>
        /// <param name="serviceName">nazwa usługi</param>
        public bool StartService(string serviceName)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    // Start only sends the request and does not wait for the Running state, so
                    // true means the request was accepted, not that the service is up.
                    controller.Start();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Zatrzymuje usługe.
        /// </summary>
        /// <param name="serviceName">nazwa usługi</param>
        public bool StopService(string serviceName)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    // Stop returns without waiting for Stopped; an immediate IsRunning call may
                    // still see StopPending.
                    controller.Stop();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Zwraca nazwę wyświetlaną powiązaną z nazwą systemową usługą. 
        /// </summary>
        /// <param name="serviceName">nazwa usługi</param>
        /// <returns>nazwa </returns>
        public string GetDisplayName(string serviceName)
        {
            string ret;

            // Checked first because constructing a controller does not fail for an unknown name;
            // the error comes only when a property is read.
            if (!string.IsNullOrEmpty(serviceName) && ServiceExists(serviceName))
            {
                using (var controller = new ServiceController(serviceName))
                {
                    ret = controller.DisplayName;
                }
            }
            else // pusta nazwa lub nie istnieje
            {
                return null;
            }

            return ret;
        }

    }
}
