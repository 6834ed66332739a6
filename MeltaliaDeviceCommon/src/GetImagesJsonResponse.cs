/*
 * Response for CAPTURE: the constructor fixes the command, and the caller passes the status, the
 * image strings and the capture's data source and sensor.
 */
namespace Meltalia.DeviceCommon
{
    public class GetImagesJsonResponse : JsonResponse
    {
        public string[] images { get; private set; }
        public CaptureConfigurationInfo capture_config { get; private set; }

        public GetImagesJsonResponse(DeviceAppStatus result, string[] images, CaptureConfigurationInfo captureConfig) : base(DeviceAppCommand.CAPTURE, result)
        {
            this.images = images;
            this.capture_config = captureConfig;
        }
    }
}
