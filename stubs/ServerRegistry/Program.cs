// Stand-in for the registry of live servers: records the heartbeats ServerRegistryClient posts and lists the recent ones.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

record ServerRecord(byte Id, string Address, ushort Port);

static class Program
{
    private static readonly TimeSpan LiveWindow = TimeSpan.FromSeconds(15);
    private static readonly ConcurrentDictionary<byte, (ServerRecord Record, DateTime Seen)> Servers = new();

    private static void Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("WW_REGISTRY_PORT") ?? "9080";
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"[Registry] listening on http://127.0.0.1:{port}/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Handle(context);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Registry] {e.Message}");
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }
    }

    private static void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/heartbeat")
        {
            ServerRecord record = JsonSerializer.Deserialize<ServerRecord>(request.InputStream, JsonSerializerOptions.Web);
            if (!Servers.ContainsKey(record.Id))
                Console.WriteLine($"[Registry] server {record.Id} live at {record.Address}:{record.Port}");
            Servers[record.Id] = (record, DateTime.UtcNow);
            context.Response.StatusCode = 204;
        }
        else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/servers")
        {
            ServerRecord[] live = Servers.Values.Where(s => DateTime.UtcNow - s.Seen < LiveWindow)
                .Select(s => s.Record).OrderBy(r => r.Id).ToArray();
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(live, JsonSerializerOptions.Web));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body);
        }
        else
            context.Response.StatusCode = 404;
    }
}
