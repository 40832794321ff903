/*
 * Talks to the server registry at WW_REGISTRY_URL over HTTP. A server process posts a heartbeat
 * every five seconds for each world it hosts. A client fetches the live list and rewrites
 * ServerDirectory's addresses and ports from it. Without the URL, both paths do nothing, and
 * FetchAndApplyAsync returns false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Code.Shared
{
    public static class ServerRegistryClient
    {
        private const int HeartbeatSeconds = 5;

        private static readonly string RegistryUrl = Environment.GetEnvironmentVariable("WW_REGISTRY_URL")?.TrimEnd('/');
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Kept in a static field so the timer stays referenced and is not garbage collected while
        /// heartbeats run.
        /// </summary>
        private static Timer _heartbeat;

        public static List<byte> LiveServerIds { get; } = new List<byte>();

        public record ServerRecord(byte Id, string Address, ushort Port);

        // WW_SERVER_ID names the hosted world, or several separated by commas (one process hosting them all).
        public static void StartHeartbeatIfServerEnvConfigured()
        {
            string ids = Environment.GetEnvironmentVariable("WW_SERVER_ID");
            if (string.IsNullOrEmpty(RegistryUrl) || string.IsNullOrEmpty(ids))
                return;
            var records = new List<ServerRecord>();
            foreach (string part in ids.Split(','))
            {
                // One unparsable id stops the whole setup, so no world gets a heartbeat.
                if (!byte.TryParse(part, out byte id))
                    return;
                // Get indexes the table directly, so an id past the server count throws.
                ServerDirectory.Entry entry = ServerDirectory.Get(id);
                records.Add(new ServerRecord(id, entry.Address, entry.Port));
            }
            // A due time of zero sends the first round at once, and every tick then posts each
            // record.
            _heartbeat = new Timer(_ => records.ForEach(SendHeartbeat), null, TimeSpan.Zero, TimeSpan.FromSeconds(HeartbeatSeconds));
        }

        /// <summary>
        /// As async void, it runs without being awaited, so all failures are caught and logged
        /// here.
        /// </summary>
        private static async void SendHeartbeat(ServerRecord record)
        {
            try
            {
                // The Web options serialize the record with camelCase names: id, address and port.
                var body = new StringContent(JsonSerializer.Serialize(record, JsonSerializerOptions.Web), Encoding.UTF8, "application/json");
                (await Http.PostAsync(RegistryUrl + "/heartbeat", body)).Dispose();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Registry] heartbeat failed: {e.Message}");
            }
        }

        public static async Task<bool> FetchAndApplyAsync(int timeoutSeconds)
        {
            if (string.IsNullOrEmpty(RegistryUrl))
                return false;
            ServerRecord[] live;
            try
            {
                // A timeout cancels the request, which ends in the catch below and returns false.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                live = await Http.GetFromJsonAsync<ServerRecord[]>(RegistryUrl + "/servers", cts.Token);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Registry] fetch failed: {e.Message}");
                return false;
            }

            LiveServerIds.Clear();
            ServerDirectory.Entry[] servers = ServerDirectory.Servers;
            for (int i = 0; i < servers.Length; i++)
                servers[i].Address = null;
            foreach (ServerRecord record in live)
            {
                if (record.Id >= servers.Length)
                    continue;
                servers[record.Id].Address = record.Address;
                servers[record.Id].Port = record.Port;
                // A duplicate id in the reply is added twice, and the later record's address and
                // port win.
                LiveServerIds.Add(record.Id);
            }
            return true;
        }
    }
}
