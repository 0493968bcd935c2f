/*
 * Sets up the SDK once, before SdkClass's static members or any instance are first used. It stores
 * WELSALIX_ENV in AppPaths and builds the Serilog logger. It hooks unhandled exceptions and
 * process exit, then calls Profile.startup; the exit hook calls Profile.shutdown. It also builds a
 * version string from the assembly version, OS, runtime version, a persisted app id and the
 * command line.
 */
using Serilog;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace braviLin.Client.Sdk
{
    public abstract class SdkClass
    {
        /// <summary>
        /// Request GET / POST Timeout Second.
        /// </summary>
        private const int _REQUEST_TIMEOUT_SEC = 60;

        /// <summary>
        /// Log file writer.
        /// </summary>
        private static LogFileWriter _LogWriter = null;

        /// <summary>
        /// Initial braviLin Client SDK
        /// </summary>
        [SuppressMessage("Style", "IDE0060:删除未使用的参数", Justification = "<挂起>")]
        static SdkClass()
        {
            // This is null when the variable is not set.
            AppPaths.environment = System.Environment.GetEnvironmentVariable(@"WELSALIX_ENV");

            // The logger is built before the handlers below, so their Log.Error calls have a sink.
            _InitLogger();

            AppDomain.CurrentDomain.UnhandledException += (o, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                if (ex == null) return;
                // Only exceptions thrown by a method of a type in this assembly are logged; others
                // are ignored here.
                if (ex.TargetSite.DeclaringType.Assembly == Assembly.GetExecutingAssembly())
                {
                    Log.Error(@"CLIENT.SDK.CATCH: " + ex.ToString());
                }
            };
            AppDomain.CurrentDomain.ProcessExit += (o, e) =>
            {
                Profile.shutdown();
            };

            Profile.startup();
        }

        private static void _InitLogger()
        {
            // Serilog's own internal errors are written to standard error.
            Serilog.Debugging.SelfLog.Enable(Console.Error);

            var logConfig = new LoggerConfiguration();

            // A static field holds the writer, so it lives as long as the AppDomain.
            _LogWriter = new LogFileWriter(@"sdk.txt", 7, 100000000, 30);
            
            logConfig.WriteTo.TextWriter(_LogWriter);

            // This reads Profile.verbose before the constructor calls Profile.startup.
            if (Profile.verbose)
            {
                logConfig.WriteTo.Console();
            }

            Log.Logger = logConfig.CreateLogger();
        }

        public static string sdk_version
        {
            get {
                var sdkVer = typeof(SdkClass).Assembly.GetName().Version.ToString(4);
                var pyVer = @"Python " + System.Environment.Version.ToString();
                var osVer = System.Environment.OSVersion.VersionString;

                // Parts are joined with " / ": assembly version, "OS" plus the OS string, the
                // runtime version labelled as shown, the app id, then the command line.
                return sdkVer + @" / OS " + osVer + @" / " + pyVer + @" / " + app_id + @" / " + cmd_line;
            }
        }

        private static string app_id
        {
            get {
                string id = null;
                string path = Path.Combine(AppPaths.welsaLixFolder, @"ClientSdk.appid");

                // Later calls read the stored id back unchanged, so it stays the same across runs.
                if (File.Exists(path))
                {
                    id = File.ReadAllText(path);
                } else {
                    // The first call creates a GUID, saves it, and marks the file hidden and
                    // read-only.
                    id = Guid.NewGuid().ToString();
                    File.WriteAllText(path, id);
                    File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden | FileAttributes.ReadOnly);
                }

                return id;
            }
        }

        private static string cmd_line
        {
            get {
                var str = System.Environment.CommandLine;
                // Backslashes become forward slashes, so C:\app\run.exe becomes C:/app/run.exe.
                return str.Replace('\\', '/');
            }
        }
    }
}
