/*
 * Checks that a licence is refused in two ways: by logging in against a local Python licence
 * server script, and by handing a lease a payload signed with a freshly made key rather than the
 * one the client holds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace NortaNo.Tests;

public class LicenceTests
{
    [Fact]
    public async Task LoginAgainstTheStandInIsRefusedAndLeavesNoLease()
    {
        // Binding to port 0 lets the system pick a free port, which is released at once so the
        // server script can listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Support.Repo, "stubs", "license-server", "license_server.py")}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            // Blocks until the script has written its first line of output, before the client is
            // pointed at the port.
            server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("PELDEVIK_LICENSE_URL", $"http://127.0.0.1:{port}/");
            var client = new LicenseClient();
            await client.Login("pilote@example.org", "secret");
            Assert.False(client.Lease.Valid);
            Assert.False(client.Busy);
            Assert.Equal("Licence refusée par le serveur de test.", client.Message);
        }
        finally { server.Kill(); Environment.SetEnvironmentVariable("PELDEVIK_LICENSE_URL", null); }
    }

    [Fact]
    public void LeaseWhoseSignatureDoesNotVerifyIsRefused()
    {
        // Uses reflection to find the single private static string field of LicenseClient that
        // holds a PEM public key. Single throws if there is none or more than one.
        var pem = (string)typeof(LicenseClient).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Single(f => f.FieldType == typeof(string) && ((string)f.GetValue(null)!).Contains("PUBLIC KEY")).GetValue(null)!;
        var payload = Encoding.UTF8.GetBytes("{\"product\":\"PELDEVIK ATTACK\",\"deviceId\":\"pc\",\"nonce\":\"n\",\"email\":\"a@b.c\",\"issuedAt\":1,\"expiresAt\":3600}");
        using var other = RSA.Create(2048);
        var signature = other.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var lease = new LicenseLease();
        Assert.Throws<CryptographicException>(() => lease.Accept(Convert.ToBase64String(payload), Convert.ToBase64String(signature), pem, "pc", "n"));
        Assert.False(lease.Valid);
    }
}
