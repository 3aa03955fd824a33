/*
 * Runs the console host's Main with scripted standard input, captures standard output, and checks
 * that each scene load is reported exactly once, whether the scene comes from a start argument, a
 * typed command or a button. Dispose puts back the console streams saved at construction.
 */
using System;
using System.IO;
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

namespace RalraVik.Tests
{
    /// <summary>The console start, run with typed commands against the server stand-in.</summary>
    public class StartTests : IDisposable
    {
        private readonly GameServerHost server = GameServerHost.Start(0);
        private readonly TextReader input = Console.In;
        private readonly TextWriter output = Console.Out;

        public void Dispose()
        {
            Console.SetIn(input);
            Console.SetOut(output);
            UnityPlayer.Reset();
            server.Dispose();
        }

        [Fact]
        public void EachSceneLoadIsToldOnceWhoeverMakesIt()
        {
            UnityPlayer.Reset();
            var written = new StringWriter();
            // The script waits, switches scene, waits, taps close, waits and quits; each command
            // sits on its own line.
            Console.SetIn(new StringReader("wait 2\nscene seven-up-down-sc\nwait 2\ntap close-btn\nwait 1\nquit\n"));
            Console.SetOut(written);
            Assert.Equal(0, RalraVik.Host.Program.Main(new[] { "--server", server.BaseUrl, "--token", "start", "--scene", "02_MainLobby" }));

            // Only lines starting with "Scene " count, each cut at its first period, so any
            // trailing detail is ignored.
            string[] scenes = written.ToString().Split('\n').Where(line => line.StartsWith("Scene ")).Select(line => line.Split('.')[0].Trim()).ToArray();
            Assert.Equal(new[] { "Scene 02_MainLobby", "Scene seven-up-down-sc", "Scene 02_MainLobby" }, scenes);
        }
    }
}
