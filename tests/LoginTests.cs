/*
 * Tests the login-side checks: reading the pinned business endpoint file, the certificate-pinned
 * host probe, the steps needed to prove the relay path, DER and base64url encoding of the device
 * proof, and the account store round trip. The probe test runs a loopback TLS server that serves
 * exactly two connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Engineering.PersonalVpn;
using Xunit;

namespace Engineering.Tests {
    public class LoginTests {
        [Fact]
        public void PinnedEndpointReadsOnlyTheShippedFile() {
            // Reads the file copied next to the test binaries; host, port and certificate hash
            // must equal the shipped values.
            var endpoint = PinnedBusinessEndpoint.Read(AppDomain.CurrentDomain.BaseDirectory);
            Assert.Equal("10.144.144.1", endpoint.Host);
            Assert.Equal(19845, endpoint.Port);
            Assert.Equal("8ec2ce3602a1deba8e1d2667c00232c7da0562144fdf94e48202405dbc4754e8", endpoint.CertificateSha256);
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try {
                Assert.Equal("BUSINESS_INPUT_MISSING", Assert.Throws<InvalidOperationException>(() => PinnedBusinessEndpoint.Read(dir)).Message);
                byte[] bytes = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PinnedBusinessEndpoint.FileName));
                // Flipping one bit of byte 20 must fail the hash check. This shows the file is
                // checked against a fixed hash, not only parsed.
                bytes[20] ^= 1;
                File.WriteAllBytes(Path.Combine(dir, PinnedBusinessEndpoint.FileName), bytes);
                Assert.Equal("BUSINESS_INPUT_HASH", Assert.Throws<InvalidOperationException>(() => PinnedBusinessEndpoint.Read(dir)).Message);
            } finally { Directory.Delete(dir, true); }
        }

        static Task<HostProbe.Outcome> Probe(string host, int port, string pin, int timeout = 5000) {
            return HostProbe.Probe(host, port, pin, timeout, CancellationToken.None);
        }

        [Fact]
        public async Task HostProbeTrustsOnlyThePinnedCertificate() {
            var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "probe-host.pfx"), "probe-host");
            string pin;
            // The pin is the lowercase hex SHA-256 of the certificate's raw DER bytes.
            using (var sha = SHA256.Create()) pin = BitConverter.ToString(sha.ComputeHash(certificate.RawData)).Replace("-", "").ToLowerInvariant();
            var host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            int port = ((IPEndPoint)host.LocalEndpoint).Port;
            // Serves exactly two connections, one for the correct pin and one for the wrong pin.
            // Errors are swallowed so the refused handshake does not fault the task awaited later.
            var serving = Task.Run(async () => {
                for (int i = 0; i < 2; i++)
                    using (var client = await host.AcceptTcpClientAsync())
                    using (var tls = new SslStream(client.GetStream())) {
                        try {
                            await tls.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
                            await tls.ReadAsync(new byte[512], 0, 512);
                            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n");
                            await tls.WriteAsync(answer, 0, answer.Length);
                        } catch (Exception) { }
                    }
            });
            Assert.True((await Probe("127.0.0.1", port, pin)).Ok);
            // An all-zero pin fails with an unauthenticated-TLS reason, not an unreachable one.
            Assert.Equal("PROBE_TLS_UNAUTHENTICATED", (await Probe("127.0.0.1", port, new string('0', 64))).Reason);
            await serving;
            host.Stop();
            // With the listener stopped, the same probe reports unreachable.
            Assert.Equal("PROBE_UNREACHABLE", (await Probe("127.0.0.1", port, pin)).Reason);
            // A host name instead of an IP literal is refused before connecting.
            Assert.Equal("PROBE_INPUT_INVALID", (await Probe("localhost", port, pin)).Reason);
            // An uppercase pin is refused as invalid input, so pins must be lowercase.
            Assert.Equal("PROBE_INPUT_INVALID", (await Probe("127.0.0.1", port, pin.ToUpperInvariant())).Reason);
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try {
                // This listener never accepts or handshakes, so the probe runs out its 400 ms and
                // reports a timeout.
                Assert.Equal("PROBE_TIMEOUT", (await Probe("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, pin, 400)).Reason);
            } finally { silent.Stop(); }
        }

        [Fact]
        public async Task RelayProofNeedsEveryCheck() {
            Func<Task<HostProbe.Outcome>> ok = () => Task.FromResult(new HostProbe.Outcome { Ok = true });
            Func<Task<bool>> yes = () => Task.FromResult(true), no = () => Task.FromResult(false);
            bool probed = false;
            // When the first check fails, the probe delegate is never called.
            Assert.False(await TrustedRelayPath.Prove(no, () => { probed = true; return ok(); }, yes));
            Assert.False(probed);
            Assert.False(await TrustedRelayPath.Prove(yes, ok, no));
            Assert.True(await TrustedRelayPath.Prove(yes, ok, yes));
            // A certificate rejection is thrown as its own VpnError instead of returning false.
            var rejected = await Assert.ThrowsAsync<VpnError>(() => TrustedRelayPath.Prove(yes, () => Task.FromResult(new HostProbe.Outcome { Reason = "PROBE_TLS_UNAUTHENTICATED" }), yes));
            Assert.Equal("PRIVATE_HOST_CERTIFICATE_REJECTED", rejected.Code);
        }

        [Fact]
        public void DeviceProofIsEncodedForTheServer() {
            // Builds a 64-byte r||s pair. r begins 00 9A; because 9A has its high bit set, the
            // zero byte stays as the sign pad in the DER INTEGER.
            byte[] ieee = new byte[64];
            ieee[1] = 0x9A;
            for (int i = 2; i < 32; i++) ieee[i] = 0x11;
            for (int i = 32; i < 64; i++) ieee[i] = 0x01;
            // The expected output is SEQUENCE 0x44 = 68 bytes, made of two INTEGERs of 0x20 = 32
            // content bytes each.
            byte[] expected = new byte[] { 0x30, 0x44, 0x02, 0x20, 0x00, 0x9A }.Concat(Enumerable.Repeat((byte)0x11, 30))
                .Concat(new byte[] { 0x02, 0x20 }).Concat(Enumerable.Repeat((byte)0x01, 32)).ToArray();
            Assert.Equal(expected, Protocol.DerSignature(ieee));
            // Any length other than 64 is refused.
            Assert.Equal("PROOF_INVALID", Assert.Throws<VpnError>(() => Protocol.DerSignature(new byte[63])).Code);
            // Base64url without padding: FB FF is "+/8=" in standard base64 and becomes "-_8".
            Assert.Equal("-_8", Protocol.B64(new byte[] { 0xFB, 0xFF }));
        }

        [Fact]
        public void AccountStoreRoundTripsAndClears() {
            var store = new SecureAccountStore();
            store.Save(new Dictionary<string, object> { { "username", "zhang.san" }, { "logoutPending", true } });
            var saved = store.Load();
            Assert.Equal("zhang.san", Protocol.Str(saved, "username"));
            Assert.True(Protocol.Flag(saved, "logoutPending"));
            store.Clear();
            Assert.Null(store.Load());
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EngineeringPersonalVPN");
            // After Clear, the store's folder under local application data holds no files.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
