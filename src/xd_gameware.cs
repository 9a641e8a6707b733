using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Network helpers of the app.
/// </summary>
public static class xd_gameware
{
    /// <summary>
    /// Sends one UDP datagram to "host:port" and waits for any answer: the round trip in ms (at
    /// least 1), or -1 when nothing answers within timeoutMs or the address is bad.
    /// </summary>
    public static int MyPingByUDP(string hostPort, int timeoutMs)
    {
        try
        {
            int colon = hostPort.LastIndexOf(':');
            if (colon <= 0) { return -1; }
            string host = hostPort.Substring(0, colon);
            int port = int.Parse(hostPort.Substring(colon + 1));

            IPAddress[] addrs = Dns.GetHostAddresses(host);
            if (addrs.Length == 0) { return -1; }

            using (var udp = new UdpClient(addrs[0].AddressFamily))
            {
                udp.Client.ReceiveTimeout = timeoutMs;
                udp.Connect(addrs[0], port);
                byte[] ping = System.Text.Encoding.ASCII.GetBytes("ping");
                var sw = Stopwatch.StartNew();
                udp.Send(ping, ping.Length);
                IPEndPoint from = null;
                udp.Receive(ref from);
                sw.Stop();
                return Math.Max(1, (int)sw.ElapsedMilliseconds);
            }
        }
        catch (Exception e)
        {
            FWDebugUtil.Log("MyPingByUDP {0} : {1}", hostPort, e.Message);
            return -1;
        }
    }
}
