/*
 * Outcome of a request: a success flag, the kind of error and an optional device error text, all
 * set by the request's WrapUp.
 */
namespace DeviceInterfaces.Core.CommandInterfaces
{
    public class RequestResult
    {
        public enum RequestError
        {
            None,
            Timeout,
            InitializationFailed,
            NoData,
            IOError,
            ErrorMessage,
            Aborted
        }

        public bool Success { get; protected internal set; }

        public RequestError Error { get; protected internal set; }

        public string ErrorMessage { get; protected internal set; }
    }
}
