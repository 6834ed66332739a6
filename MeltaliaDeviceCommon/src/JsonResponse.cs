/*
 * Base of the response types: it keeps the command as its enum name, so GET_DEVICES becomes
 * "GET_DEVICES", and the status as the enum itself.
 */
namespace Meltalia.DeviceCommon
{
    public class JsonResponse
    {
        public string command { get; private set; }
        public DeviceAppStatus result { get; private set; }

        public JsonResponse(DeviceAppCommand command, DeviceAppStatus result)
        {
            this.command = command.ToString();
            this.result = result;
        }
    }
}
