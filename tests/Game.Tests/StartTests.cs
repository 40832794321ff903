using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StartTests
    {
        // The README's start: the registry, the Koth world server and the client host holding Forward, as processes.
        [Fact]
        public void ClientJoinsTheWorldAndItsForwardKeyMovesThePawnOnBothSides()
        {
            const string registryPort = "9191";
            var env = new Dictionary<string, string>
            {
                ["WW_REGISTRY_URL"] = "http://127.0.0.1:" + registryPort,
                ["WW_BASE_PORT"] = "9350",
            };
            using Process registry = Start("ServerRegistry.dll", registryPort, env);
            using Process server = Start("GameServer.dll", "0", env);
            try
            {
                using (var http = new HttpClient())
                    for (int i = 0; i < 100 && Listed(http, env["WW_REGISTRY_URL"]) is null or "[]"; i++)
                        Thread.Sleep(100);

                using Process client = Start("ClientHost.dll", "--game Koth --hold w --seconds 14", env);
                string clientLog = client.StandardOutput.ReadToEnd();
                client.WaitForExit();

                List<Vector3> seen = Positions(clientLog, @"\[Host\] local pawn \S+ at \(([^)]*)\)");
                Assert.True(seen.Count >= 3, clientLog);
                Assert.True(Flat(seen[^1] - seen[0]).magnitude > 2f, clientLog);

                server.Kill();
                string serverLog = server.StandardOutput.ReadToEnd();
                Assert.Contains("got BasePawnController", serverLog);
                List<Vector3> onServer = Positions(serverLog, @"\[S\] Koth: \S+ of player 1 at \(([^)]*)\)");
                Assert.True(Flat(onServer[^1] - onServer[0]).magnitude > 2f, serverLog);
                // Both sides log once a second, each on its own clock: the client's last place is near one of the server's.
                Assert.Contains(onServer, p => Flat(p - seen[^1]).magnitude < 3f);
            }
            finally
            {
                if (!server.HasExited) server.Kill();
                registry.Kill();
            }
        }

        private static Process Start(string dll, string args, Dictionary<string, string> env)
        {
            var info = new ProcessStartInfo("dotnet", dll + " " + args)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            foreach (var (key, value) in env)
                info.Environment[key] = value;
            return Process.Start(info);
        }

        private static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

        private static string Listed(HttpClient http, string registryUrl)
        {
            try
            {
                return http.GetStringAsync(registryUrl + "/servers").Result;
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        private static List<Vector3> Positions(string log, string pattern) => Regex.Matches(log, pattern)
            .Select(m => m.Groups[1].Value.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .Select(v => new Vector3(v[0], v[1], v[2]))
            .ToList();
    }
}
