using Meltalia.DeviceCommon;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Meltalia.Tests
{
    /// <summary>
    /// The built programs, started as the controlling application starts them.
    /// </summary>
    static class Programs
    {
        static readonly string output = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        /// <summary>
        /// Four levels up from an output folder such as Root/tests/bin/Debug/net10.0 is the root
        /// that holds the projects.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(output, "..", "..", "..", ".."));
        public static readonly string Certificate = Path.Combine(Root, "stubs", "MelretraIOSS", "localhost.crt");

        public static ProcessStartInfo Start(string project, string dll, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // The configuration folder is taken from the test output, so a Debug test run starts
            // Debug builds. For example, this gives "dotnet
            // Root/GalmeRia/bin/Debug/net10.0/GalmeRia.dll 12345".
            start.ArgumentList.Add(Path.Combine(Root, project, "bin", new DirectoryInfo(output).Parent.Name, "net10.0", dll));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            return start;
        }
    }

    /// <summary>
    /// One sensor service stand-in for the whole run: typed to through its standard input, and
    /// watched through the line it prints for each request.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public StandIn()
        {
            Start();
        }

        void Start()
        {
            process = Process.Start(Programs.Start(Path.Combine("stubs", "MelretraIOSS"), "MelretraIOSS.dll"));
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            WaitFor("Now listening on");
        }

        /// <summary>
        /// Kills the service, so that its open streams drop mid-way, and starts it again.
        /// </summary>
        public void Restart()
        {
            process.Kill();
            // Waits for the old process to end, since the new one listens on the same fixed port.
            process.WaitForExit();
            Start();
        }

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Drops what was printed so far, so that WaitFor sees only what comes next.
        /// </summary>
        public void Forget()
        {
            while (lines.TryTake(out _)) { }
        }

        public string WaitFor(string text)
        {
            // Lines that don't match are taken and lost. The 30-second limit applies to each wait
            // for the next line, not to the whole search.
            while (lines.TryTake(out string line, TimeSpan.FromSeconds(30)))
            {
                if (line.Contains(text))
                {
                    return line;
                }
            }
            throw new TimeoutException("The stand-in never printed " + text);
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// GalmeRia started on a port this test listens on, one JSON line each way.
    /// </summary>
    sealed class App : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which is then passed to GalmeRia on its
        /// command line.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly TcpClient connection;
        readonly StreamReader reader;
        readonly StreamWriter writer;
        public readonly Process Process;

        public App(bool trustService = true)
        {
            listener.Start();
            ProcessStartInfo start = Programs.Start("GalmeRia", "GalmeRia.dll", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            if (trustService)
            {
                start.Environment["SSL_CERT_FILE"] = Programs.Certificate;
            }
            Process = Process.Start(start);
            // The listener is already started, so GalmeRia's connection is queued even if it
            // arrives before this accept.
            Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
            Assert.True(accepted.Wait(TimeSpan.FromSeconds(30)), "GalmeRia never connected");
            connection = accepted.Result;
            // With this timeout, ReadLine fails after 30 seconds without an answer instead of
            // hanging the test.
            connection.ReceiveTimeout = 30000;
            reader = new StreamReader(connection.GetStream());
            writer = new StreamWriter(connection.GetStream()) { AutoFlush = true };
        }

        public void SendLine(string line)
        {
            writer.WriteLine(line);
        }

        public void Send(string command, string parameters = "{}")
        {
            // A null parameters leaves the property out entirely. For example, Send("SETUP",
            // "{\"id\":5}") writes {"command":"SETUP","parameters":{"id":5}}.
            SendLine("{\"command\":\"" + command + "\"" + (parameters == null ? "" : ",\"parameters\":" + parameters) + "}");
        }

        public JsonElement Answer()
        {
            return JsonDocument.Parse(reader.ReadLine()).RootElement;
        }

        public JsonElement Ask(string command, string parameters = "{}")
        {
            Send(command, parameters);
            return Answer();
        }

        public int[] DeviceIds()
        {
            return Ask("GET_DEVICES").GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("id").GetInt32()).ToArray();
        }

        public void Dispose()
        {
            // After an exit command the process may already be gone, so Kill is used only on one
            // that is still running.
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.Dispose();
            connection.Dispose();
            listener.Stop();
        }
    }

    public class GalmeRiaTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// The deviceId that the unplug test removes and restores. It must belong to the device
        /// listed second, because that test selects DeviceIds()[1].
        /// </summary>
        const string SecondDevice = "a81d4f06-2c9e-4b73-8f50-1e6b9d3c7a24";
        readonly StandIn standIn;

        public GalmeRiaTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        static void AssertAnswer(JsonElement answer, string command, DeviceAppStatus result)
        {
            Assert.Equal(command, answer.GetProperty("command").GetString());
            Assert.Equal((int)result, answer.GetProperty("result").GetInt32());
        }

        JsonElement CaptureAfterExposure(App app)
        {
            // Forget first, so the wait below matches this capture's status poll rather than an
            // older one.
            standIn.Forget();
            app.Send("CAPTURE");
            standIn.WaitFor("/status");
            standIn.Type("expose");
            return app.Answer();
        }

        [Fact]
        public void StartsOnTheGivenPortAndEndsOnExit()
        {
            using App app = new App();
            // No answer is read for the exit command; only the exit code shows how the process
            // ended.
            app.Send("exit");
            Assert.True(app.Process.WaitForExit(30000));
            Assert.Equal(0, app.Process.ExitCode);
        }

        [Fact]
        public void GetDevicesListsTheServicesDevices()
        {
            using (App app = new App())
            {
                JsonElement answer = app.Ask("GET_DEVICES");
                AssertAnswer(answer, "GET_DEVICES", DeviceAppStatus.SUCCESS);
                Assert.Equal(new[] { "Imaging Sensor One", "Imaging Sensor Two" },
                    answer.GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("name").GetString()));
            }
            // A service it can't reach, here one whose certificate it doesn't trust.
            using (App untrusting = new App(trustService: false))
            {
                AssertAnswer(untrusting.Ask("GET_DEVICES"), "GET_DEVICES", DeviceAppStatus.ERR_FAIL_CONNECT_TO_DRIVER);
            }
        }

        [Fact]
        public void SetupSelectsAListedDeviceAndRefusesOthers()
        {
            using App app = new App();
            int id = app.DeviceIds()[0];
            // A full SETUP, with id, acquisition settings and an AE filter.
            AssertAnswer(app.Ask("SETUP", "{\"id\":" + id + ",\"acquisitionInfo\":{\"rotation\":90},\"aeFilter\":{\"task\":\"t\",\"sharpness\":1}}"),
                "SETUP", DeviceAppStatus.SUCCESS);
            // id + 1 is assumed to match no listed device.
            AssertAnswer(app.Ask("SETUP", "{\"id\":" + (id + 1) + "}"), "SETUP", DeviceAppStatus.ERR_NO_DEVICE_FOUND);
            // Parameters without an "id", and then no parameters at all.
            AssertAnswer(app.Ask("SETUP", "{\"acquisitionInfo\":{}}"), "SETUP", DeviceAppStatus.ERR_INVALID_PARAMETER);
            AssertAnswer(app.Ask("SETUP", null), "SETUP", DeviceAppStatus.ERR_INVALID_PARAMETER);
        }

        [Fact]
        public void CaptureSavesTheImageThroughTheFilterSet()
        {
            using App app = new App();
            // Before any SETUP no device is selected.
            AssertAnswer(app.Ask("CAPTURE"), "CAPTURE", DeviceAppStatus.ERR_DEVICE_NOT_SELECTED);

            int id = app.DeviceIds()[0];
            app.Ask("SETUP", "{\"id\":" + id + "}");
            JsonElement answer = CaptureAfterExposure(app);
            AssertAnswer(answer, "CAPTURE", DeviceAppStatus.SUCCESS);
            string image = answer.GetProperty("images")[0].GetString();
            // A PNG file starts with the bytes 0x89 'P' 'N' 'G'.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(image).Take(4));
            JsonElement config = answer.GetProperty("capture_config");
            Assert.Equal("Imaging Sensor One", config.GetProperty("data_source").GetString());
            Assert.Equal("Sensor Model 1", config.GetProperty("sensor_name").GetString());
            Assert.Equal("SN-55012", config.GetProperty("other_data").GetProperty("sensorInfo").GetProperty("serialNumber").GetString());
            // The DELETE comes after the answer, so the test waits for it before the next capture.
            standIn.WaitFor("DELETE /api/dsio/modality/v1/acquisition/");

            app.Ask("SETUP", "{\"id\":" + id + ",\"selectFilter\":{\"enhancementMode\":\"sharp\"}}");
            answer = CaptureAfterExposure(app);
            Assert.Equal("filter select {\"enhancementMode\":\"sharp\"}", standIn.WaitFor("filter "));
            AssertAnswer(answer, "CAPTURE", DeviceAppStatus.SUCCESS);
            // Each capture writes a new temp file.
            Assert.NotEqual(image, answer.GetProperty("images")[0].GetString());
            Assert.True(File.Exists(answer.GetProperty("images")[0].GetString()));
        }

        [Fact]
        public void CancelEndsARunningCapture()
        {
            using App app = new App();
            app.Ask("SETUP", "{\"id\":" + app.DeviceIds()[0] + "}");
            // With parameters or without them.
            foreach (string parameters in new[] { "{}", null })
            {
                standIn.Forget();
                app.Send("CAPTURE");
                // Waiting for a status poll makes the CANCEL arrive inside the polling loop, after
                // the session exists.
                standIn.WaitFor("/status");
                // CANCEL gets no answer of its own. The line read here is the capture's answer,
                // which ends as cancelled.
                AssertAnswer(app.Ask("CANCEL", parameters), "CAPTURE", DeviceAppStatus.ERR_CAPTURE_CANCELLED);
                standIn.WaitFor("DELETE /api/dsio/modality/v1/acquisition/");
            }
        }

        [Fact]
        public void UnknownOrMalformedCommandsAreAnsweredWithTheError()
        {
            using App app = new App();
            // Both an unknown command and a line that isn't JSON are answered under the command
            // "INVALID".
            AssertAnswer(app.Ask("FLY"), "INVALID", DeviceAppStatus.ERR_NOT_SUPPORTED_FUNCTION);
            app.SendLine("not json");
            AssertAnswer(app.Answer(), "INVALID", DeviceAppStatus.ERR_NOT_SUPPORTED_FUNCTION);
        }

        [Fact]
        public void UnpluggedDeviceIsDroppedAndUnselected()
        {
            // Forget comes before the App starts, so the wait below sees this app's subscription.
            standIn.Forget();
            using App app = new App();
            standIn.WaitFor("GET /api/dsio/modality/v1/devices/subscribe");
            string setup = "{\"id\":" + app.DeviceIds()[1] + "}";
            AssertAnswer(app.Ask("SETUP", setup), "SETUP", DeviceAppStatus.SUCCESS);
            standIn.Type("unplug " + SecondDevice);
            try
            {
                standIn.WaitFor("unplug " + SecondDevice + ": done");
                // The event reaches the app between commands: ask until it has.
                JsonElement answer = app.Ask("SETUP", setup);
                // Up to 100 tries, 100 ms apart, which is about 10 seconds. While the event is
                // still pending, each retry selects the device again and answers 0.
                for (int i = 0; i < 100 && answer.GetProperty("result").GetInt32() == 0; i++)
                {
                    Thread.Sleep(100);
                    answer = app.Ask("SETUP", setup);
                }
                AssertAnswer(answer, "SETUP", DeviceAppStatus.ERR_NO_DEVICE_FOUND);
                AssertAnswer(app.Ask("CAPTURE"), "CAPTURE", DeviceAppStatus.ERR_DEVICE_NOT_SELECTED);
            }
            finally
            {
                standIn.Type("plug " + SecondDevice);
                standIn.WaitFor("plug " + SecondDevice + ": done");
            }

            // The service's event stream drops: the app goes on serving commands.
            standIn.Restart();
            AssertAnswer(app.Ask("GET_DEVICES"), "GET_DEVICES", DeviceAppStatus.SUCCESS);
        }
    }
}
