/*
 * Tests three library parts that GalmeRia uses, each against a local peer. NetworkMsgQueueClient
 * is tested against a raw TCP socket, HttpManager with its Get and Post requests against an
 * HttpListener, and Logger against the file it writes. The queue test writes bytes in awkward
 * pieces and checks that each message comes out whole, newline included. The HTTP tests record
 * every request on the server side, so they can check what was actually sent.
 */
using Meltalia.DeviceAppShared;
using Meltalia.DeviceCommon;
using Meltalia.Http.Client.Request;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Meltalia.Tests
{
    public class NetworkMsgQueueTests
    {
        [Fact]
        public void MessagesAreFramedByLinesWhateverTheReads()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept below blocks until the queue connects, which it does while being
            // constructed.
            NetworkMsgQueueClient queue = new NetworkMsgQueueClient(((IPEndPoint)listener.LocalEndpoint).Port);
            using TcpClient peer = listener.AcceptTcpClient();
            NetworkStream stream = peer.GetStream();

            // One message split over two writes, then one longer than a single 1024-byte read,
            // then one that arrives with it and must wait in the buffer.
            string large = "{\"command\":\"SETUP\",\"parameters\":{\"pad\":\"" + new string('x', 1500) + "\"}}";
            stream.Write(Encoding.UTF8.GetBytes("{\"command\":"));
            stream.Flush();
            stream.Write(Encoding.UTF8.GetBytes("\"EXIT\"}\n" + large + "\n{\"command\":\"CANCEL\"}\n"));

            // Each message is returned with its closing newline.
            Assert.Equal("{\"command\":\"EXIT\"}\n", NextMessage(queue));
            Assert.Equal(large + "\n", NextMessage(queue));
            Assert.Equal("{\"command\":\"CANCEL\"}\n", NextMessage(queue));
            // With no complete message waiting, GetMessage gives an empty string instead of
            // blocking.
            Assert.Equal("", queue.GetMessage());

            // A two-byte character split by the 1024-byte read.
            string accented = "{\"command\":\"" + new string('x', 1011) + "\u00e9\"}\n";
            stream.Write(Encoding.UTF8.GetBytes(accented));
            Assert.Equal(accented, NextMessage(queue));

            // Outgoing messages end with exactly one newline, whatever they carried.
            queue.PushMessage("{\"result\":0}\n\n");
            queue.PushMessage("{\"result\":1}");
            StreamReader reader = new StreamReader(stream);
            Assert.Equal("{\"result\":0}", reader.ReadLine());
            Assert.Equal("{\"result\":1}", reader.ReadLine());
        }

        static string NextMessage(NetworkMsgQueue queue)
        {
            string message = queue.GetMessage();
            // Up to 500 polls 10 ms apart, which allows a message about 5 seconds to arrive.
            for (int i = 0; i < 500 && message.Length == 0; i++)
            {
                Thread.Sleep(10);
                message = queue.GetMessage();
            }
            return message;
        }
    }

    public class HttpRequestTests : IDisposable
    {
        readonly HttpListener server = new HttpListener();
        readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
        readonly HttpManager manager = new HttpManager(new HttpClient());
        readonly string url;

        public HttpRequestTests()
        {
            // Binding to port 0 finds a free port, which is released again so that HttpListener
            // can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server.Prefixes.Add(url);
            server.Start();
            // Answers /ok with 200 and anything else with 500, noting each request's method, path and body.
            Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context = await server.GetContextAsync();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    received.Enqueue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                    // Answers /ok with 200 and every other path with 500, so the error tests only
                    // need a different path.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/ok" ? 200 : 500;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("answer"));
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync fail, which ends the
            // background loop.
            server.Close();
            manager.Dispose();
        }

        [Fact]
        public async Task BlankUrlIsRefusedBeforeAnyRequest()
        {
            await Assert.ThrowsAsync<ArgumentException>(() => manager.GetAsync(" "));
            await Assert.ThrowsAsync<ArgumentException>(() => manager.PostAsync("", 1));
            // Nothing was received, so the blank URLs were refused before any request went out.
            Assert.Empty(received);
        }

        [Fact]
        public async Task GetReturnsTheAnswerAndThrowsOnAnError()
        {
            using HttpResponseMessage response = await new Get(manager, url + "ok").ExecuteAsync();
            Assert.Equal("answer", await response.Content.ReadAsStringAsync());

            // The 500 from the test server surfaces as HttpRequestException from ExecuteAsync.
            await Assert.ThrowsAsync<HttpRequestException>(() => new Get(manager, url + "missing").ExecuteAsync());
        }

        [Fact]
        public async Task PostSendsJsonAndThrowsOnAnError()
        {
            await new Post<Dictionary<string, int>>(manager, url + "ok").ExecuteAsync(new Dictionary<string, int> { { "Rotation", 90 } });
            // The request body is the JSON of the dictionary, with its keys written exactly as
            // given.
            Assert.Contains("POST /ok {\"Rotation\":90}", received);

            await Assert.ThrowsAsync<HttpRequestException>(() => new Post<int>(manager, url + "broken").ExecuteAsync(1));
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void WritesLogsNamedAfterTheProgramWithTheCallSite()
        {
            // The log is named after the entry assembly, which depends on the test runner, so the
            // expected name is computed the same way.
            string program = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            // A fresh marker identifies this run's line, since the file may already hold lines
            // from earlier runs.
            string marker = Guid.NewGuid().ToString();
            Logger logger = new Logger();
            string path = logger.GetLogFilePath();
            logger.LogMessage(marker);
            // The logger is disposed before the file is read, so the file is read only once the
            // logger is done with it.
            logger.Dispose();

            Assert.Equal(Path.Combine(Util.GetAppDataPath().FullName, "logs", program + ".log"), path);
            // The line carries this file's name and line number before the message.
            Assert.Matches(@"LibraryTests\.cs:  line \d+ > " + marker, File.ReadAllText(path));
        }
    }
}
