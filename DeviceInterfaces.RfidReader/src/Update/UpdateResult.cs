/*
 * Outcome of a firmware update: whether it succeeded and, if not, which error ended it.
 */
namespace DeviceInterfaces.RfidReader.Update
{
	public class UpdateResult
	{
		public UpdateResult(bool success, UpdateResultError error)
		{
			Success = success;
			Error = error;
		}

		public bool Success { get; private set; }
		public UpdateResultError Error { get; private set; }
	}
}
