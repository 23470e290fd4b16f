/*
 * Hosts the Arma 3 application: settings load at construction, and Init creates Arma3App with its
 * web methods. PostInit obtains the steamcmd feature, points it at SteamCMDPath, forwards its
 * console output, and only then lets Arma3App fetch app info from it. Tick pings the server over
 * RCON twice, 30 seconds apart.
 */
using System;
using System.Collections.Generic;
using ModuleShared;
using ModuleShared.Interfaces;
using steamcmdplugin;

namespace Arma3Module
{
    [AMPDependency("steamcmdplugin","RCONPlugin")]
    public class ModuleMain : AppModule, IUpdateInterval
    {
        public ILogger log;
        public IRunningTasksManager taskmgr;
        public Arma3Config settings;
        public IConfigSerializer config;
        public SupportedOS os;
        public Steamcmdhelper steamcmd;
        private Arma3App app;
        public IFeatureManager features;

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            taskmgr = taskManager;
            this.config = config;
            os = currentPlatform.OS;
            this.features = features;

            settings = config.Load<Arma3Config>();
           
        }

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new Arma3App(this);
            Application = app;
            APIMethods = new WebMethods(app);
            
        }
        public override bool HasFrontendContent => false;


        public override void PostInit()
        {
            steamcmd = features.RequestFeature<Steamcmdhelper>();
            steamcmd.WorkingDirectory = settings.Arma3.SteamCMDPath;
            steamcmd.SteamCMDConsoleOutput += (s, e) => app.InjectOuput("SteamCMD",e.Data);
            // Must follow the steamcmd assignment above, because Arma3App.PostInit reads
            // module.steamcmd.
            app.PostInit();
        }

        public void Tick(object sender, EventArgs e)
        {
            // Runs on a background task so Tick returns at once; each ping does nothing unless the
            // server is Ready.
            System.Threading.Tasks.Task.Run(async () =>
            {
                await app.Ping();
                await System.Threading.Tasks.Task.Delay(30000);
                await app.Ping();
            });
        }

        public override IEnumerable<SettingStore> SettingStores => new List<SettingStore> { settings };
    }
} 
