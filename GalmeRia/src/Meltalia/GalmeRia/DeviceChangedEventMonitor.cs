/*
 * Reads a driver's line-based event stream and turns device-change events into queued objects.
 * PollForEvents takes a dictionary holding a cancellation token, sets Basic authorization on the
 * instance's HttpClient, and opens the subscribe endpoint as a stream. Only lines that start with
 * "data:" and contain "deviceInfo" are parsed as JSON into DeviceEventData and added to the queue
 * passed to the constructor. Reading stops on cancellation or when the stream ends, and HTTP, I/O
 * and cancellation failures are logged.
 */
using Meltalia.GalmeRia.DTOs;
using Meltalia.DeviceCommon;
using System;
using System.Net.Http.Headers;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Serilog.Events;
using System.Text.Json;
using System.Collections.Generic;

namespace Meltalia.GalmeRia {
    class DeviceChangedEventMonitor {
        public const string CancellationTokenParameter = "cancellationToken";
        Logger logger;
        MelretraIOSSConnectionData connectionData;
        ConcurrentQueue<DeviceEventData> queue;
        HttpClient client = new HttpClient();
        string deviceSubscribeSuffix = "devices/subscribe";
        Regex eventMessage = new Regex("^event:(.*)");
        /// <summary>
        /// Group 1 captures everything after "data:", which is the JSON payload; data lines without
        /// "deviceInfo" are ignored.
        /// </summary>
        Regex dataMessage = new Regex("^data:(.*deviceInfo.*)");

        public DeviceChangedEventMonitor(Logger logger, ConcurrentQueue<DeviceEventData> queue, MelretraIOSSConnectionData connectionData) {
            this.logger = logger;
            this.queue = queue;
            this.connectionData = connectionData;
        }

        public async void PollForEvents(object parametersWrapper) {
            CancellationToken cancellationToken;

            Dictionary<string, object> parameters = parametersWrapper as Dictionary<string, object>;
            // An ArgumentNullException is thrown before any request when the dictionary has no
            // CancellationToken under this key.
            if (parameters.ContainsKey(CancellationTokenParameter) && parameters[CancellationTokenParameter] is CancellationToken token) {
                cancellationToken = token;
            } else {
                throw new ArgumentNullException(CancellationTokenParameter);
            }

            string message = "";

            try {
                client.DefaultRequestHeaders
                    .Authorization = new AuthenticationHeaderValue(
                        "Basic", connectionData.apiAuth);

                // serverUrl is joined directly with the suffix, so it needs a trailing slash for
                // the path to resolve as devices/subscribe.
                using (StreamReader sr = new StreamReader(await client.GetStreamAsync(connectionData.serverUrl + deviceSubscribeSuffix))) {
                    // The token is only checked between lines, so a pending ReadLineAsync keeps
                    // waiting until another line arrives.
                    while (!cancellationToken.IsCancellationRequested) {
                        message = await sr.ReadLineAsync();
                        // A null line means the server closed the stream, so the loop ends.
                        if (message == null) {
                            break;
                        }

                        Match dataMatch = dataMessage.Match(message);

                        if (dataMatch.Success) {
                            try {
                                logger.LogMessage("Full message data: " + message, LogEventLevel.Debug);

                                // For a line "data:{...deviceInfo...}", group 1 holds only
                                // "{...deviceInfo...}", so the prefix never reaches the
                                // deserializer.
                                DeviceEventData data = JsonSerializer.Deserialize<DeviceEventData>(dataMatch.Groups[1].Value);
                                if (data != null) {
                                    logger.LogMessage("Sensor event: sensor " + data.DeviceInfo.Name + " (" + data.DeviceInfo.SerialNumber + ") changed with status " + data.Action, LogEventLevel.Information);
                                    queue.Enqueue(data);
                                } else {
                                    logger.LogMessage("Should have a data event, but failed to deserialize!", LogEventLevel.Information);
                                    logger.LogMessage("Data is: " + message, LogEventLevel.Information);
                                }
                            } catch (JsonException) {
                                logger.LogMessage("Failed to parse message from driver", LogEventLevel.Information);
                                logger.LogMessage("Message was: |" + message + "|", LogEventLevel.Information);
                            }
                        }

                    }
                    logger.LogMessage("Stopping device monitoring", LogEventLevel.Information);
                }
            }
            catch (HttpRequestException e) {
                logger.LogMessage("Failed to connect to driver to monitor for events!", LogEventLevel.Information);
                logger.LogMessage("Error is " + e.ToString(), LogEventLevel.Information);
            }
            catch (Exception e) when (e is IOException || e is OperationCanceledException) {
                logger.LogMessage("Lost the driver's event stream: " + e.ToString(), LogEventLevel.Information);
            }
        }
    }
}
