// Stand-ins for the services that AMP's host hands a module: terminal logger, JSON settings, platform info, features, tasks.
using System;
using System.IO;
using System.Text.Json;

namespace ModuleShared.Interfaces
{
    public class ConsoleLogger : ILogger
    {
        public void Info(string message) => Console.WriteLine($"[Info] {message}");
        public void Warning(string message) => Console.WriteLine($"[Warning] {message}");
        public void Debug(string message) => Console.WriteLine($"[Debug] {message}");
        public void ConsoleOutput(string message) => Console.WriteLine($"[Console] {message}");
    }

    // Reads T, fields included, from <name of T>.json in the working directory, else returns a new T.
    public class JsonConfigSerializer : IConfigSerializer
    {
        public T Load<T>()
        {
            string file = typeof(T).Name + ".json";
            if (!File.Exists(file))
                return Activator.CreateInstance<T>();
            return JsonSerializer.Deserialize<T>(File.ReadAllText(file), new JsonSerializerOptions { IncludeFields = true });
        }
    }

    public class PlatformInfo : IPlatformInfo
    {
        public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
    }

    public class FeatureManager : IFeatureManager
    {
        public T RequestFeature<T>() => Activator.CreateInstance<T>();
    }

    public class RunningTasksManager : IRunningTasksManager
    {
    }
}
