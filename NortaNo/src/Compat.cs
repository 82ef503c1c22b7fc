using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace NortaNo;

/// <summary>
/// Members the program calls that .NET Framework 4.8 (and Polyfill) lacks.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class Compat
{
    extension(Environment)
    {
        /// <summary>Milliseconds from a monotonic counter that does not wrap.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken cancellation)
    {
        // This AcceptTcpClientAsync overload takes no token, so cancelling stops the listener,
        // which makes the pending accept fail.
        using (cancellation.Register(listener.Stop))
        {
            // Only the failures that follow a cancellation become OperationCanceledException. Any
            // other failure propagates unchanged.
            try { return await listener.AcceptTcpClientAsync(); }
            catch (Exception error) when (cancellation.IsCancellationRequested && error is ObjectDisposedException or SocketException or InvalidOperationException)
            { throw new OperationCanceledException(cancellation); }
        }
    }

    public static async IAsyncEnumerable<T> ReadAllAsync<T>(this ChannelReader<T> reader, [EnumeratorCancellation] CancellationToken cancellation = default)
    {
        // The outer loop ends once the channel completes. The inner loop drains every buffered
        // item before waiting again.
        while (await reader.WaitToReadAsync(cancellation))
            while (reader.TryRead(out var item)) yield return item;
    }

    /// <summary>
    /// Imports an RSA public key in PEM form: "PUBLIC KEY" (SubjectPublicKeyInfo) or "RSA PUBLIC KEY" (PKCS#1).
    /// </summary>
    public static void ImportFromPem(this RSA rsa, string pem)
    {
        var spki = pem.Contains("-----BEGIN PUBLIC KEY-----");
        var body = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
        var der = Convert.FromBase64String(body);
        var at = 0;
        if (spki)
        {
            // A SubjectPublicKeyInfo wraps the PKCS#1 key. Only the wrapper is skipped here, and
            // the same RSAPublicKey parse follows for both forms.
            Enter(der, ref at, 0x30);                 // SubjectPublicKeyInfo
            var algorithm = Enter(der, ref at, 0x30); at += algorithm; // AlgorithmIdentifier
            // The skipped byte is the BIT STRING's unused-bits count, which comes before the
            // RSAPublicKey sequence.
            Enter(der, ref at, 0x03); at++;           // BIT STRING, no unused bits
        }
        Enter(der, ref at, 0x30);                     // RSAPublicKey
        var modulus = Integer(der, ref at);
        var exponent = Integer(der, ref at);
        rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
    }

    static int Enter(byte[] der, ref int at, byte tag)
    {
        if (at >= der.Length || der[at++] != tag) throw new CryptographicException("PEM invalide.");
        int length = der[at++];
        // Above 0x80, the low 7 bits give the count of length bytes that follow. Example: 82 01 0F
        // is a length of 271.
        if (length > 0x80)
        {
            var count = length & 0x7f; length = 0;
            for (var i = 0; i < count; i++) length = length << 8 | der[at++];
        }
        // Rejects a length that would run past the end of the DER.
        if (at + length > der.Length) throw new CryptographicException("PEM invalide.");
        return length;
    }

    static byte[] Integer(byte[] der, ref int at)
    {
        var length = Enter(der, ref at, 0x02);
        // Drops leading zero bytes that only carry the sign but always keeps the last byte.
        // Example: 00 C1 05 becomes C1 05.
        var value = der.Skip(at).Take(length).SkipWhile((b, i) => b == 0 && i < length - 1).ToArray();
        at += length;
        return value;
    }
}
