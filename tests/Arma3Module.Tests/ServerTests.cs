/*
 * Drives Arma3App end to end through a fresh test Host per test: starting, stopping, restarting
 * and killing the server, checking the files it writes and its arguments, and handling players who
 * join, leave, are kicked and are banned. After a call that starts a change, the tests wait with
 * Host.WaitFor on a state, a user list or a console entry rather than assuming the change is done
 * when the call returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModuleShared;
using Xunit;

namespace Arma3Module.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartedServerTakesPlayersCommandsKicksBansAndStops()
        {
            var host = new Host();
            // These settings change after the Host constructor has already run Init and PostInit,
            // yet the asserts below expect them in the files and arguments written at start.
            var settings = host.Module.settings.Arma3;
            settings.ServerName = "Test Server";
            settings.AdminPassword = "secret";
            settings.PlayerLimit = 12;
            settings.EnableVoiceChat = false;
            settings.Motd = "Hello" + Environment.NewLine + "World";
            settings.MotdDelay = 9;
            // The entry with a quote in its name is expected to be left out, and the rest are
            // joined with ';' into one quoted -mod argument because names can hold spaces.
            settings.Mods.AddRange(new[] { "@CBA A3", "@bad\"mod", "@ace" });
            settings.AutoInit = true;
            settings.CustomOpts = "-loadMissionToMemory";
            var joined = new List<string>();
            var left = new List<string>();
            host.App.UserJoins += (o, e) => joined.Add(e.User.Id);
            host.App.UserLeaves += (o, e) => left.Add(e.User.Name);

            // A stop before RCon is up ends the server too, on the first run and on a later one.
            Assert.True(host.App.Start().Status);
            // This Stop comes straight after Start, before the server reaches Ready.
            host.App.Stop();
            Host.WaitFor(() => host.App.State == ApplicationState.Stopped);
            Assert.True(host.App.ApplicationProcess.HasExited);

            Assert.True(host.App.Start().Status);
            Host.WaitFor(() => host.App.State == ApplicationState.Ready);

            string armadir = Path.Combine(host.Folder, "233780");
            string config = File.ReadAllText(Path.Combine(armadir, "CONFIG_server.cfg"));
            foreach (string line in new[] { "hostname = \"Test Server\";", "passwordAdmin = \"secret\";", "maxPlayers = 12;", "\t\"Hello\"," + Environment.NewLine + "\t\"World\",", "motdInterval = 9;", "disableVoN = 1;" })
                Assert.Contains(line, config);
            // beserver.cfg must hold exactly three lines: a 32-hex-digit password, the RCon port
            // and the IP binding.
            Assert.Matches($"^RConPassword [0-9a-f]{{32}}\nRConPort {settings.RConPort}\nRConIP 127.0.0.1$", File.ReadAllText(Path.Combine(armadir, "A3Master", "battleye", "beserver.cfg")));
            string arguments = host.App.ApplicationProcess.StartInfo.Arguments;
            Assert.Contains(" \"-mod=@CBA A3;@ace\" ", arguments);
            // AutoInit adds -autoinit, and CustomOpts comes after it at the very end of the
            // arguments.
            Assert.EndsWith(" -autoinit -loadMissionToMemory", arguments);

            using var alice = host.Join("Alice");
            using var bob = host.Join("Bob");
            using var carl = host.Join("Carl");
            using var dave = host.Join("Dave");
            Host.WaitFor(() => joined.Count == 4);
            var users = host.App.Users.ToArray();
            // Users are expected in the order they joined, each with the same Id that the
            // UserJoins event reported.
            Assert.Equal(joined, users.Select(u => u.Id));
            Assert.All(users, u => Assert.Matches("^[0-9a-f]{32}$", u.Id));

            // Any second datagram makes a player leave, so one zero byte is enough.
            carl.Send(new byte[] { 0 });
            Host.WaitFor(() => left.Contains("Carl"));
            host.Call("KickUserById", users.Single(u => u.Name == "Alice").Id);
            host.Call("BanUserById", users.Single(u => u.Name == "Bob").Id);
            // Three have left by now: Carl, who left on his own, then Alice, who was kicked, and
            // Bob, who was banned.
            Host.WaitFor(() => left.Count == 3);
            Assert.Equal("Dave", host.App.Users.Single().Name);

            host.App.SendMessage("say -1 hello");
            Host.WaitFor(() => host.App.ConsoleEntries.Any(e => e.Contents == "say -1 hello"));

            host.App.Stop();
            Host.WaitFor(() => host.App.State == ApplicationState.Stopped);
            // Stopping the server also empties the user list.
            Assert.Empty(host.App.Users);
            Assert.True(host.App.ApplicationProcess.HasExited);

            // On a later run, a Stop issued right after Start must end the new process too.
            host.App.Start();
            host.App.Stop();
            Host.WaitFor(() => host.App.State == ApplicationState.Stopped);
            Assert.True(host.App.ApplicationProcess.HasExited);
        }

        [Fact]
        public void RestartComesBackWithANewProcessAndKillEndsIt()
        {
            var host = new Host();
            host.App.Start();
            Host.WaitFor(() => host.App.State == ApplicationState.Ready);
            var first = host.App.ApplicationProcess;

            host.App.Restart();
            // Ready alone could still describe the old process, so the wait also requires a new
            // process object.
            Host.WaitFor(() => host.App.State == ApplicationState.Ready && host.App.ApplicationProcess != first);
            Assert.True(first.HasExited);

            host.App.Kill();
            Host.WaitFor(() => host.App.State == ApplicationState.Stopped);
            Assert.True(host.App.ApplicationProcess.HasExited);
        }
    }
}
