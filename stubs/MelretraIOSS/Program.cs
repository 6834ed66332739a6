// Stand-in for the sensor service "Melretra IOSS". The real service is the sensor's driver, a
// device that can't be had here; this plain replacement serves the calls GalmeRia makes so that
// it can run. Its devices come from devices.json and every image is placeholder.png. Standard
// input takes "expose" (every ready session gets a new image), "unplug ID" and "plug ID".
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

string here = AppContext.BaseDirectory;
List<Device> devices = JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(Path.Combine(here, "devices.json")));
ConcurrentDictionary<string, Device> plugged = new(devices.ToDictionary(d => d.deviceId));
ConcurrentDictionary<string, Session> sessions = new();
ConcurrentDictionary<string, string> filterImages = new();
ConcurrentDictionary<Channel<string>, bool> subscribers = new();
byte[] image = File.ReadAllBytes(Path.Combine(here, "placeholder.png"));
int imageCount = 0;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(43809, listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(here, "localhost.crt"), Path.Combine(here, "localhost.key")))));
WebApplication app = builder.Build();

// One line per request served, printed as its answer starts; no Basic header, no service.
app.Use(async (context, next) => {
    context.Response.OnStarting(() => {
        Console.WriteLine(context.Request.Method + " " + context.Request.Path);
        return Task.CompletedTask;
    });
    if (!context.Request.Headers.Authorization.ToString().StartsWith("Basic ")) {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

RouteGroupBuilder modality = app.MapGroup("/api/dsio/modality/v1");
modality.MapGet("devices", () => devices.Where(d => plugged.ContainsKey(d.deviceId)).Select(d => d.Info));
modality.MapGet("devices/subscribe", async (HttpContext context) => {
    Channel<string> events = Channel.CreateUnbounded<string>();
    subscribers[events] = true;
    context.Response.ContentType = "text/event-stream";
    await context.Response.Body.FlushAsync();
    using CancellationTokenSource ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
    try {
        await foreach (string line in events.Reader.ReadAllAsync(ended.Token)) {
            await context.Response.WriteAsync(line + "\n\n");
            await context.Response.Body.FlushAsync();
        }
    } catch (OperationCanceledException) {
    } finally {
        subscribers.TryRemove(events, out _);
    }
});
modality.MapGet("devices/{id}/sensor", (string id) =>
    plugged.TryGetValue(id, out Device device) ? Results.Ok(device.sensor) : Results.NotFound());
modality.MapPost("acquisition", (AcquisitionRequest request) => {
    if (!plugged.ContainsKey(request.deviceId ?? "")) {
        return Results.NotFound();
    }
    string sessionId = Guid.NewGuid().ToString();
    sessions[sessionId] = new Session();
    return Results.Created("acquisition/" + sessionId, new { sessionId });
});
modality.MapPut("acquisition/{sid}/info", (string sid, AcquisitionSettings settings) => {
    if (!sessions.TryGetValue(sid, out Session session)) {
        return Results.NotFound();
    }
    session.ready = settings.enable;
    session.state = settings.enable ? "Ready" : "Idle";
    return Results.Ok();
});
modality.MapGet("acquisition/{sid}/status", (string sid) =>
    sessions.TryGetValue(sid, out Session s) ? Results.Ok(new { s.ready, s.state, s.lastImageId, s.totalImages }) : Results.NotFound());
modality.MapGet("acquisition/{sid}/images/{iid}", (HttpContext context, string sid, int iid) =>
    sessions.ContainsKey(sid) ? Results.Ok(new { id = iid, imageUrl = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}/file" }) : Results.NotFound());
modality.MapGet("acquisition/{sid}/images/{iid}/file", (string sid, int iid) =>
    sessions.ContainsKey(sid) ? Results.File(image, "image/png") : Results.NotFound());
modality.MapDelete("acquisition/{sid}", (string sid) => sessions.TryRemove(sid, out _) ? Results.Ok() : Results.NotFound());

RouteGroupBuilder filters = app.MapGroup("/api/dsio/filters/v1");
filters.MapPost("images/modality", (ModalityRequest request) => {
    if (!sessions.ContainsKey(request.SessionId ?? "")) {
        return Results.NotFound();
    }
    string id = Guid.NewGuid().ToString();
    filterImages[id] = request.SessionId;
    return Results.Ok(new { id });
});
filters.MapPost("images/{id}/filters/{name}", async (HttpContext context, string id, string name) => {
    if (!filterImages.ContainsKey(id) || !new[] { "ae", "select", "supreme" }.Contains(name)) {
        return Results.NotFound();
    }
    Console.WriteLine("filter " + name + " " + await new StreamReader(context.Request.Body).ReadToEndAsync());
    return Results.File(image, "image/png");
});

void Tell(Device device, string action) {
    string line = "data: " + JsonSerializer.Serialize(new { deviceInfo = device.Info, action });
    foreach (Channel<string> subscriber in subscribers.Keys) {
        subscriber.Writer.TryWrite(line);
    }
}

new Thread(() => {
    string line;
    while ((line = Console.ReadLine()) != null) {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool done = false;
        if (words.Length == 1 && words[0] == "expose") {
            foreach (Session session in sessions.Values.Where(s => s.ready)) {
                session.lastImageId = Interlocked.Increment(ref imageCount);
                session.totalImages++;
                session.state = "NewImage";
                done = true;
            }
        } else if (words.Length == 2 && words[0] == "unplug" && plugged.TryRemove(words[1], out Device removed)) {
            Tell(removed, "removed");
            done = true;
        } else if (words.Length == 2 && words[0] == "plug" && devices.Find(d => d.deviceId == words[1]) is Device added && plugged.TryAdd(added.deviceId, added)) {
            Tell(added, "added");
            done = true;
        }
        Console.WriteLine(line + (done ? ": done" : ": nothing to do"));
    }
}) { IsBackground = true }.Start();

app.Run();

record Sensor(string modelName, string serialNumber);

record Device(string deviceId, string name, string serialNumber, Sensor sensor) {
    public object Info => new { deviceId, name, serialNumber };
}

record AcquisitionRequest(string deviceId, string clientName);

record AcquisitionSettings(bool enable);

record ModalityRequest(string SessionId, int ImageId);

class Session {
    public bool ready;
    public string state = "Idle";
    public int lastImageId;
    public int totalImages;
}
