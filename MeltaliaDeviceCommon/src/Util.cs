using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Meltalia.DeviceCommon
{
    public static class Util
    {
        static public T ParseEnum<T>(this String value, T defaultValue) where T : struct, Enum
        {
            // Matching ignores case; null or unparseable text yields defaultValue instead of
            // throwing.
            return Enum.TryParse(value, true, out T res) ? res : defaultValue;
        }

        static public String ToString<T>(this T enumFieldName) where T : struct, Enum
        {
            // Returns null when the value matches no named member.
            return Enum.GetName(typeof(T), enumFieldName);
        }

        static public T Deserialize<T>(this String json)
        {
            // Default System.Text.Json options: names match case-sensitively.
            return JsonSerializer.Deserialize<T>(json);
        }

        static public String Serialize(this object value)
        {
            // Written as the value's runtime type, with default System.Text.Json options.
            return JsonSerializer.Serialize(value);
        }

        // The base directories for all apps. e.g., in macOS it is /Applications/Meltalia-CountertopMeasure.app/Content
        // Under the base directory, we have exeData (where the device binaries live).
        // and appData (to store additional data like logs, calibrations)
        public static DirectoryInfo GetAppDataPath()
        {
            string appLocation = Assembly.GetEntryAssembly().Location;
            var deviceDirInfo = new DirectoryInfo(Path.GetDirectoryName(appLocation));
            // The parent of the folder holding the entry executable, e.g. .../Content/exeData
            // gives .../Content.
            return deviceDirInfo.Parent;            
        }

        // Will create the temp image directory (if needed) in the /Content directory that both devices and GUI can use
        public static DirectoryInfo GetAppTempImages()
        {
            string appLocation = Assembly.GetEntryAssembly().Location;
            string deviceDir = Path.GetDirectoryName(appLocation);
            // Same parent folder as GetAppDataPath, so images sit beside the logs folder.
            string sharedMemoryDir = Path.Combine(Directory.GetParent(deviceDir).FullName, "app_temp_images");
            if (!Directory.Exists(sharedMemoryDir))
            {
                Directory.CreateDirectory(sharedMemoryDir);
            }
            return new DirectoryInfo(sharedMemoryDir);           
        }
    }    
}
