/*
 * Runs a Windows service that relays UDP datagrams between local clients and a master server
 * address, which is chosen at startup and rechecked on a timer. The constructor picks the address
 * through MSChecker, builds the proxy and appends a hosts-file entry mapping a hostname to
 * loopback. OnStart then starts the timer, binds the sockets and launches a polling thread. Static
 * fields on ETProxyService hold the current address and proxy, and the timer callback overwrites
 * them. OnStop only clears the loop flag, and the thread closes both sockets itself once it sees
 * that.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace ETMSProxy
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] {new ETProxyService()};
            ServiceBase.Run(ServicesToRun);
        }
    }

    public class ETProxyService : ServiceBase
    {
        public static System.Net.IPAddress MasterServerIP;

        internal static System.Timers.Timer MasterServerCheckTimer;

        internal static UdpProxy udpProxy;

        public ETProxyService()
        {
            InitializeComponent();

            MasterServerCheckTimer = new System.Timers.Timer();
            // 30*60*1000 = 1,800,000 ms, so the address is rechecked every 30 minutes.
            MasterServerCheckTimer.Interval = 30*60*1000;
            MasterServerCheckTimer.Elapsed += MSChecker.ExternalTimerInit;

            // This must be set before udpProxy.Start, which builds OutboundEndPoint from this
            // static field.
            MasterServerIP = MSChecker.GetMasterServerIPAddress();

            udpProxy = new UdpProxy();

            SortHostsFile();
        }

        protected override void OnStart(string[] args)
        {
            MasterServerCheckTimer.Start();

            // Start overwrites this with the same address and port.
            udpProxy.OutboundEndPoint = new System.Net.IPEndPoint(MasterServerIP, 27950);
            udpProxy.Start();
            // RunServer returns right after launching the relay thread, so OnStart does not block.
            udpProxy.RunServer();
        }

        protected override void OnStop()
        {
            // The relay thread reads this flag between polls, so it may run one more pass (about
            // 50 ms) before closing the sockets. OnStop does not wait for that.
            udpProxy.Loopy = false;
            MasterServerCheckTimer.Stop();
        }

        /// <summary>
        /// Appends the loopback entry only when that exact tab-separated mapping is absent, so
        /// repeated service starts add no duplicate.
        /// </summary>
        protected void SortHostsFile()
        {
            string filepath = Environment.GetFolderPath(Environment.SpecialFolder.System) +
                              "\\drivers\\etc\\hosts";

            FileStream hostsFile = File.Open(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            TextReader hostsFileReader = new StreamReader(hostsFile);
            string hostsFileContent = hostsFileReader.ReadToEnd();

            if (!hostsFileContent.Contains("127.0.0.1\tetmaster.idsoftware.com"))
            {
                // The reader has already consumed the stream to its end, so the writer appends
                // after the existing content. The leading blank lines keep the entry off an
                // unterminated last line.
                TextWriter hostsFileWriter = new StreamWriter(hostsFile);
                hostsFileWriter.WriteLine();
                hostsFileWriter.WriteLine();
                hostsFileWriter.WriteLine("# Welremex's ET Master Server Proxy");
                hostsFileWriter.WriteLine("127.0.0.1\tetmaster.idsoftware.com");
                hostsFileWriter.Flush();
                hostsFileWriter.Close();
            }
            hostsFileReader.Close();
            hostsFile.Close();
        }
        private void InitializeComponent()
        {
            this.ServiceName = "ET Master Server Proxy";
        }
    }

    public class UdpProxy
    {
        public System.Net.Sockets.Socket ListenerSocket;
        public IPEndPoint OutboundEndPoint;
        public System.Net.Sockets.Socket OutboundSocket;

        /// <summary>
        /// Each ReceiveFrom overwrites this, so only the most recent sender gets replies.
        /// </summary>
        protected EndPoint CurrentClientEndPoint = new IPEndPoint(IPAddress.Any, 27960);
        public IPEndPoint ListenerEndPoint = new IPEndPoint(IPAddress.Any, 27950);

        public bool Loopy;

        public void Start()
        {
            ListenerSocket = new System.Net.Sockets.Socket(ListenerEndPoint.AddressFamily,
                System.Net.Sockets.SocketType.Dgram,
                System.Net.Sockets.ProtocolType.Udp);
            // Binding throws a SocketException if another socket already holds port 27950.
            ListenerSocket.Bind(ListenerEndPoint);

            OutboundEndPoint = new System.Net.IPEndPoint(ETProxyService.MasterServerIP, 27950);
            // This socket is never bound explicitly; its first SendTo gives it an ephemeral local
            // port, and only after that can replies arrive.
            OutboundSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram,
                System.Net.Sockets.ProtocolType.Udp);
        }

        public void RunServer()
        {

            Loopy = true;

            var runThread = new Thread(() =>
                {
                    // A 65535-byte buffer holds any UDP datagram whole.
                    var receivedBytes = new byte[65535];
                    int receiveTotal = 0;

                    while (Loopy)
                    {
                        // Polling Available instead of blocking lets one thread serve both
                        // directions. Each pass moves at most one datagram each way and then
                        // sleeps 50 ms, which caps throughput at about 20 datagrams per second per
                        // direction.
                        if (ListenerSocket.Available > 0)
                        {
                            receiveTotal = ListenerSocket.ReceiveFrom(receivedBytes, ref CurrentClientEndPoint);
                            // Sends exactly receiveTotal bytes to the current OutboundEndPoint,
                            // which the timer callback may replace between passes.
                            OutboundSocket.SendTo(receivedBytes, receiveTotal, System.Net.Sockets.SocketFlags.None, OutboundEndPoint);
                        }

                        if (OutboundSocket.Available > 0)
                        {
                            receiveTotal = OutboundSocket.Receive(receivedBytes);
                            ListenerSocket.SendTo(receivedBytes, receiveTotal, System.Net.Sockets.SocketFlags.None, CurrentClientEndPoint);
                        }

                        Thread.Sleep(50);
                    }
                    ListenerSocket.Close();
                    OutboundSocket.Close();

                });
            runThread.Start();
        }
    }

    static class MSChecker
    {
        /// <summary>
        /// Created lazily on the first check and reused after that.
        /// </summary>
        private static Ping _pinger = null;

        public static void ExternalTimerInit(Object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread; the relay thread uses the new endpoint on its next forward.
            ETProxyService.MasterServerIP = GetMasterServerIPAddress();
            ETProxyService.udpProxy.OutboundEndPoint = new IPEndPoint(ETProxyService.MasterServerIP, 27950);
        }

        /// <summary>
        /// Sends one ping (1000 ms timeout, TTL 128, don't-fragment, 32 zero bytes) to the main
        /// address. It returns that address only on success and falls back on any other status or
        /// any exception.
        /// </summary>
        public static IPAddress GetMasterServerIPAddress()
        {
            if (_pinger == null)
            {
                _pinger = new Ping();
            }

            try
            {
                var options = new PingOptions(128, true);
                PingReply reply = _pinger.Send(_mainIp, 1000, new byte[32], options);

                if (reply.Status == IPStatus.Success)
                    return _mainIp;
            }
            catch (Exception)
            {
            }

            return _fallbackIp;
        }

        /// <summary>
        /// These are read when the class is first used. A missing or malformed setting makes
        /// IPAddress.Parse throw, which surfaces as a TypeInitializationException.
        /// </summary>
        private static readonly IPAddress _mainIp = IPAddress.Parse(ConfigurationManager.AppSettings["MainIp"]);
        private static readonly IPAddress _fallbackIp = IPAddress.Parse(ConfigurationManager.AppSettings["FallbackIp"]);
    }
}
