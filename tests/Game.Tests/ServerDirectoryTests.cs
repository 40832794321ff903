/*
 * Checks that every game type maps to exactly one directory entry with a distinct world slot and
 * port, and that registry heartbeats mark servers live without rewriting their directory entries.
 * The heartbeat test runs the ServerRegistry program's entry point in-process on a background
 * thread and configures the client through environment variables. It then polls the registry until
 * both listed ids are live. Afterwards it writes the saved directory entries back and clears the
 * variables, because ServerDirectory and the environment are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Code.Shared;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ServerDirectoryTests
    {
        [Fact]
        public void EachGameHasOneWorldWithItsOwnSlotAndPort()
        {
            var slots = new HashSet<Vector3>();
            var ports = new HashSet<ushort>();
            // IdOf and Get must round-trip for each game, and HashSet.Add returns false on a
            // repeat, so two games sharing a slot or port fail here.
            foreach (GameType game in Enum.GetValues<GameType>())
            {
                byte id = ServerDirectory.IdOf(game);
                ServerDirectory.Entry entry = ServerDirectory.Get(id);
                Assert.Equal(game, entry.Game);
                Assert.Equal(id, entry.Id);
                Assert.True(slots.Add(ServerDirectory.SlotOf(id)));
                Assert.True(ports.Add(entry.Port));
            }
            // Each game added one distinct slot, so this also requires the directory to hold
            // exactly one entry per game and no extra entries.
            Assert.Equal(ServerDirectory.Servers.Length, slots.Count);
        }

        // One process hosting two worlds heartbeats for each (WW_SERVER_ID lists them).
        [Fact]
        public async Task HeartbeatsListedByTheRegistryAreAppliedToTheDirectory()
        {
            const string port = "9187";
            // Main is static and non-public, so it is found with BindingFlags and invoked with the
            // port as its only argument; the thread is a background one so it does not keep the
            // test process alive.
            Type registry = Assembly.Load("ServerRegistry").GetType("Program");
            new Thread(() => registry.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new[] { port } }))
                { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("WW_REGISTRY_URL", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("WW_SERVER_ID", "1,2");
            // The array is cloned so the finally block can write the old entries back with CopyTo.
            ServerDirectory.Entry[] before = (ServerDirectory.Entry[])ServerDirectory.Servers.Clone();
            try
            {
                ServerRegistryClient.StartHeartbeatIfServerEnvConfigured();
                // Up to 50 rounds of about 100 ms each, roughly five seconds, stopping once two
                // ids are live.
                for (int i = 0; i < 50 && ServerRegistryClient.LiveServerIds.Count < 2; i++)
                {
                    await ServerRegistryClient.FetchAndApplyAsync(2);
                    await Task.Delay(100);
                }

                Assert.Equal(new byte[] { 1, 2 }, ServerRegistryClient.LiveServerIds.OrderBy(id => id));
                // Server 2 sends heartbeats, yet its directory address and port must stay as they
                // were; server 0 is not listed and keeps a null address.
                Assert.Equal(before[2].Address, ServerDirectory.Get(2).Address);
                Assert.Equal(before[2].Port, ServerDirectory.Get(2).Port);
                Assert.Null(ServerDirectory.Get(0).Address);
            }
            finally
            {
                before.CopyTo(ServerDirectory.Servers, 0);
                Environment.SetEnvironmentVariable("WW_REGISTRY_URL", null);
                Environment.SetEnvironmentVariable("WW_SERVER_ID", null);
            }
        }
    }
}
