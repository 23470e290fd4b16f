/*
 * Builds a ModuleMain and its Arma3App the way a real host would, so each test gets a module of
 * its own with its own settings, folder and ports. The static constructor runs once per test run
 * and puts the repository's stubs folder ahead of the rest of PATH, so processes the module starts
 * by bare name resolve there first. The instance constructor picks free ports, writes every
 * setting and only then calls Init and PostInit. Join, Call and WaitFor are what the tests use to
 * act as players, to call web methods by name and to wait on the server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ModuleShared;
using ModuleShared.Interfaces;
using Xunit;

namespace Arma3Module.Tests
{
    // Joins ModuleMain, Arma3App and WebMethods as the example host does, with stubs/ first on PATH,
    // a temporary SteamCMDPath, free ports and a short RCON connection delay.
    public class Host
    {
        public readonly ModuleMain Module;
        public readonly Arma3App App;
        public readonly WebMethodsBase Web;
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;

        static Host()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder, one parent at a time, until it reaches a
            // folder that holds stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public Host()
        {
            Module = new ModuleMain(new ConsoleLogger(), new JsonConfigSerializer(), new PlatformInfo(), new RunningTasksManager(), new FeatureManager());
            // Binding to port 0 makes the OS hand out a free UDP port; both sockets are disposed
            // at the end of the block, before Init, so the server can bind those ports itself.
            using (var game = new UdpClient(0))
            using (var rcon = new UdpClient(0))
            {
                Module.settings.Arma3.Port = ((IPEndPoint)game.Client.LocalEndPoint).Port;
                Module.settings.Arma3.RConPort = ((IPEndPoint)rcon.Client.LocalEndPoint).Port;
            }
            Module.settings.Arma3.SteamCMDPath = Folder;
            Module.settings.Arma3.IPBinding = "127.0.0.1";
            // Every setting is in place before Init and PostInit run.
            Module.settings.Arma3.RCONConnectionDelay = 100;
            Module.Init(out IApplicationWrapper app, out Web);
            App = (Arma3App)app;
            Module.PostInit();
        }

        // A player: its first datagram to the game port is its name, the next one makes it leave.
        public UdpClient Join(string name)
        {
            // The client is returned still open; the caller owns it and disposes it, as the tests
            // do with using.
            var player = new UdpClient();
            player.Connect(IPAddress.Loopback, Module.settings.Arma3.Port);
            player.Send(Encoding.UTF8.GetBytes(name));
            return player;
        }

        public void Call(string webMethod, string argument)
        {
            // As in the example host, an exception thrown by the web method arrives wrapped in a
            // TargetInvocationException.
            Web.GetType().GetMethod(webMethod).Invoke(Web, new object[] { argument });
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time runs out, then asserts once
        /// more, so a condition that turns true at the deadline still passes and a timeout fails
        /// the test.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 40)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until)
                Thread.Sleep(100);
            Assert.True(condition());
        }
    }
}
