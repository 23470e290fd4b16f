/*
 * Holds the module's persisted settings in a single Arma3 section, which Arma3App reads from
 * module.settings each time a start, install or command needs a value. Most fields carry web
 * setting attributes, and the provisioning defaults for IP binding, ports and player limit match
 * the field initialisers.
 */
using System;
using ModuleShared;
using System.Collections.Generic;

namespace Arma3Module
{
    public class Arma3Config : SettingStore
    {
        public Arma3Settings Arma3 = new Arma3Settings();

        public class Arma3Settings : SettingSectionStore
        {
            [WebSetting("Start mission immediately (autoinit)", "Begin the mission immediately instead of waiting for players to join")]
            public bool AutoInit = false;

            /// <summary>
            /// Merged into CONFIG_server.cfg only when that file is first written, like ServerName,
            /// PlayerLimit, Motd, MotdDelay and EnableVoiceChat; later changes don't reach an
            /// existing file.
            /// </summary>
            [WebSetting("Admin Password", "The password used to administer the game via the ARMA 3 client.", false, "", WebInputType.Password)]
            [StoreEncrypted(false)]
            public string AdminPassword = "";

            [WebSetting("Server Name", "The name of your server to show in server lists.")]
            public string ServerName = "ARMA3 Server - Powered by AMP.";

            [WebSetting("Enable Voice Chat", "If enabled, players will be able to use in-game voice chat")]
            public bool EnableVoiceChat = true;

            [WebSetting("MOTD", "Player welcome message.", false, WebInputType.Textarea)]
            public string Motd = "Welcome to ARMA 3" + Environment.NewLine + "Powered by AMP";

            [WebSetting("Message Delay", "Number of seconds between each line of the MOTD")]
            public int MotdDelay = 5;
            /// <summary>
            /// Carries no web setting attribute. It is used as steamcmd's working directory, and
            /// the server installs under SteamCMDPath/233780.
            /// </summary>
            public string SteamCMDPath = "./arma3/";

            [WebSetting("IP Binding", "Which IP address the ARMA 3 server should listen on", false, "", WebInputType.IPAddress),
            ProvisionSetting("Server IP Binding", WebInputType.IPAddress, "0.0.0.0"),
            StringSelectionSource(typeof(SelectionSources), "IPSelectionSource")]
            public string IPBinding = "0.0.0.0";


            /// <summary>
            /// Passed to the server as -port, and IPBinding is passed as -ip.
            /// </summary>
            [WebSetting("Game port", "Which port address the ARMA 3 server should listen on", false, "", WebInputType.UDPPort, "", false, "", "UDP"),
            ProvisionSetting("Game Port", WebInputType.UDPPort, 2302),
            RelatedSetting(nameof(IPBinding)),
            ReservedPortRange(4)]
            public int Port = 2302;

            /// <summary>
            /// Written into both BattlEye configs and used by the RCON client on the loopback
            /// address.
            /// </summary>
            [WebSetting("RCON port", "Which port address the ARMA 3 server should listen on", false, "", WebInputType.UDPPort, "", false, "", "UDP"),
            ProvisionSetting("RCON Port", WebInputType.UDPPort, 2307)]
            public int RConPort = 2307;
            
            [WebSetting("Player Limit", "The maximum number of players that may connect to the server.", false, "", "", "", false, "", "players")]
            [ProvisionSetting("Player Limit", null, 40)]
            public int PlayerLimit = 40;

            /// <summary>
            /// Joined with semicolons into -servermod, and Mods into -mod; entries containing a
            /// double quote are skipped.
            /// </summary>
            [WebSetting("Server Mods List", "Which mods to load (server side only)")]
            public List<string> ServerMods = new List<string>();

            [WebSetting("Mods List", "Which mods to load (server and client)")]
            public List<string> Mods = new List<string>();


            [WebSetting("Custom Arguments", "User arguments to be added to the end of the arguments list for the server.")]
            public string CustomOpts = "";

            /// <summary>
            /// Chooses arma3server_x64.exe over arma3server.exe on Windows; Linux uses arma3server
            /// either way.
            /// </summary>
            [WebSetting("Use 64 Bit Server", "For larger servers with many players or using larger maps.")]
            public bool Use64Bit = true;

            /// <summary>
            /// In milliseconds. SetupRCON waits this long, then a further fixed 15 seconds, before
            /// connecting.
            /// </summary>
            [WebSetting("RCON connection delay (ms)", "How long AMP should wait before attempting to connect to RCON. Due to a bug in ARMA, connecting too early will cause subsequent attempts to fail.")]
            public int RCONConnectionDelay = 15000;
        }
    }
}
