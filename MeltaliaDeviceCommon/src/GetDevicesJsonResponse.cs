/*
 * Response for GET_DEVICES: the constructor fixes the command, and the caller passes the status
 * and the devices found.
 */
namespace Meltalia.DeviceCommon
{
    public class GetDevicesJsonResponse : JsonResponse
    {
        public DeviceInfo[] devices { get; private set; }

        public GetDevicesJsonResponse(DeviceAppStatus result, DeviceInfo[] devices) : base(DeviceAppCommand.GET_DEVICES, result)
        {
            this.devices = devices;
        }
    }
}
