// Example host: does AMP's part for Arma3Module. It loads the module with the stand-in services,
// ticks it every 60 s, shows its console and state, and turns typed lines into the panel's calls.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Arma3Module;
using ModuleShared;
using ModuleShared.Interfaces;

namespace Arma3Host
{
    public static class Program
    {
        public static void Main()
        {
            var log = new ConsoleLogger();
            var module = new ModuleMain(log, new JsonConfigSerializer(), new PlatformInfo(), new RunningTasksManager(), new FeatureManager());
            // Init hands back the application wrapper and the web-methods object that the command
            // loop below drives, and PostInit runs only after both exist, in the same order the
            // test host uses.
            module.Init(out IApplicationWrapper app, out WebMethodsBase web);
            module.PostInit();

            // The first tick comes 60 s after start and then every 60 s, on a thread-pool thread,
            // with the module itself passed as the sender.
            using var ticker = new Timer(_ => module.Tick(module, EventArgs.Empty), null, 60000, 60000);
            // shown counts every console entry already handled, whatever its source, so each 500
            // ms poll skips exactly those; state holds the last state printed, so only changes are
            // written.
            int shown = 0;
            var state = app.State;
            using var console = new Timer(_ =>
            {
                // The log already shows the server's own console lines; this shows the rest.
                foreach (var entry in ((IHasReadableConsole)app).ConsoleEntries.Skip(shown).ToList())
                {
                    // Entries from the server's own console are counted too but not printed, or
                    // Skip would fall out of step and repeat or miss lines.
                    shown++;
                    if (entry.Source != "Console")
                        Console.WriteLine($"[{entry.Source}] {entry.Contents}");
                }
                if (app.State != state)
                    Console.WriteLine($"State: {state = app.State}");
            }, null, 500, 500);

            Console.WriteLine("Arma3Module loaded. Commands: start, stop, restart, kill, update, users, kick ID, ban ID, quit; any other line goes to the server.");
            string line;
            // The loop ends on "quit" or at end of input, where ReadLine gives null; the two
            // timers are disposed on leaving Main.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                // A count of 2 keeps everything after the first space together, so "kick 7 extra"
                // gives the id "7 extra".
                string[] words = line.Split(' ', 2);
                // A "kick" or "ban" without an argument fails its when clause and falls to the
                // last arm, so the bare word is sent to the server as a console line.
                Action command = words[0] switch
                {
                    "start" => () => Console.WriteLine(app.Start().Reason ?? "Started"),
                    "stop" => app.Stop,
                    "restart" => app.Restart,
                    "kill" => app.Kill,
                    "update" => () => app.Update(),
                    "users" => () => ((IHasSimpleUserList)app).Users.ToList().ForEach(u => Console.WriteLine($"#{u.SessionID} {u.Name} {u.Id} {u.RemoteEndpoint} joined {u.JoinTime:T}")),
                    "kick" when words.Length == 2 => () => Call(web, "KickUserById", words[1]),
                    "ban" when words.Length == 2 => () => Call(web, "BanUserById", words[1]),
                    _ => () => Call(app, "SendMessage", line)
                };
                // Each command runs on the thread pool so a long update does not block input; two
                // commands typed quickly can therefore run at the same time.
                Task.Run(() =>
                {
                    try
                    {
                        command();
                    }
                    catch (Exception e)
                    {
                        // A method called through reflection wraps what it throws in a
                        // TargetInvocationException, so the inner exception's message is the
                        // useful one.
                        log.Warning((e.InnerException ?? e).Message);
                    }
                });
            }
        }

        // AMP calls a module's web methods and scheduled tasks by name.
        private static void Call(object target, string method, string argument)
        {
            // GetMethod finds only a public method of that name; an unknown name gives null, and
            // the NullReferenceException that follows is logged as a warning by the catch in Main.
            target.GetType().GetMethod(method).Invoke(target, new object[] { argument });
        }
    }
}
