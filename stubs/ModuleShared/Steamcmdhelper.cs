// Stand-in for AMP's SteamCMD plug-in: runs the steamcmd found on PATH to install or update an app.
using System;
using System.Diagnostics;
using System.IO;
using ModuleShared;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        private Process steamcmd;

        public string WorkingDirectory { get; set; }
        public AppInfo CurrentApp { get; set; }

        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;
        public event EventHandler<ConsoleOutputEventArgs> SteamCMDConsoleOutput;

        public AppInfo GetAppInfo(int appId) => new AppInfo { AppID = appId };

        // Runs steamcmd to its end, installing CurrentApp into WorkingDirectory/<app id>.
        public RunningTask UpdateAndInstallApplication(string name)
        {
            bool succeeded = false;
            try
            {
                string installDir = Path.GetFullPath(Path.Combine(WorkingDirectory, CurrentApp.AppID.ToString()));
                var start = new ProcessStartInfo("steamcmd") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (string argument in new[] { "+force_install_dir", installDir, "+login", "anonymous", "+app_update", CurrentApp.AppID.ToString(), "validate", "+quit" })
                    start.ArgumentList.Add(argument);

                steamcmd = new Process { StartInfo = start };
                steamcmd.OutputDataReceived += Steamcmd_Output;
                steamcmd.ErrorDataReceived += Steamcmd_Output;
                steamcmd.Start();
                steamcmd.BeginOutputReadLine();
                steamcmd.BeginErrorReadLine();
                steamcmd.WaitForExit();
                succeeded = steamcmd.ExitCode == 0;
            }
            finally
            {
                UpdateProgressChange?.Invoke(this, new UpdateProgressChangedEventArgs { Finished = succeeded, Error = !succeeded });
            }
            return new RunningTask { Name = name };
        }

        public void Abort()
        {
            steamcmd?.Kill(true);
        }

        private void Steamcmd_Output(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                SteamCMDConsoleOutput?.Invoke(this, new ConsoleOutputEventArgs { Data = e.Data });
        }

        public class AppInfo
        {
            public int AppID { get; set; }
        }

        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public bool Finished { get; set; }
            public bool Error { get; set; }
        }

        public class ConsoleOutputEventArgs : EventArgs
        {
            public string Data { get; set; }
        }
    }
}
