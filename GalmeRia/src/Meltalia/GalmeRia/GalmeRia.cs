/*
 * Answers the device-app commands with calls to the Melretra IOSS HTTP service and to its filter
 * service, all through one HttpManager whose client sends the Basic credentials from the
 * connection data. GET_DEVICES replaces the device list. SETUP picks an entry from that list and
 * stores the acquisition settings and an optional filter. CAPTURE opens an acquisition session,
 * polls it until an image arrives, saves the image to a temp file and then deletes the session. A
 * thread started in the constructor puts the service's device events on a concurrent queue, and
 * BackgroundProcessing drains that queue into the same device list. Every HTTP call is waited on
 * synchronously through Send or Read.
 */
using Meltalia.DeviceAppShared;
using Meltalia.DeviceCommon;
using Meltalia.GalmeRia.DTOs;
using Meltalia.GalmeRia.DTOs.Filters;
using Meltalia.Http.Client.Request;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Meltalia.GalmeRia {
    /// <summary>
    /// Device app for the sensors that Melretra IOSS serves: lists and selects them, captures one
    /// image per CAPTURE through an acquisition session, and follows the service's device events.
    /// </summary>
    class GalmeRia : DeviceApp {
        /// <summary>
        /// SETUP takes at most one filter, "aeFilter", "selectFilter" or "supremeFilter"; the key
        /// here is the name the filter service knows it by.
        /// </summary>
        static readonly Dictionary<string, Type> filterTypes = new Dictionary<string, Type> {
            { "ae", typeof(AeFilter) }, { "select", typeof(SelectFilter) }, { "supreme", typeof(SupremeFilter) }
        };

        /// <summary>
        /// URLs are built by plain concatenation. serverUrl is followed directly by paths such as
        /// "devices", so it must end with a slash. filterServerUrl is followed by "/images", so it
        /// must not.
        /// </summary>
        MelretraIOSSConnectionData connectionData;
        HttpManager httpManager;
        /// <summary>
        /// Its token is handed to the event monitor thread, and Exit cancels it.
        /// </summary>
        CancellationTokenSource monitorCancellation = new CancellationTokenSource();
        /// <summary>
        /// This queue is all the monitor thread is given besides the logger and the connection
        /// data. The monitor adds events to it and BackgroundProcessing removes them, so the list
        /// below is edited only on this class's side.
        /// </summary>
        ConcurrentQueue<DeviceEventData> deviceEvents = new ConcurrentQueue<DeviceEventData>();
        /// <summary>
        /// GET_DEVICES fills this list and device events keep it current. It is empty at first, so
        /// a SETUP before any GET_DEVICES finds no device unless an "added" event has come in.
        /// </summary>
        List<MelretraDeviceInfo> devices = new List<MelretraDeviceInfo>();
        /// <summary>
        /// A successful SETUP sets this field, and it is cleared when its device is removed.
        /// CAPTURE refuses to run while it is null.
        /// </summary>
        MelretraDeviceInfo selectedDevice;
        /// <summary>
        /// Fetched again at the start of each CAPTURE and read by GetCaptureConfiguration.
        /// </summary>
        SensorInfo sensorInfo;
        AcquisitionInfo acquisitionInfo;
        string filterName;
        /// <summary>
        /// Null when the last successful SETUP named no filter. CAPTURE then downloads the raw
        /// image instead of asking the filter service.
        /// </summary>
        object filter;

        public GalmeRia(MelretraIOSSConnectionData connectionData) {
            this.connectionData = connectionData;
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", connectionData.apiAuth);
            httpManager = new HttpManager(client);

            DeviceChangedEventMonitor monitor = new DeviceChangedEventMonitor(logger, deviceEvents, connectionData);
            // PollForEvents runs on its own thread, so what it produces reaches this class only
            // through deviceEvents.
            new Thread(monitor.PollForEvents).Start(new Dictionary<string, object> {
                { DeviceChangedEventMonitor.CancellationTokenParameter, monitorCancellation.Token }
            });
        }

        protected override bool GetDevices(JsonElement? args) {
            try {
                // If this call throws, the assignment never happens and the earlier list stays in
                // place for SETUP.
                devices = Read<List<MelretraDeviceInfo>>(new Get(httpManager, connectionData.serverUrl + "devices").ExecuteAsync());
            } catch (Exception e) {
                logger.LogMessage("Failed to get devices: " + e, LogEventLevel.Error);
                SendError(DeviceAppCommand.GET_DEVICES, DeviceAppStatus.ERR_FAIL_CONNECT_TO_DRIVER, e.Message);
                return false;
            }
            // Each id sent out is a hash of the service's UUID string. SETUP recomputes the same
            // hash for every listed device to find the one asked for, so an id works only while
            // its device stays in the list.
            SendDevices(devices.Select(d => new DeviceInfo(HashHelper.GetIntFromUUID(d.DeviceId), d.Name)).ToList());
            return true;
        }

        protected override bool Setup(JsonElement? args) {
            int id;
            // Without "acquisitionInfo", the settings start from a fresh AcquisitionInfo.
            AcquisitionInfo acquisition = new AcquisitionInfo();
            string newFilterName = null;
            object newFilter = null;
            try {
                // A command without parameters gives a null args, and Value then throws
                // InvalidOperationException. That case, like a missing or non-integer "id", ends
                // in the catch below with ERR_INVALID_PARAMETER.
                JsonElement parameters = args.Value;
                id = parameters.GetProperty("id").GetInt32();
                if (parameters.TryGetProperty("acquisitionInfo", out JsonElement info)) {
                    acquisition = info.Deserialize<AcquisitionInfo>();
                }
                // Keys are tried as name + "Filter". For example, "selectFilter" sets the name
                // "select" and deserializes a SelectFilter. If several are present, the last one
                // the loop reaches wins. If none is present, both stay null, so a successful SETUP
                // clears an earlier filter.
                foreach (KeyValuePair<string, Type> filterType in filterTypes) {
                    if (parameters.TryGetProperty(filterType.Key + "Filter", out JsonElement value)) {
                        newFilterName = filterType.Key;
                        newFilter = value.Deserialize(filterType.Value);
                    }
                }
            } catch (Exception e) {
                logger.LogMessage("Bad setup parameters: " + e.Message, LogEventLevel.Error);
                SendError(DeviceAppCommand.SETUP, DeviceAppStatus.ERR_INVALID_PARAMETER, "Setup takes the id of a listed device");
                return false;
            }

            // Nothing is stored until this lookup succeeds, so a refused SETUP leaves the earlier
            // device, settings and filter untouched.
            MelretraDeviceInfo device = devices.Find(d => HashHelper.GetIntFromUUID(d.DeviceId) == id);
            if (device == null) {
                SendError(DeviceAppCommand.SETUP, DeviceAppStatus.ERR_NO_DEVICE_FOUND, "No listed device has the id " + id);
                return false;
            }
            selectedDevice = device;
            acquisitionInfo = acquisition;
            filterName = newFilterName;
            filter = newFilter;
            // The success answer also goes out through SendError, with the SUCCESS status.
            SendError(DeviceAppCommand.SETUP, DeviceAppStatus.SUCCESS);
            return true;
        }

        protected override bool Capture(JsonElement? args) {
            if (selectedDevice == null) {
                SendError(DeviceAppCommand.CAPTURE, DeviceAppStatus.ERR_DEVICE_NOT_SELECTED, "No device selected");
                return false;
            }
            // Cleared first so that a CANCEL handled before this capture began does not end it at
            // the first poll.
            ShouldCancel = false;
            string sessionUrl = null;
            try {
                sensorInfo = Read<SensorInfo>(new Get(httpManager, connectionData.serverUrl + "devices/" + selectedDevice.DeviceId + "/sensor").ExecuteAsync());
                // ToString on a string JsonElement gives its text without quotes, so the id can go
                // straight into the URL.
                string sessionId = Read<JsonElement>(httpManager.PostAsync(connectionData.serverUrl + "acquisition",
                    new { deviceId = selectedDevice.DeviceId, clientName = "GalmeRia" })).GetProperty("sessionId").ToString();
                // sessionUrl is set only once the session exists, so the finally block deletes a
                // session only if one was opened.
                sessionUrl = connectionData.serverUrl + "acquisition/" + sessionId;
                // Enable is set on the stored settings object, so it stays true for later
                // captures. The PUT response is only checked for success and then disposed.
                acquisitionInfo.Enable = true;
                Send(httpManager.PutAsync(sessionUrl + "/info", acquisitionInfo)).Dispose();

                // The image comes when the sensor is exposed; CANCEL or EXIT may come first.
                JsonElement status = Read<JsonElement>(new Get(httpManager, sessionUrl + "/status").ExecuteAsync());
                // The loop ends in exactly three ways: a NewImage state, a CANCEL or EXIT seen
                // after PumpMessages, or an exception from a status request, which turns into
                // ERR_CAPTURE_FAILED. It polls every 100 ms.
                while (status.GetProperty("state").GetString() != "NewImage") {
                    PumpMessages();
                    if (ShouldCancel || ShouldExit) {
                        SendError(DeviceAppCommand.CAPTURE, DeviceAppStatus.ERR_CAPTURE_CANCELLED, "Capture cancelled");
                        return false;
                    }
                    Thread.Sleep(100);
                    status = Read<JsonElement>(new Get(httpManager, sessionUrl + "/status").ExecuteAsync());
                }
                // The id stays a JsonElement. Concatenated into a URL it gives its raw text, so 7
                // gives "/images/7". Serialized in FilterImage, it stays a JSON number.
                JsonElement imageId = status.GetProperty("lastImageId");

                string path = GetTempFilePath();
                // The using blocks dispose both the image stream and the file before SendImages
                // passes the path on.
                using (Stream image = filter == null ? DownloadImage(sessionUrl, imageId) : FilterImage(sessionId, imageId))
                using (FileStream file = File.Create(path)) {
                    image.CopyTo(file);
                }
                SendImages(new List<string> { path });
                return true;
            } catch (Exception e) {
                logger.LogMessage("Capture failed: " + e, LogEventLevel.Error);
                SendError(DeviceAppCommand.CAPTURE, DeviceAppStatus.ERR_CAPTURE_FAILED, e.Message);
                return false;
            } finally {
                // This runs after the answer has already been sent, whether that answer was
                // images, a failure or a cancellation. The continuation disposes the DELETE
                // response only when the request completed; otherwise it is cancelled, and WaitAny
                // counts that as finished too.
                if (sessionUrl != null) {
                    // WaitAny waits without throwing: a failed DELETE must not replace the answer.
                    Task.WaitAny(httpManager.DeleteAsync(sessionUrl).ContinueWith(delete => delete.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion));
                }
            }
        }

        Stream DownloadImage(string sessionUrl, JsonElement imageId) {
            // The image record holds an absolute imageUrl, and the bytes are streamed from that
            // URL rather than from a path under sessionUrl.
            JsonElement image = Read<JsonElement>(new Get(httpManager, sessionUrl + "/images/" + imageId).ExecuteAsync());
            return httpManager.GetResponseStreamAsync(image.GetProperty("imageUrl").GetString()).GetAwaiter().GetResult();
        }

        Stream FilterImage(string sessionId, JsonElement imageId) {
            // The filter service first registers the session's image and answers with an id of its
            // own. For example, id "abc" with filterName "select" gives filterServerUrl +
            // "/images/abc/filters/select".
            JsonElement modality = Read<JsonElement>(httpManager.PostAsync(connectionData.filterServerUrl + "/images/modality",
                new { SessionId = sessionId, ImageId = imageId }));
            string filterUrl = connectionData.filterServerUrl + "/images/" + modality.GetProperty("id") + "/filters/" + filterName;
            // The stored filter object is the request body, and the filtered image comes back as
            // the response content.
            return Send(httpManager.PostAsync(filterUrl, filter)).Content.ReadAsStream();
        }

        static HttpResponseMessage Send(Task<HttpResponseMessage> request) {
            HttpResponseMessage response = request.GetAwaiter().GetResult();
            // On an error status the response is disposed before EnsureSuccessStatusCode throws,
            // so the caller gets only the exception. On success the caller owns the response and
            // must dispose it.
            if (!response.IsSuccessStatusCode) {
                response.Dispose();
            }
            response.EnsureSuccessStatusCode();
            return response;
        }

        static T Read<T>(Task<HttpResponseMessage> request) {
            using (HttpResponseMessage response = Send(request)) {
                // The body is read as text and handed to the string extension Deserialize<T>. The
                // response is disposed before the value is returned.
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Deserialize<T>();
            }
        }

        protected override CaptureConfigurationInfo GetCaptureConfiguration() {
            // Relies on a selected device and on sensorInfo fetched by CAPTURE. The tests find
            // these values in the CAPTURE answer's capture_config as data_source, sensor_name and
            // other_data.
            return new CaptureConfigurationInfo(selectedDevice.Name, sensorInfo.ModelName) {
                other_data = new CaptureConfigInfo { DeviceInfo = selectedDevice, SensorInfo = sensorInfo }
            };
        }

        protected override void BackgroundProcessing() {
            // Drains every queued event in one pass. Events whose action is neither "removed" nor
            // "added" are dropped.
            while (deviceEvents.TryDequeue(out DeviceEventData deviceEvent)) {
                string deviceId = deviceEvent.DeviceInfo.DeviceId;
                if (deviceEvent.Action == "removed") {
                    devices.RemoveAll(d => d.DeviceId == deviceId);
                    // Removing the selected device also clears the selection, so a later CAPTURE
                    // answers ERR_DEVICE_NOT_SELECTED and a SETUP with the old id finds nothing.
                    if (selectedDevice?.DeviceId == deviceId) {
                        selectedDevice = null;
                    }
                } else if (deviceEvent.Action == "added" && !devices.Exists(d => d.DeviceId == deviceId)) {
                    devices.Add(deviceEvent.DeviceInfo);
                }
            }
        }

        public override void Exit() {
            // Cancelled before base.Exit so the monitor thread is told to stop as the app ends.
            monitorCancellation.Cancel();
            base.Exit();
        }
    }
}
