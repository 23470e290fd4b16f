// Stand-in for AMP's SDK (ModuleShared): only the types and members that Arma3Module and the example host use.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public enum ApplicationState { Stopped, Failed, Ready, Installing, PreStart, Starting, Restarting, Stopping, Sleeping }

    public enum SupportedOS { Windows, Linux }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        RunningTask Update();
    }

    public interface IHasReadableConsole
    {
        IEnumerable<ConsoleEntry> ConsoleEntries { get; }
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
    }

    public abstract class AppModule
    {
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public abstract bool HasFrontendContent { get; }
        public abstract void PostInit();
        public abstract IEnumerable<SettingStore> SettingStores { get; }
    }

    public abstract class WebMethodsBase
    {
    }

    public class AMPProcess : Process
    {
    }

    public abstract class AppServerBase
    {
        private readonly ConcurrentQueue<ConsoleEntry> entries = new ConcurrentQueue<ConsoleEntry>();

        protected AppServerBase(object host)
        {
        }

        public ApplicationState State { get; set; }
        public AMPProcess ApplicationProcess { get; set; }
        public IEnumerable<ConsoleEntry> ConsoleEntries => entries;

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            entries.Enqueue(entry);
        }

        public void InjectOuput(string source, string text)
        {
            AddConsoleEntry(new ConsoleEntry { Contents = text, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });
        }

        // Runs the [MessageHandler] method whose pattern matches the line; false when none matched.
        public bool ProcessOutput(string line)
        {
            if (line == null)
                return true; // the end of the process's output

            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var handler = method.GetCustomAttribute<MessageHandlerAttribute>();
                var match = handler == null ? null : Regex.Match(line, handler.Pattern);
                if (match != null && match.Success)
                    return (bool)method.Invoke(this, new object[] { match });
            }
            return false;
        }
    }

    public class ActionResult
    {
        public bool Status { get; private set; }
        public string Reason { get; private set; }

        public static ActionResult Success => new ActionResult { Status = true };
        public static ActionResult FailureReason(string reason) => new ActionResult { Reason = reason };
    }

    public class RunningTask
    {
        public string Name { get; set; }
    }

    public class ConsoleEntry
    {
        public string Contents { get; set; }
        public string Source { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class SimpleUser
    {
        public string SessionID { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime JoinTime { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
    }

    public class UserEventArgs : EventArgs
    {
        public UserEventArgs(SimpleUser user)
        {
            User = user;
        }

        public SimpleUser User { get; }
    }

    public static class Extensions
    {
        public static bool IsMatch(this string text, string pattern) => Regex.IsMatch(text, pattern);

        public static string ReadToEnd(this Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        // Fills each {{Name}} in the format with the source's member of that name.
        public static string MergeMembersIntoFormat(this object source, string format)
        {
            return Regex.Replace(format, @"\{\{(\w+)\}\}", m =>
            {
                var member = source.GetType().GetProperty(m.Groups[1].Value);
                return member == null ? m.Value : Convert.ToString(member.GetValue(source), CultureInfo.InvariantCulture);
            });
        }

        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }
    }

    public abstract class SettingStore
    {
    }

    public abstract class SettingSectionStore
    {
    }

    public static class SelectionSources
    {
    }

    public static class WebInputType
    {
        public const string Password = "password";
        public const string Textarea = "textarea";
        public const string IPAddress = "ipaddress";
        public const string UDPPort = "udpport";
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class WebSettingAttribute : Attribute
    {
        public WebSettingAttribute(string name, string description, bool hidden = false, params object[] options)
        {
        }
    }

    public class StoreEncryptedAttribute : Attribute
    {
        public StoreEncryptedAttribute(bool encrypted)
        {
        }
    }

    public class ProvisionSettingAttribute : Attribute
    {
        public ProvisionSettingAttribute(string name, string inputType, object defaultValue)
        {
        }
    }

    public class StringSelectionSourceAttribute : Attribute
    {
        public StringSelectionSourceAttribute(Type source, string member)
        {
        }
    }

    public class RelatedSettingAttribute : Attribute
    {
        public RelatedSettingAttribute(string setting)
        {
        }
    }

    public class ReservedPortRangeAttribute : Attribute
    {
        public ReservedPortRangeAttribute(int count)
        {
        }
    }

    public class AMPDependencyAttribute : Attribute
    {
        public AMPDependencyAttribute(params string[] names)
        {
        }
    }

    public class ScheduleableEventAttribute : Attribute
    {
    }

    public class ScheduleableTaskAttribute : Attribute
    {
        public ScheduleableTaskAttribute(string description)
        {
        }
    }

    public class UserActionAttribute : Attribute
    {
        public UserActionAttribute(string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandlerAttribute : Attribute
    {
        public MessageHandlerAttribute(string pattern)
        {
            Pattern = pattern;
        }

        public string Pattern { get; }
    }
}

namespace ModuleShared.Web
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethodAttribute : Attribute
    {
    }
}

namespace ModuleShared.Interfaces
{
    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void Debug(string message);
        void ConsoleOutput(string message);
    }

    public interface IConfigSerializer
    {
        T Load<T>();
    }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
    }

    public interface IRunningTasksManager
    {
    }

    public interface IFeatureManager
    {
        T RequestFeature<T>();
    }

    public interface IUpdateInterval
    {
        void Tick(object sender, EventArgs e);
    }
}
