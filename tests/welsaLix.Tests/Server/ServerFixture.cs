using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using braviLin.Client.Sdk;
using braviLinServer;
using Xunit;

namespace welsaLix.Tests.Server
{
    /// <summary>The braviLin stand-in in-process on a free 127.0.0.1 port, with the program's one server setting pointed at it.</summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string Token = "token-handed-by-the-test";
        public BraviLinServer Server { get; }
        public string Data { get; } = Path.Combine(Path.GetTempPath(), "braviLinData-" + Guid.NewGuid().ToString("N"));
        private readonly string env = "tests-" + Guid.NewGuid().ToString("N");

        public ServerFixture()
        {
            Write("environments/default/protocols/vag/edc17.bin", new byte[] { 1, 2, 3, 4 });
            Write("protocol-files/EDC17/flash.bin", new byte[] { 9, 8, 7, 6, 5 });

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Data, "home")); // the SDK's profile folder
            System.Environment.SetEnvironmentVariable("WELSALIX_ENV", env);
            System.Environment.SetEnvironmentVariable("BRAVILIN_SERVER_URL", "http://127.0.0.1:" + port);
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SdkClass).TypeHandle);
            Server = new BraviLinServer(port, Data);
            Server.Start();
            Server.AcceptToken(Token);
            Profile.url = welsaLix.Tools.Server.Common.ServerPath;
        }

        public void Write(string relPath, byte[] data)
        {
            string file = Path.Combine(Data, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
        }

        /// <summary>What a signed-in tool holds: the token the test handed to the server.</summary>
        public void SignIn()
        {
            AppConfig.OAuthSession.access_token = Token;
            AppConfig.OAuthSession.expires_in = 3600;
            AppConfig.Save();
        }

        /// <summary>A fresh profile: no token, no licence.</summary>
        public void SignOut()
        {
            AppConfig.ClearIniStorage();
            AppConfig.ApiUrl = welsaLix.Tools.Server.Common.ServerPath;
            AppConfig.Save();
        }

        public void Dispose()
        {
            AppConfig.ClearIniStorage();
            Server.Dispose();
            Directory.Delete(Data, true);
        }
    }

    [CollectionDefinition("braviLin server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
