// Stand-in for the Unity engine: Application (paths, version, quit, log event) and Debug.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The kinds of log message.</summary>
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    /// <summary>A subscriber to Application.logMessageReceived.</summary>
    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    /// <summary>The running program.</summary>
    public static class Application
    {
        /// <summary>Started with -batchmode (EngineLoop.Run sets it).</summary>
        public static bool isBatchMode { get; internal set; }

        /// <summary>Raised for every Debug.Log*, and for exceptions from messages and coroutines.</summary>
        public static event LogCallback logMessageReceived;

        private static string ProductName => Assembly.GetEntryAssembly()?.GetName().Name ?? "Game";

        /// <summary>
        /// The folder for saves: the environment variable EngineLoop.DataFolderVariable when set
        /// (read on every call), else ~/.local/share/&lt;program&gt; (the per-user data folder). Created.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable(EngineLoop.DataFolderVariable);
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ProductName);
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static string ProgramFolder => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>The game's data folder, inside the program's folder as in a built player: its parent is where the program is installed.</summary>
        public static string dataPath => Path.Combine(ProgramFolder, "Game_Data");

        /// <summary>StreamingAssets beside the program.</summary>
        public static string streamingAssetsPath => Path.Combine(ProgramFolder, "StreamingAssets");

        /// <summary>A per-program folder under the system's temp folder. Created.</summary>
        public static string temporaryCachePath
        {
            get
            {
                string dir = Path.Combine(Path.GetTempPath(), ProductName);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>The version of the game assembly EngineLoop.Run was given, as major.minor[.build]; "1.0" without one.</summary>
        public static string version
        {
            get
            {
                Version v = EngineLoop.GameAssembly?.GetName().Version;
                if (v == null) return "1.0";
                return v.Build > 0 ? v.ToString(3) : v.ToString(2);
            }
        }

        /// <summary>Ends the frame loop after this frame, with exit code 0.</summary>
        public static void Quit()
        {
            EngineLoop.Quit(0);
        }

        /// <summary>Ends the frame loop after this frame; the process exits with this code. The first call counts.</summary>
        public static void Quit(int exitCode)
        {
            EngineLoop.Quit(exitCode);
        }

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            string prefix = type == LogType.Log ? "" : type + ": ";
            Console.Error.WriteLine(prefix + condition);
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Console.Error.WriteLine(stackTrace);
            LogCallback handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                try
                {
                    h(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Exception in a log handler: " + e);
                }
            }
        }

        internal static void ClearLogSubscribers()
        {
            logMessageReceived = null;
        }
    }

    /// <summary>Logging to standard error; every message also goes to Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Application.Log(Text(message), "", LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Application.Log(Text(message), "", LogType.Warning);
        }

        public static void LogError(object message)
        {
            Application.Log(Text(message), "", LogType.Error);
        }

        /// <summary>Logs an exception as LogType.Exception, with its stack trace.</summary>
        public static void LogException(Exception exception)
        {
            Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        private static string Text(object message)
        {
            return message?.ToString() ?? "Null";
        }
    }
}
