/*
 * Exercises the network probes offline. The https probe goes through a one-shot loopback proxy
 * scripted to refuse the tunnel, to answer with plain text instead of TLS, or to stay silent. The
 * DNS and TCP probes are aimed at a reserved invalid name, at localhost, and with a token already
 * cancelled. Each case asserts which network_error name, or status, is recorded.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetworkDiagnostics.Tests
{
    /// <summary>Only loopback addresses: the remote hosts are reached through a local proxy that answers for them.</summary>
    public class NetworkTests
    {
        /// <summary>An HTTP proxy on loopback that reads one CONNECT request and sends the given reply.</summary>
        private static WebProxy Proxy(string reply)
        {
            // Port 0 lets the OS pick a free port, read back from LocalEndpoint below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    string request = "";
                    byte[] buffer = new byte[1024];
                    while (!request.Contains("\r\n\r\n")) request += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                    byte[] answer = Encoding.ASCII.GetBytes(reply);
                    stream.Write(answer, 0, answer.Length);
                    // Holding the connection open for a second lets the probe read the reply, or
                    // wait for its timeout, before the socket closes.
                    Thread.Sleep(1000);
                }
                listener.Stop();
            });
            return new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        [Fact]
        public void HttpsRecordsWhatTheWayThroughAProxyMeets()
        {
            const string Url = "https://www.google.com/generate_204";
            // A URL outside the allowed targets is rejected with ArgumentException before any
            // connection is made.
            Assert.Throws<ArgumentException>(() => NetworkProbes.Https("https://example.com/", false, CancellationToken.None, 3000));
            CheckResult refused = NetworkProbes.Https(Url, true, CancellationToken.None, 5000, Proxy("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
            Assert.Equal("error", refused.Status);
            Assert.Equal("ProtocolError", refused.Data["network_error"]);
            // The proxy accepts the tunnel and then sends plain HTTP where a TLS handshake is
            // expected, which the probe records as SecureChannelFailure.
            CheckResult tls = NetworkProbes.Https(Url, true, CancellationToken.None, 5000, Proxy("HTTP/1.1 200 Connection established\r\n\r\nHTTP/1.1 200 OK\r\n\r\n"));
            Assert.Equal("SecureChannelFailure", tls.Data["network_error"]);
            // The tunnel opens but nothing follows, and the 300 ms limit turns that silence into
            // Timeout.
            CheckResult silent = NetworkProbes.Https(Url, true, CancellationToken.None, 300, Proxy("HTTP/1.1 200 Connection established\r\n\r\n"));
            Assert.Equal("Timeout", silent.Data["network_error"]);
            // A failed probe records only its network_error and no other data.
            Assert.True(silent.Data.Count == 1 && tls.Data.Count == 1);
        }

        [Fact]
        public void DnsAndTcpNameTheirFailure()
        {
            // Names under .invalid are reserved and never resolve, so the lookup fails without
            // relying on any outside DNS.
            CheckResult dns = Worker.Run(new ProbeJob { Id = "dns", Target = "name.invalid" }, CancellationToken.None, 5000);
            Assert.Equal("error", dns.Status);
            Assert.Equal("NameResolutionFailure", dns.Data["network_error"]);
            CheckResult tcp = Worker.Run(new ProbeJob { Id = "tcp", Target = "localhost" }, CancellationToken.None, 5000);
            Assert.Equal("error", tcp.Status);
            Assert.Equal("ConnectFailure", tcp.Data["network_error"]);
            CancellationTokenSource cancel = new CancellationTokenSource();
            cancel.Cancel();
            // With the token already cancelled, the probe reports "cancelled" instead of a network
            // result.
            Assert.Equal("cancelled", Worker.Run(new ProbeJob { Id = "dns", Target = "localhost" }, cancel.Token, 5000).Status);
        }
    }
}
