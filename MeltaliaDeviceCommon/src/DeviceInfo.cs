/*
 * Pairs a device's numeric id with its name; both are fixed when the object is built.
 */
namespace Meltalia.DeviceCommon
{
    public class DeviceInfo
    {
        public string name { get; }
        public int id { get; }

        public DeviceInfo(int deviceId, string deviceName)
        {
            this.id = deviceId;
            this.name = deviceName;
        }
    }
}
