/*
 * Starts one NotifyServer for the "server" test collection, gives it a temp folder for served
 * files and free ports, and points both NotifyMessageClient hosts at it. xunit calls
 * InitializeAsync before the collection's first test and DisposeAsync after its last.
 */
using NotifyServer;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace RALVAVEX.NotifyMessage.Tests
{
    /// <summary>
    /// 在进程内启动替身服务（空闲端口），并让库指向它
    /// </summary>
    public class ServerFixture : IAsyncLifetime
    {
        public Server Server { get; private set; }

        public string FilesFolder { get; } = Directory.CreateTempSubdirectory().FullName;

        public static Task<Server> StartAsync(params string[] args)
        {
            // Binding to port 0 and stopping again yields a port that was free a moment ago. SMTP
            // needs an explicit number, while HTTP can take 0 because Url reports the bound
            // address.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var smtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return Server.StartAsync([.. args, "--HttpPort=0", $"--SmtpPort={smtpPort}"]);
        }

        public async Task InitializeAsync()
        {
            Server = await StartAsync($"--FilesFolder={FilesFolder}");
            NotifyMessageClient.DingDingHost = NotifyMessageClient.WorkWeiXinHost = Server.Url;
        }

        public Task DisposeAsync()
        {
            return Server.App.StopAsync();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
