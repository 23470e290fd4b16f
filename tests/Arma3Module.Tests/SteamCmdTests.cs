/*
 * Covers the install path: Update runs steamcmd into the empty temporary folder, Kill ends an
 * update while it runs, and Start reports failure when the install folder cannot be created. Each
 * test builds its own Host, so installs never share a folder.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModuleShared;
using Xunit;

namespace Arma3Module.Tests
{
    public class SteamCmdTests
    {
        [Fact]
        public void UpdateInstallsTheServerIntoAnEmptyFolder()
        {
            var host = new Host();

            // Update blocks until steamcmd ends, so the asserts below need no wait.
            host.App.Update();

            Assert.True(host.App.IsGameServerInstalled());
            Assert.Equal(ApplicationState.Stopped, host.App.State);
            Assert.Contains(host.App.ConsoleEntries, e => e.Source == "SteamCMD" && e.Contents == "Success! App '233780' fully installed.");
        }

        [Fact]
        public async Task KillAbortsARunningUpdate()
        {
            var host = new Host();
            var update = Task.Run(() => host.App.Update());
            Host.WaitFor(() => host.App.ConsoleEntries.Any(e => e.Source == "SteamCMD"));

            // Kill during an update stops steamcmd and leaves the app Failed with nothing
            // installed.
            host.App.Kill();
            await update;

            Assert.Equal(ApplicationState.Failed, host.App.State);
            Assert.False(host.App.IsGameServerInstalled());
        }

        [Fact]
        public void StartFailsWhenTheServerCannotBeInstalled()
        {
            var host = new Host();
            // A file at the install folder's path keeps steamcmd from creating the folder, so the
            // install fails and Start fails with it.
            File.WriteAllText(Path.Combine(host.Folder, "233780"), "not a folder");

            var result = host.App.Start();

            Assert.False(result.Status);
            Assert.Equal(ApplicationState.Failed, host.App.State);
        }
    }
}
