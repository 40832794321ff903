/*
 * Runs the game end to end as separate dotnet processes sharing one set of environment variables:
 * the registry, the Koth game server, a speaking client and a later listening client. It then
 * judges the result only from their standard output. The tone WAV is written first and handed to
 * the speaking client through WW_MICROPHONE_WAV. The registry's /servers list is polled until the
 * server appears, and only then is a client started. Positions are pulled from the logs by regular
 * expressions and compared on the horizontal plane.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StartTests
    {
        // The README's start: the registry, the Koth world server and the client host holding Forward, as processes; the
        // client also speaks into a WAV microphone holding push-to-talk, and a second client joined later hears it.
        [Fact]
        public void ClientJoinsTheWorldAndItsForwardKeyMovesThePawnOnBothSidesAndAnotherHearsItsVoice()
        {
            const string registryPort = "9191";
            // Both variables go to every process, so the server, the clients and the registry
            // agree on the registry URL and the base port.
            var env = new Dictionary<string, string>
            {
                ["WW_REGISTRY_URL"] = "http://127.0.0.1:" + registryPort,
                ["WW_BASE_PORT"] = "9350",
            };
            string wav = WriteToneWav();
            using Process registry = Start("ServerRegistry.dll", registryPort, env);
            using Process server = Start("GameServer.dll", "0", env);
            try
            {
                // Waits up to 100 × 100 ms for /servers to return a non-empty list; Listed gives
                // null while the registry cannot be reached yet.
                using (var http = new HttpClient())
                    for (int i = 0; i < 100 && Listed(http, env["WW_REGISTRY_URL"]) is null or "[]"; i++)
                        Thread.Sleep(100);

                using Process client = Start("ClientHost.dll", "--game Koth --hold w --hold v --seconds 14",
                    new Dictionary<string, string>(env) { ["WW_MICROPHONE_WAV"] = wav });
                // The speaker's output is read line by line until its first local pawn line, so
                // the listener starts only once the speaker is in the world; a null line means the
                // client exited first and ends the loop.
                var log = new StringBuilder();
                string line;
                do log.AppendLine(line = client.StandardOutput.ReadLine());
                while (line != null && !line.StartsWith("[Host] local pawn"));
                using Process listener = Start("ClientHost.dll", "--game Koth --seconds 8", env);
                // ReadToEnd blocks until the speaker closes its output, which is after its 14
                // seconds, so the listener has been running alongside it by then.
                string clientLog = log + client.StandardOutput.ReadToEnd();
                client.WaitForExit();
                string listenerLog = listener.StandardOutput.ReadToEnd();
                // The tone's frames, decoded, fill the speaker pawn's voice clip to about its amplitude.
                Assert.Matches(@"\[Host\] voice of player 1 on \S+: playing, peak 0\.[3-6]", listenerLog);

                // Group 1 captures the comma-separated triple inside the parentheses, and
                // Positions turns it into a Vector3.
                List<Vector3> seen = Positions(clientLog, @"\[Host\] local pawn \S+ at \(([^)]*)\)");
                Assert.True(seen.Count >= 3, clientLog);
                // Flat drops y, so only horizontal travel counts; the pawn must have moved more
                // than 2 units between its first and last logged place.
                Assert.True(Flat(seen[^1] - seen[0]).magnitude > 2f, clientLog);

                // The server runs until it is stopped, so it is killed first; otherwise ReadToEnd
                // would wait forever for its output to close.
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
                // The server may already have been killed in the try block, so it is only killed
                // again if it is still running.
                if (!server.HasExited) server.Kill();
                registry.Kill();
                File.Delete(wav);
            }
        }

        // Half a second of a 440 Hz tone at half amplitude, 16-bit mono PCM at 16 kHz.
        private static string WriteToneWav()
        {
            // 16000 samples per second over half a second gives count = 8000 samples, or 16000
            // bytes of 16-bit data.
            const int rate = 16000, count = rate / 2;
            string path = Path.Combine(Path.GetTempPath(), "ww-voice-" + Guid.NewGuid().ToString("N") + ".wav");
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write("RIFF"u8);
            // The RIFF size counts everything after this field: 36 header bytes plus 16000 data
            // bytes, 16036.
            writer.Write(36 + count * 2);
            writer.Write("WAVEfmt "u8);
            // The fmt chunk is 16 bytes: format 1 (PCM), 1 channel, the sample rate, a byte rate
            // of 32000, a block align of 2 and 16 bits per sample.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(count * 2);
            for (int i = 0; i < count; i++)
                writer.Write((short)(0.5 * Math.Sin(2 * Math.PI * 440 * i / rate) * short.MaxValue));
            return path;
        }

        private static Process Start(string dll, string args, Dictionary<string, string> env)
        {
            // Each process runs "dotnet <dll> <args>" from the test's base directory, so the bare
            // dll names resolve there; stdout is redirected so the test can read the logs.
            var info = new ProcessStartInfo("dotnet", dll + " " + args)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            // The variables are set on top of the environment the process would otherwise inherit.
            foreach (var (key, value) in env)
                info.Environment[key] = value;
            return Process.Start(info);
        }

        private static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

        private static string Listed(HttpClient http, string registryUrl)
        {
            try
            {
                // Result wraps a failed request in an AggregateException, which is caught below
                // and turned into null.
                return http.GetStringAsync(registryUrl + "/servers").Result;
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses with the invariant culture so the decimal point is read the same under any
        /// locale; each match must hold at least three numbers.
        /// </summary>
        private static List<Vector3> Positions(string log, string pattern) => Regex.Matches(log, pattern)
            .Select(m => m.Groups[1].Value.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .Select(v => new Vector3(v[0], v[1], v[2]))
            .ToList();
    }
}
