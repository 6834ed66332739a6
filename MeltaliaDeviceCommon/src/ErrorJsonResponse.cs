/*
 * Adds a free-text message to the command name and status that JsonResponse holds.
 */
namespace Meltalia.DeviceCommon
{
    public class ErrorJsonResponse : JsonResponse
    {
        public string message { get; }

        public ErrorJsonResponse(DeviceAppCommand cmd, DeviceAppStatus status, string message) : base(cmd, status)
        {
            this.message = message;
        }
    }
}
