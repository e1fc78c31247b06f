// Stand-in for the game's master server, for runs on this machine only: not the real server.
// mono MasterServer.exe LISTEN_IP [GAME_SERVER_IP:PORT ...]
// Answers each getservers query on UDP LISTEN_IP:27950, to its sender, with getserversResponse
// listing the game servers given: "\" + 4 address bytes + 2 port bytes (network order) each, then "\EOT".
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ETMSProxy
{
    static class MasterServer
    {
        static void Main(string[] args)
        {
            var latin1 = Encoding.GetEncoding(28591);
            var header = new string('\u00ff', 4);
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Parse(args[0]), 27950));
            var query = new byte[1024];

            while (true)
            {
                EndPoint client = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(query, ref client);
                if (!latin1.GetString(query, 0, length).StartsWith(header + "getservers "))
                    continue;

                var answer = header + "getserversResponse";
                for (int i = 1; i < args.Length; i++)
                {
                    string[] server = args[i].Split(':');
                    int port = int.Parse(server[1]);
                    answer += "\\" + latin1.GetString(IPAddress.Parse(server[0]).GetAddressBytes()) + (char)(port >> 8) + (char)(port & 255);
                }
                socket.SendTo(latin1.GetBytes(answer + "\\EOT"), client);
                Console.WriteLine("{0}: getservers from {1}", args[0], client);
            }
        }
    }
}
