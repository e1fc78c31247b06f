/*
 * Tests drive the proxy service, its UDP relay, the choice of master server, the hosts-file
 * redirect and the installer, all over loopback sockets. The constructor resets the system hosts
 * file and MSChecker's private main address before each test. Tests also share static state on
 * ETProxyService (udpProxy, MasterServerCheckTimer, MasterServerIP), so one test's settings can
 * reach the next. Relay tests end by setting Loopy to false on the proxy they started.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

namespace ETMSProxy
{
    public class ServiceTests
    {
        /// <summary>
        /// The tests overwrite this file, so they need write access to it.
        /// </summary>
        static readonly string HostsPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\drivers\\etc\\hosts";

        /// <summary>
        /// Exposes the protected OnStart and OnStop so a test can start and stop the service
        /// in-process, with no service controller.
        /// </summary>
        class TestService : ETProxyService
        {
            public void Begin() { OnStart(null); }
            public void End() { OnStop(); }
        }

        public ServiceTests()
        {
            // xUnit builds a new instance for each test, so every test starts with a hosts file
            // that holds only the localhost line.
            File.WriteAllText(HostsPath, "127.0.0.1\tlocalhost\n");
            SetMainIp("127.0.0.1");
        }

        static void SetMainIp(string ip)
        {
            // The field is private and static, so it is set through reflection, and the new value
            // holds for every later MSChecker call, including calls in other tests.
            typeof(MSChecker).GetField("_mainIp", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, IPAddress.Parse(ip));
        }

        static Socket Udp(string ip, int port)
        {
            // Port 0 lets the OS pick a free port. The 2000 ms timeout makes Receive throw a
            // SocketException instead of blocking when nothing is relayed.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 2000 };
            socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            return socket;
        }

        static string Receive(Socket socket)
        {
            var buffer = new byte[2048];
            // Only the bytes actually received are decoded. The 2048-byte buffer is large enough
            // for the 1500-character answer in the relay test.
            return Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer));
        }

        static void Send(Socket socket, string text, EndPoint to)
        {
            socket.SendTo(Encoding.ASCII.GetBytes(text), to);
        }

        [Fact]
        public void StartRunsTimerAndProxyOnPort27950AndStopEndsThem()
        {
            var service = new TestService();
            using (var master = Udp("127.0.0.1", 0))
            using (var client = Udp("127.0.0.1", 0))
            {
                service.Begin();
                // Set after Begin so the relayed query goes to this test socket instead of the
                // master the service picked.
                ETProxyService.udpProxy.OutboundEndPoint = (IPEndPoint)master.LocalEndPoint;
                Assert.True(ETProxyService.MasterServerCheckTimer.Enabled);
                Send(client, "query", new IPEndPoint(IPAddress.Loopback, 27950));
                Assert.Equal("query", Receive(master));

                service.End();
                // Gives the stop time to take effect before the timer and port 27950 are checked.
                Thread.Sleep(200);
                Assert.False(ETProxyService.MasterServerCheckTimer.Enabled);
                Send(client, "late", new IPEndPoint(IPAddress.Loopback, 27950));
                master.ReceiveTimeout = 500;
                // Once stopped, nothing reaches the master, so Receive hits the 500 ms timeout and
                // throws.
                Assert.Throws<SocketException>(() => Receive(master));
            }
        }

        [Fact]
        public void RelaySendsQueriesToMasterAndAnswersToLastClient()
        {
            ETProxyService.MasterServerIP = IPAddress.Loopback;
            var proxy = new UdpProxy { ListenerEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
            proxy.Start();
            using (var master = Udp("127.0.0.1", 0))
            using (var first = Udp("127.0.0.1", 0))
            using (var last = Udp("127.0.0.1", 0))
            {
                proxy.OutboundEndPoint = (IPEndPoint)master.LocalEndPoint;
                proxy.RunServer();
                Send(first, "first", proxy.ListenerSocket.LocalEndPoint);
                Assert.Equal("first", Receive(master));
                Send(last, "last", proxy.ListenerSocket.LocalEndPoint);
                Assert.Equal("last", Receive(master));

                // A 1500-byte answer must come back whole, and to the most recent sender only.
                var answer = new string('a', 1500);
                Send(master, answer, proxy.OutboundSocket.LocalEndPoint);
                Assert.Equal(answer, Receive(last));
                proxy.Loopy = false;
            }
        }

        [Theory]
        [InlineData("127.0.0.1", "127.0.0.1")]
        [InlineData("127.255.255.255", "127.0.0.2")]
        public void ChoosesMainMasterWhenItAnswersElseFallback(string main, string chosen)
        {
            SetMainIp(main);
            Assert.Equal(IPAddress.Parse(chosen), MSChecker.GetMasterServerIPAddress());
        }

        [Fact]
        public void RecheckPointsRunningProxyAtNewlyChosenMaster()
        {
            new ETProxyService();
            var proxy = ETProxyService.udpProxy;
            proxy.ListenerEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
            proxy.Start();
            proxy.RunServer();
            using (var fallback = Udp("127.0.0.2", 27950))
            using (var client = Udp("127.0.0.1", 0))
            {
                SetMainIp("0.0.0.0");
                MSChecker.ExternalTimerInit(null, null);
                Send(client, "query", proxy.ListenerSocket.LocalEndPoint);
                Assert.Equal("query", Receive(fallback));
                proxy.Loopy = false;
            }
        }

        [Fact]
        public void HostsFileGetsRedirectUnderCommentOnce()
        {
            new ETProxyService();
            // The second construction checks that the redirect line is added once, under a comment
            // line, after the existing localhost line.
            new ETProxyService();
            var lines = File.ReadAllLines(HostsPath);
            int redirect = Array.IndexOf(lines, "127.0.0.1\tetmaster.idsoftware.com");
            Assert.Equal("127.0.0.1\tlocalhost", lines[0]);
            Assert.StartsWith("#", lines[redirect - 1]);
            Assert.Equal(redirect, Array.LastIndexOf(lines, "127.0.0.1\tetmaster.idsoftware.com"));
        }

        [Fact]
        public void InstallerInstallsServiceAsLocalSystemStartingAutomatically()
        {
            Assert.True(typeof(ProjectInstaller).GetCustomAttribute<RunInstallerAttribute>().RunInstaller);
            var project = new ProjectInstaller();
            Assert.Equal(ServiceAccount.LocalSystem, project.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            var installer = project.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
            Assert.Equal(new ETProxyService().ServiceName, installer.ServiceName);

            // Committed starts the service, which Mono's ServiceController cannot do on Linux.
            var commit = typeof(Installer).GetMethod("OnCommitted", BindingFlags.NonPublic | BindingFlags.Instance);
            // MethodInfo.Invoke wraps whatever OnCommitted throws in a TargetInvocationException,
            // so the real exception is read from InnerException.
            var started = Assert.Throws<TargetInvocationException>(() => commit.Invoke(project, new object[] { null }));
            Assert.IsType<NotImplementedException>(started.InnerException);
        }
    }
}
