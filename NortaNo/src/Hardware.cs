/*
 * Connects to timing hardware through either a USB bridge process or a TCP socket and hands each
 * received text line to a callback. Status messages prefixed with "!" report errors and
 * disconnection. Usb and Tcp each call Dispose first, so only one connection is active at a time
 * and the object can be reused.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace NortaNo;

public sealed class Hardware : IDisposable
{
    private Process? bridge;
    private TcpClient? tcp;
    private CancellationTokenSource? cancel;

    public void Usb(Action<string> receive)
    {
        Dispose();
        var path = Path.Combine(AppContext.BaseDirectory, "usb", "TimyBridge.exe");
        if (!File.Exists(path)) throw new FileNotFoundException("Passerelle USB manquante", path);
        bridge = new Process
        {
            StartInfo = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(path)!
            },
            EnableRaisingEvents = true,
        };
        // Stdout lines pass through unchanged; stderr lines are prefixed "!ERROR " and process
        // exit reports "!USB STOPPED".
        bridge.OutputDataReceived += (_, e) => { if (e.Data is not null) receive(e.Data); };
        bridge.ErrorDataReceived += (_, e) => { if (e.Data is not null) receive("!ERROR " + e.Data); };
        bridge.Exited += (_, _) => receive("!USB STOPPED");
        bridge.Start(); bridge.BeginOutputReadLine(); bridge.BeginErrorReadLine();
    }

    public async Task Tcp(string host, int port, Action<string> receive)
    {
        Dispose();
        tcp = new TcpClient();
        cancel = new CancellationTokenSource();
        var ct = cancel.Token;
        // Returns once connected; reading continues in a background task that calls receive from a
        // pool thread.
        await tcp.ConnectAsync(host, port, ct);
        var stream = tcp.GetStream();
        _ = Task.Run(async () =>
        {
            byte[] bytes = new byte[2048];
            StringBuilder buffer = new();
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    int n = await stream.ReadAsync(bytes, ct);
                    // A read of zero bytes means the peer closed; any unterminated partial line is
                    // dropped.
                    if (n is 0) break;
                    for (int i = 0; i < n; i++)
                    {
                        // Each byte becomes the char with the same code 0–255. CR or LF ends a
                        // line, and empty lines are skipped.
                        char c = (char)bytes[i];
                        if (c is '\n' or '\r')
                        {
                            if (buffer.Length > 0) { receive(buffer.ToString()); buffer.Clear(); }
                        }
                        else
                        {
                            buffer.Append(c);
                            // A line longer than 8192 characters is discarded to bound memory.
                            if (buffer.Length > 8192) { buffer.Clear(); receive("!ERROR frame too long"); }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { receive("!ERROR " + exception.Message); }
            finally { receive("!TCP DISCONNECTED"); }
        }, ct);
    }

    public void Dispose()
    {
        // Cancelling ends the reader loop, which still reports "!TCP DISCONNECTED" on its way out.
        cancel?.Cancel();
        tcp?.Dispose();
        tcp = null;
        if (bridge is not null)
        {
            // Asks the bridge to quit through stdin; errors from a process that already exited or
            // closed its pipe are ignored.
            try { if (!bridge.HasExited) bridge.StandardInput.WriteLine("QUIT"); }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            bridge.Dispose(); bridge = null;
        }
    }
}
