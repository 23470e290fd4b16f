/*
 * Runs an Arma 3 dedicated server as a child process and tracks its lifecycle state, players and
 * console. Starting installs the game through steamcmd when the executable is missing, writes a
 * default server config once, writes BattlEye RCON settings with a new random password, launches
 * the process, then connects an RCON client in the background. Console lines come from stdout and
 * stderr on Linux and from RCON packets on every platform, and the message handlers keep Users in
 * step with joins, GUID verification and leaves. Commands, shutdown and kicks travel over RCON,
 * and killing the process is the fallback when RCON is not ready.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using steamcmdplugin;
using RCONPlugin;

namespace Arma3Module
{
    [AMPDependency("steamcmdplugin")]
    public class Arma3App : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        private readonly ModuleMain module;
        /// <summary>
        /// Passed to steamcmd as the app to look up, and used as the name of the install folder
        /// under SteamCMDPath.
        /// </summary>
        private readonly int AppID = 233780;
        /// <summary>
        /// Created anew by each SetupRCON run and null until the first run reaches that point;
        /// RconReady checks for null before reading it.
        /// </summary>
        private BattlEyeClient rcon;

        /// <summary>
        /// Players currently connected, as seen by the message handlers; emptied when the process
        /// exits.
        /// </summary>
        public List<SimpleUser> Users { get; private set; }

        #region Events

        [ScheduleableEvent]
        public event EventHandler<UserEventArgs> UserJoins;

        [ScheduleableEvent]
        public event EventHandler<UserEventArgs> UserLeaves;
        #endregion

        private readonly Dictionary<SupportedOS, string> ServerAppPath32Bit = new Dictionary<SupportedOS, string>
        {
            [SupportedOS.Windows] = "arma3server.exe",
            [SupportedOS.Linux] = "arma3server"
        };

        private readonly Dictionary<SupportedOS, string> ServerAppPath64Bit = new Dictionary<SupportedOS, string>
        {
            [SupportedOS.Windows] = "arma3server_x64.exe",
            [SupportedOS.Linux] = "arma3server"
        };

        /// <summary>
        /// On Linux both tables name the same binary, so Use64Bit only changes the executable on
        /// Windows.
        /// </summary>
        private Dictionary<SupportedOS, string> ServerAppPath => module.settings.Arma3.Use64Bit ? ServerAppPath64Bit : ServerAppPath32Bit;

        /// <summary>
        /// Regenerated by WriteBEConfig on every start; SetupRCON logs in with this value, so it
        /// must match what was written to beserver.cfg.
        /// </summary>
        private string RandomRCONPassword = "";
        public Arma3App(ModuleMain module) : base(null)
        {
            this.module = module;
            // Starts empty rather than null, so handlers and web methods can query it before any
            // player joins.
            Users = new List<SimpleUser>();
        }

        internal void PostInit()
        {
            // Reads module.steamcmd, which ModuleMain.PostInit assigns just before calling this.
            module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo(AppID);
            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
        }

        private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            // A finished update leaves the server Stopped rather than starting it, and an error
            // marks it Failed; progress events with neither flag leave State alone.
            if (e.Finished)
                State = ApplicationState.Stopped;
            else if (e.Error)
                State = ApplicationState.Failed;
        }

        internal bool ServerReady(Match match)
        {
            // Marks the server Ready whenever called; the match itself is not inspected.
            State = ApplicationState.Ready;
            return true;
        }

        public bool IsGameServerInstalled()
        {
            // Example with the default SteamCMDPath on Linux: ./arma3/ and 233780 combine to
            // ./arma3/233780, then arma3server is appended.
            string appPath = Path.Combine(Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString()), ServerAppPath[module.os]);

            module.log.Info($"Checking for server at {appPath}");
            bool installed = File.Exists(appPath);

            module.log.Info(installed ? "File found OK" : "File not found, presumed missing.");

            return installed;
        }

        private void WriteBEConfig(string BEPath)
        {
            string BEConf = Path.Combine(BEPath, "beserver.cfg");
            string BEConfx64 = Path.Combine(BEPath, "beserver_x64.cfg");
            string BEBans = Path.Combine(BEPath, "bans.txt");

            Directory.CreateDirectory(BEPath);

            RandomRCONPassword = GenerateRandomPassword();

            try
            {
                string beconfigcontents = $"RConPassword {RandomRCONPassword}\nRConPort {module.settings.Arma3.RConPort}\nRConIP 127.0.0.1";
                File.WriteAllText(BEConf, beconfigcontents);
                File.WriteAllText(BEConfx64, beconfigcontents);
                File.WriteAllText(BEBans, string.Empty);
            }
            catch (Exception e)
            {
                // Write failures are only logged; startup carries on.
                module.log.Warning("Unable to write to BattlEye config.");
                module.log.Warning(e.Message);
            }
        }

        private void SetupProcess()
        {
            // A fresh process object each start, so the handlers attached below belong to this run
            // only.
            ApplicationProcess = new AMPProcess();

            string armadir = Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());
            // GetFullPath resolves against this host's current directory; a relative path would
            // instead be read by the server from inside its working directory armadir and point
            // one level of nesting too deep.
            string ProfilesPath = Path.GetFullPath(Path.Combine(armadir, "A3Master"));
            string BEPath = Path.GetFullPath(Path.Combine(ProfilesPath, "battleye"));

            WriteBEConfig(BEPath);

            string ApplicationPath = Path.Combine(armadir, ServerAppPath[module.os]);

            // config is a bare file name that the server resolves from armadir, where
            // StartGameServer writes CONFIG_server.cfg.
            var launchArguments = new Dictionary<string, string>()
            {
                ["profiles"] = ProfilesPath,
                ["bepath"] = BEPath,
                ["port"] = module.settings.Arma3.Port.ToString(),
                ["ip"] = module.settings.Arma3.IPBinding,
                ["config"] = "CONFIG_server.cfg",
                ["cfg"] = "basic.cfg",
                ["world"] = "empty",
            };

            if (module.settings.Arma3.ServerMods.Any())
            {
                // Entries containing a double quote are dropped, which keeps the quoting below
                // intact. Example: Mods @CBA and @ACE give mod=@CBA;@ACE.
                launchArguments.Add("servermod", string.Join(";", module.settings.Arma3.ServerMods.Where(m => !m.Contains('\"'))));
            }

            if (module.settings.Arma3.Mods.Any())
            {
                launchArguments.Add("mod", string.Join(";", module.settings.Arma3.Mods.Where(m => !m.Contains('\"'))));
            }

            // An argument whose value contains whitespace, a semicolon, a colon or an exclamation
            // mark is quoted as a whole, dash and key included. Example: -mod=@CBA;@ACE becomes
            // "-mod=@CBA;@ACE", and a Windows profiles path is quoted because of its drive colon.
            string launchString = string.Join(" ", launchArguments.Select(f => f.Value.IsMatch("[\\s;:!]") ? $"\"-{f.Key}={f.Value}\"" : $"-{f.Key}={f.Value}"));

            // Flags are appended after the joined arguments; CustomOpts goes last, verbatim and
            // unquoted.
            if (module.settings.Arma3.AutoInit)
                launchString += " -autoinit";

            if (!string.IsNullOrWhiteSpace(module.settings.Arma3.CustomOpts))
                launchString += " " + module.settings.Arma3.CustomOpts;

            // All three streams are redirected and neither a shell nor a window is used, so the
            // host can capture and feed the console.
            ApplicationProcess.StartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                ErrorDialog = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = armadir,
                FileName = ApplicationPath,
                Arguments = launchString
            };

            ApplicationProcess.EnableRaisingEvents = true;
            ApplicationProcess.Exited += ApplicationProcess_Exited;

            // Console output is read from the process only on Linux; on Windows console text
            // reaches ProcessServerOutput through RCON packets alone.
            if (module.os == SupportedOS.Linux)
            {
                ApplicationProcess.OutputDataReceived += (o, e) => ProcessServerOutput(e.Data);
                ApplicationProcess.ErrorDataReceived += (o, e) => ProcessServerOutput(e.Data);
            }
        }

        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            // Must be read before State is overwritten; Restart depends on this handler to start
            // the server again once the old process has gone.
            var restart = State == ApplicationState.Restarting;

            State = ApplicationState.Stopped;
            // No UserLeaves events are raised for players cleared here.
            Users.Clear();

            if (restart)
                Start();
        }

        /// <summary>
        /// 32 hex digits with no dashes, so it fits on the RConPassword line without quoting.
        /// </summary>
        private string GenerateRandomPassword() => Guid.NewGuid().ToString("N");

        public ActionResult StartGameServer()
        {
            // States run Installing (when needed), PreStart, then Starting; SetupRCON later moves
            // Starting to Ready.
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Installing;
                try
                {
                    // Only an exception from Update counts as a failure here; the executable check
                    // below catches an install that produced no executable.
                    Update();
                }
                catch
                {
                    State = ApplicationState.Failed;
                    return ActionResult.FailureReason("Failed to update. Please check AMPs log for more information.");
                }
            }

            State = ApplicationState.PreStart;

            string armadir = Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());
            string ApplicationPath = Path.Combine(armadir, ServerAppPath[module.os]);

            if (!File.Exists(ApplicationPath))
            {
                State = ApplicationState.Failed;
                module.log.Warning($"{ApplicationName} is not installed");
                return ActionResult.FailureReason("Application not installed");
            }

            // Written only when missing, so edits to an existing CONFIG_server.cfg survive
            // restarts, and later settings changes don't reach it.
            string BasicCFG = Path.Combine(armadir, "CONFIG_server.cfg");

            if (!File.Exists(BasicCFG))
            {
                string file = typeof(ModuleMain).Assembly.GetManifestResourceStream("Arma3Module.CONFIG_server.cfg").ReadToEnd();
                // Each MOTD line becomes a tab, the line in double quotes, then a comma. Example:
                // the default two-line MOTD becomes \t"Welcome to ARMA 3", and \t"Powered by AMP",
                // on separate lines.
                string motd = string.Join(Environment.NewLine, module.settings.Arma3.Motd.Split(Environment.NewLine, StringSplitOptions.None).Select(l => "\t\"" + l + "\","));
                // AllowVon is 0 when EnableVoiceChat is on and 1 when it is off; PublicVon is
                // always 1.
                string BasicFileContents = new { module.settings.Arma3.ServerName, module.settings.Arma3.AdminPassword, module.settings.Arma3.PlayerLimit, PublicVon = 1, AllowVon = module.settings.Arma3.EnableVoiceChat ? 0 : 1, Motd = motd, module.settings.Arma3.MotdDelay }.MergeMembersIntoFormat(file);
                File.WriteAllText(BasicCFG, BasicFileContents);
                module.log.Debug("Writing first version of server config");
            }

            SetupProcess();

            ApplicationProcess.Start();

            if (module.os == SupportedOS.Linux)
            {
                // Line reading can begin only after Start, and it matches the Linux-only handlers
                // attached in SetupProcess.
                ApplicationProcess.BeginOutputReadLine();
                ApplicationProcess.BeginErrorReadLine();
            }

            // SetupRCON returns at its first await, so State becomes Starting before its state
            // check runs; a RCONConnectionDelay of zero completes that await at once, and the
            // check then sees PreStart and stops.
            SetupRCON();
            State = ApplicationState.Starting;
            return ActionResult.Success;
        }

        /// <summary>
        /// Runs in the background without StartGameServer awaiting it. The total wait before
        /// connecting is RCONConnectionDelay plus 15 seconds, which is 30 seconds with the default.
        /// </summary>
        private async void SetupRCON()
        {
            await Task.Delay(module.settings.Arma3.RCONConnectionDelay);

            if (State != ApplicationState.Starting)
            {
                module.log.Warning($"Tried to start RCON but server is not in the correct state (Server is in {State} state, expected 'Starting')");
                return;
            }

            try
            {
                rcon = new BattlEyeClient(null);
                rcon.DataReceived += Rcon_DataReceived;

                var currentStartupCancel = new CancellationTokenSource();

                await Task.Delay(15000);

                // The port and password must match what WriteBEConfig wrote for this start.
                await rcon.Connect(IPAddress.Loopback, module.settings.Arma3.RConPort, RandomRCONPassword, currentStartupCancel.Token, "");

                int connectionChecks = 0;
                // Polls StartupCheck every 5 seconds for at most 1440 checks, which is about two
                // hours.
                while (!rcon.StartupCheck && connectionChecks < 1440)
                {
                    await Task.Delay(5000); // wait 5 seconds

                    if (currentStartupCancel.IsCancellationRequested)
                    {
                        module.log.Debug("Cancelled RCON setup due to cancellation.");
                        return;
                    }

                    connectionChecks++;
                }

                if (connectionChecks >= 1440)
                    module.log.Warning("RCON connection failed, console write unavailable.");
                else
                    module.log.Info("RCON connection successful.");

                // Ready is set whether or not the login succeeded, as long as nothing moved the
                // state away from Starting in the meantime.
                if (State == ApplicationState.Starting)
                    State = ApplicationState.Ready;
            }
            catch (Exception e)
            {
                module.log.Warning($"RCON connection error, console write unavailable.");
                module.log.Warning(e.Message);

                //Even if RCON connection fails,
                //the server is still running, so we should treat it as ready.
                if (State == ApplicationState.Starting)
                    State = ApplicationState.Ready;
            }
        }

        /// <summary>
        /// False throughout Starting even after a successful login, so WriteLine and
        /// StopApplication treat the server as unreachable until SetupRCON sets Ready.
        /// </summary>
        private bool RconReady => State != ApplicationState.Starting && rcon?.StartupCheck == true;

        public async Task Ping()
        {
            // Called from ModuleMain.Tick; an empty RCON message is sent only while Ready.
            if (State == ApplicationState.Ready)
            {
                await rcon.SendMessage(string.Empty);
            }
        }

        private void Rcon_DataReceived(object sender, BattlEyePacket e)
        {
            // Packets with empty bodies are skipped.
            if (!string.IsNullOrEmpty(e.Body))
                ProcessServerOutput(e.Body);
        }

        private void ProcessServerOutput(string output)
        {
            var entry = new ConsoleEntry
            {
                Contents = output,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };

            // Each line is first offered to ProcessOutput; the line is shown in the console and
            // written to the log only when that call returns false.
            if (!ProcessOutput(output))
            {
                AddConsoleEntry(entry);
                module.log.ConsoleOutput(output);
            }
        }

        /// <summary>
        /// Example: "Player #3 Nick (a.b.c.d:2304) connected" gives session 3, name Nick, then the
        /// address and port for RemoteEndpoint. The user is added without an Id, and UserJoins
        /// waits for the GUID line.
        /// </summary>
        [MessageHandler(@"^Player #(\d+) (.+?) \((.+?):(\d+)\) connected$")]
        internal bool PlayerJoin(Match match)
        {
            string sessionId = match.Groups[1].Value;
            string Nickname = match.Groups[2].Value;
            IPAddress ipAddress = IPAddress.Parse(match.Groups[3].Value);
            int Port = Convert.ToInt32(match.Groups[4].Value);

            var existingUser = Users.Where(u => u.SessionID == sessionId).FirstOrDefault();
            //should never happen
            if (existingUser != null)
                return false;

            var user = new SimpleUser()
            {
                SessionID = sessionId,
                JoinTime = DateTime.UtcNow,
                Name = Nickname,
                RemoteEndpoint = new IPEndPoint(ipAddress, Port)
            };

            Users.Add(user);
            return false;
        }

        /// <summary>
        /// Sets Id on the user that PlayerJoin added with the same session number, and only then
        /// raises UserJoins, so join events and Id-based web actions come after GUID verification.
        /// </summary>
        [MessageHandler(@"^Verified GUID \(([0-9a-f]+)\) of player #(\d+) (.+?)$")]
        internal bool PlayerGuid(Match match)
        {
            string GUID = match.Groups[1].Value;
            string sessionId = match.Groups[2].Value;

            var existingUser = Users.Where(u => u.SessionID == sessionId).FirstOrDefault();
            //should never happen
            if (existingUser == null)
                return true;

            existingUser.Id = GUID;

            UserJoins.InvokeSafe(this, new UserEventArgs(existingUser));

            return false;
        }

        [MessageHandler(@"^Player #(\d+) (.+?) disconnected$")]
        internal bool PlayerLeave(Match match)
        {
            // Matching is by session number only; the name group is not read.
            string sessionId = match.Groups[1].Value;

            var user = Users.Where(u => u.SessionID == sessionId).FirstOrDefault();
            if (user == null)
                return true;

            Users.Remove(user);
            UserLeaves.InvokeSafe(this, new UserEventArgs(user));

            return false;
        }

        [ScheduleableTask("Start the ARMA3 Server")]
        public ActionResult Start()
        {
            return StartGameServer();
        }

        [ScheduleableTask("Stop the ARMA3 Server")]
        public void Stop()
        {
            StopApplication(false);
        }

        public ActionResult Sleep()
        {
            // Sleeping is not supported for this server.
            throw new NotSupportedException();
        }

        [ScheduleableTask("Restart the ARMA3 Server")]
        public void Restart()
        {
            StopApplication(true);
        }

        /// <summary>
        /// With RCON ready, the server is sent #shutdown; otherwise the process is killed. In both
        /// cases ApplicationProcess_Exited completes the stop and starts the server again when
        /// State is Restarting.
        /// </summary>
        public void StopApplication(bool andRestart = false)
        {
            if (State != ApplicationState.Stopped)
            {
                // Read before State changes.
                bool rconReady = RconReady;
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                if (rconReady)
                    WriteLine("#shutdown");
                else
                    ApplicationProcess?.Kill();
            }
        }

        public void Kill()
        {
            // During an install there is no server process, so the steamcmd run is aborted instead
            // and State is not changed here.
            if (State == ApplicationState.Installing)
            {
                module.steamcmd.Abort();
                return;
            }

            if (State != ApplicationState.Stopped)
            {
                State = ApplicationState.Stopping;
                ApplicationProcess?.Kill();
            }
        }

        /// <summary>
        /// The folders are created before steamcmd runs; the returned RunningTask is the steamcmd
        /// install, and Steamcmd_UpdateProgressChange moves State on when it reports.
        /// </summary>
        public RunningTask Update()
        {
            State = ApplicationState.Installing;

            string gamepath = Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());

            string ProfilesPath = Path.GetFullPath(Path.Combine(gamepath, "A3Master"));
            string LogFilesPath = Path.GetFullPath(Path.Combine(gamepath, "A3Files"));
            string BEPath = Path.GetFullPath(Path.Combine(ProfilesPath, "battleye"));

            Directory.CreateDirectory(ProfilesPath);
            Directory.CreateDirectory(LogFilesPath);
            Directory.CreateDirectory(BEPath);

            return module.steamcmd.UpdateAndInstallApplication(ApplicationName);
        }

        public int MaxUsers => module.settings.Arma3.PlayerLimit;
        public string ApplicationName => "Arma 3";
        public string ModuleName => "Arma3Module";

        /// <summary>
        /// Changing this changes SteamCMDPath, which every server path here is built from;
        /// steamcmd's own WorkingDirectory is set from it only in ModuleMain.PostInit.
        /// </summary>
        public string BaseDirectory { get => module.settings.Arma3.SteamCMDPath; set => module.settings.Arma3.SteamCMDPath = value; }

        public void WriteLine(string message)
        {
            // Sent on a thread-pool task without waiting. When RCON is not ready the message is
            // dropped with a warning, and in the Stopped or Sleeping state it is dropped silently.
            if (State != ApplicationState.Stopped && State != ApplicationState.Sleeping)
            {
                if (RconReady)
                    Task.Run(() => rcon.SendMessage(message));
                else
                    module.log.Warning("RCON is not connected, console write unavailable.");
            }
        }

        [ScheduleableTask("Send a command to the ARMA3 Server")]
        public void SendMessage(string Message)
        {
            WriteLine(Message);
        }

    }
}
