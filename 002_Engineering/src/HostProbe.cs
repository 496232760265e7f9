/*
 * Checks whether an IPv4 host serves TLS with a certificate whose SHA-256 hash matches a pinned
 * value, and whether a TCP port accepts connections. Probe connects under a linked timeout that
 * closes the socket when it fires. It then does a TLS 1.2 handshake checked by TrustedCertificate,
 * sends an HTTP HEAD and accepts a reply whose first 12 bytes form a status line. Failures come
 * back as reason codes instead of exceptions.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class HostProbe {
  internal sealed class Outcome { internal bool Ok; internal string Reason = ""; }

  /// <summary>
  /// Pins the exact certificate rather than its chain. Only the unavailable-certificate and
  /// name-mismatch errors are rejected, so chain errors do not matter. The lowercase hex of the DER
  /// hash must equal expected, and now must fall within the certificate's validity window.
  /// </summary>
  internal static bool TrustedCertificate(X509Certificate certificate, SslPolicyErrors errors, string expected, DateTime now) {
    if (certificate == null || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0) return false;
    using (var parsed = new X509Certificate2(certificate)) {
      byte[] hash;
      using (var sha = SHA256.Create()) hash = sha.ComputeHash(parsed.RawData);
      string actual = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
      return string.Equals(actual, expected, StringComparison.Ordinal) && parsed.NotBefore.ToUniversalTime() <= now && parsed.NotAfter.ToUniversalTime() > now;
    }
  }

  internal static async Task<Outcome> Probe(string host, int port, string pinnedSha256, int timeoutMs, CancellationToken cancellation) {
    System.Net.IPAddress ip;
    // Only an IPv4 literal passes, so DNS names are rejected. The pin must be 64 lowercase hex
    // characters, the same form TrustedCertificate produces.
    if (!System.Net.IPAddress.TryParse(host, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || port < 1 || port > 65535 || timeoutMs < 1 || timeoutMs > 10000 || pinnedSha256 == null || !Regex.IsMatch(pinnedSha256, "^[0-9a-f]{64}$")) {
      return new Outcome { Reason = "PROBE_INPUT_INVALID" };
    }
    if (cancellation.IsCancellationRequested) return new Outcome { Reason = "PROBE_CANCELLED" };
    bool certificateRejected = false;
    RemoteCertificateValidationCallback validate = (sender, cert, chain, errors) => {
      bool ok = TrustedCertificate(cert, errors, pinnedSha256, DateTime.UtcNow);
      // Lets the catch block report a rejected pin as PROBE_TLS_UNAUTHENTICATED, whatever
      // exception the handshake then raises.
      if (!ok) certificateRejected = true;
      return ok;
    };
    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
    using (var client = new TcpClient()) {
      timeout.CancelAfter(timeoutMs);
      var whole = timeout.Token;
      // Closing the client aborts a pending connect, handshake or read, because those calls get no
      // token. The checks after each await turn this into a cancellation.
      using (whole.Register(() => { try { client.Close(); } catch (ObjectDisposedException) { } })) {
        try {
          await client.ConnectAsync(ip, port).ConfigureAwait(false);
          whole.ThrowIfCancellationRequested();
          using (var tls = new SslStream(client.GetStream(), false, validate)) {
            await tls.AuthenticateAsClientAsync(host, new X509CertificateCollection(), System.Security.Authentication.SslProtocols.Tls12, false).ConfigureAwait(false);
            whole.ThrowIfCancellationRequested();
            if (!tls.IsAuthenticated || !tls.IsEncrypted) return new Outcome { Reason = "PROBE_TLS_UNAUTHENTICATED" };
            byte[] request = System.Text.Encoding.ASCII.GetBytes("HEAD / HTTP/1.0\r\nHost: " + host + ":" + port + "\r\nConnection: close\r\n\r\n");
            await tls.WriteAsync(request, 0, request.Length).ConfigureAwait(false);
            whole.ThrowIfCancellationRequested();
            var buffer = new byte[12];
            int offset = 0;
            // A read can return fewer bytes than requested, so this loops until 12 bytes arrive or
            // the stream ends. For example, "HTTP/1.1 200" fills the buffer exactly.
            while (offset < buffer.Length) {
              int read = await tls.ReadAsync(buffer, offset, buffer.Length - offset).ConfigureAwait(false);
              whole.ThrowIfCancellationRequested();
              if (read == 0) break;
              offset += read;
            }
            string head = System.Text.Encoding.ASCII.GetString(buffer, 0, offset);
            if (offset < 12 || !Regex.IsMatch(head, "^HTTP/1\\.[01] [1-5][0-9][0-9]")) return new Outcome { Reason = "PROBE_RESPONSE_INVALID" };
            return new Outcome { Ok = true };
          }
        } catch (Exception exception) {
          // The caller's token is checked first because cancelling it also cancels the linked
          // timeout source.
          if (cancellation.IsCancellationRequested) return new Outcome { Reason = "PROBE_CANCELLED" };
          if (timeout.IsCancellationRequested) return new Outcome { Reason = "PROBE_TIMEOUT" };
          if (certificateRejected || exception is System.Security.Authentication.AuthenticationException) return new Outcome { Reason = "PROBE_TLS_UNAUTHENTICATED" };
          return new Outcome { Reason = "PROBE_UNREACHABLE" };
        }
      }
    }
  }

  internal static async Task<bool> AuthorityReachable(string host, int port, int timeoutMs, CancellationToken cancellation) {
    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
    using (var client = new TcpClient()) {
      timeout.CancelAfter(timeoutMs);
      var whole = timeout.Token;
      using (whole.Register(() => { try { client.Close(); } catch (ObjectDisposedException) { } })) {
        try {
          await client.ConnectAsync(host, port).ConfigureAwait(false);
          // A connect that completes after the timeout has fired still counts as unreachable.
          return !timeout.IsCancellationRequested;
        } catch {
          return false;
        }
      }
    }
  }
}
