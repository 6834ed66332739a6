/*
 * Names the data source and sensor behind a capture, with an open other_data slot that callers can
 * fill with any extra value.
 */
namespace Meltalia.DeviceCommon
{
    public class CaptureConfigurationInfo
    {
        public CaptureConfigurationInfo(string dataSource, string sensorName)
        {
            this.data_source = dataSource;
            this.sensor_name = sensorName;
        }

        public string data_source { get; private set; }
        public string sensor_name { get; private set; }

        public object other_data { get; set; }
    }
}
