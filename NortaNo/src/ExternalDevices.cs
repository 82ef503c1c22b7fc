/*
 * Turns race state into text for a TAG Heuer HL950/HL990 scoreboard and sends it over a serial
 * port, and provides a window that echoes received USB frames. DefaultDisplay picks a heat and
 * maps its status to panel text plus a status label. TagDisplayProtocol checks and frames that
 * text. TagSerialOutput hands frames to one background writer that keeps only the newest pending
 * frame. DefaultDisplay keeps its chosen heat for as long as callers pass the same Race instance.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;

namespace NortaNo;

public interface ILivePushTransport
{
    Task PushAsync(LiveSnapshot snapshot, CancellationToken cancellation);
}

// ---- TAG Heuer HL950/HL990 display protocol -------------------------------------------------
// STX, two-character prefix, eight-character field, LF, USB CDC at 9600 bit/s.
public static class TagDisplayProtocol
{
    public const string Model = "TAG HEUER HL950 - HL990";
    public const int BaudRate = 9600;
    public const int Width = 8;
    const string Charset = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789/\\()':.* -+abcdefghijklmnopqrstuvwxyz";

    /// <summary>
    /// Rejects text longer than eight characters or containing anything outside Charset, then pads
    /// it with spaces. For example "42" becomes STX, "13", "42", six spaces and LF, which is 12
    /// bytes.
    /// </summary>
    public static byte[] Frame(string text)
    {
        if (text.Length > Width || text.Any(c => !Charset.Contains(c)))
            throw new ArgumentException("Texte incompatible avec le panneau.");
        return System.Text.Encoding.ASCII.GetBytes("\u000213" + text.PadRight(Width) + "\n");
    }

    /// <summary>
    /// Truncates to hundredths without rounding. For example 83.456 gives cs 8345 and m 1, so the
    /// result is "1:23.45". 9.5 gives "09.50". Negative values or 6000 s and above give dashes.
    /// </summary>
    public static string Time(decimal seconds)
    {
        if (seconds < 0 || seconds >= 6000) return "--------";
        long cs = (long)decimal.Truncate(seconds * 100), m = cs / 6000;
        string rest = (cs / 100 % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "." +
            (cs % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        return m == 0 ? rest : m.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + rest;
    }
}
public sealed record DisplayContent(string Text, string Status);
public sealed class DefaultDisplay
{
    /// <summary>
    /// testStart is the clock value when the test began. source is the Race instance the target was
    /// last chosen for.
    /// </summary>
    decimal testStart; Race? source;
    public string? TargetId { get; private set; }
    public bool Testing { get; private set; }
    /// <summary>
    /// Pins a run id. Because source is set here too, Content keeps this target while the same race
    /// object is passed.
    /// </summary>
    public void Track(Race race, string runId) { source = race; TargetId = runId; }
    public void StartTest(decimal monotonicSeconds) { Testing = true; testStart = monotonicSeconds; }
    public void StopTest() { Testing = false; }
    public DisplayContent Content(Race race, decimal monotonicSeconds, Func<Heat, decimal?> elapsed)
    {
        // Only a different Race instance triggers reselection. The last running heat wins, then
        // the last armed, then the last finished; if there is none, the target is null.
        if (!ReferenceEquals(source, race))
        {
            source = race;
            TargetId = (race.Heats.LastOrDefault(h => h.Status == "running") ??
                race.Heats.LastOrDefault(h => h.Status == "armed") ?? race.Heats.LastOrDefault(h => h.Status == "finished"))?.Id;
        }
        if (Testing)
            return new(Math.Floor(Math.Max(0, monotonicSeconds - testStart)) % 2 == 0 ? "111111" : "222222", "Test panneau");
        var heat = race.Heats.FirstOrDefault(h => h.Id == TargetId);
        if (heat is null || heat.Status == "void") return new("", "En attente d’un concurrent");
        if (heat.Status == "armed")
        {
            string bib = race.People.FirstOrDefault(p => p.Id == heat.PersonId)?.Number.Trim() ?? "";
            // Frame is used here only as a check. A bib the panel cannot show becomes dashes.
            try { TagDisplayProtocol.Frame(bib); return new(bib, "Numéro"); }
            catch (ArgumentException) { return new("--------", "Numéro incompatible avec le panneau"); }
        }
        if (heat.Status == "running")
        {
            decimal? value = elapsed(heat);
            return value is null ? new("REPRISE", "Horloge indisponible après reprise") : new(TagDisplayProtocol.Time(value.Value), "En piste");
        }
        if (heat.Status == "finished")
            return new(heat.Raw is null ? "--------" : TagDisplayProtocol.Time(heat.Raw.Value), "Temps net");
        // DNS, DNF and DSQ fit the charset and width, so they are shown as is. Any other status
        // shows dashes.
        return new(heat.Status is "DNS" or "DNF" or "DSQ" ? heat.Status : "--------", "État");
    }
}
public interface IDisplayOutput : IDisposable
{
    string? Error { get; }
    void Send(byte[] frame);
}
// One serial writer owns the kernel CDC buffer; a display must never stall timing hardware.
public sealed class TagSerialOutput : IDisplayOutput
{
    readonly SerialPort port;
    /// <summary>
    /// With capacity one and DropOldest, Send never blocks. A frame sent while another is still
    /// waiting replaces it.
    /// </summary>
    readonly System.Threading.Channels.Channel<byte[]> frames = System.Threading.Channels.Channel.CreateBounded<byte[]>(
        new System.Threading.Channels.BoundedChannelOptions(1) { FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest, SingleReader = true });
    readonly CancellationTokenSource stop = new();
    readonly Task writing; string? error; int disposed;
    public string? Error => Volatile.Read(ref error);
    public TagSerialOutput(string name, int baudRate = TagDisplayProtocol.BaudRate)
    {
        // Each blocking write is limited to 250 ms. A timeout ends the writer loop and is stored
        // in Error.
        port = new SerialPort(name, baudRate, Parity.None, 8, StopBits.One) { Handshake = Handshake.None, WriteTimeout = 250 };
        // If Open fails, the port is released before the exception is rethrown.
        try { port.Open(); writing = Task.Run(Write); }
        catch { port.Dispose(); throw; }
    }
    public void Send(byte[] frame) { if (Volatile.Read(ref disposed) == 0) frames.Writer.TryWrite(frame); }
    async Task Write()
    {
        // Any caught exception ends the loop for good. Later Send calls still queue frames, but
        // nothing writes them.
        try { await foreach (var frame in frames.Reader.ReadAllAsync(stop.Token)) port.Write(frame, 0, frame.Length); }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        { if (!stop.IsCancellationRequested) Volatile.Write(ref error, ex.Message); }
    }
    public void Dispose()
    {
        // Only the first Dispose call does any work.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel(); frames.Writer.TryComplete();
        try { port.Dispose(); } catch (IOException) { }
        // The token source is disposed only after the writer task ends, so the loop never sees a
        // disposed source.
        writing.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
    }
}
public sealed class UsbTestWindow : Form
{
    readonly TextBox frames;
    readonly Queue<string> lines = [];
    public string FrameText => frames.Text;
    public int BufferedLines => lines.Count;
    public UsbTestWindow(string device, IEnumerable<string> previous)
    {
        frames = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, Font = new("Consolas", 11) };
        Text = "TEST — " + device; Width = 950; Height = 520; StartPosition = FormStartPosition.CenterScreen;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 47, Padding = new(5) };
        var clear = new Button { Text = Language.T("Effacer"), AutoSize = true };
        clear.Click += (_, _) => { lines.Clear(); frames.Clear(); };
        bar.Controls.Add(clear);
        Controls.Add(frames); Controls.Add(bar);
        Controls.Add(new Label { Text = Language.T("Trames USB reçues. Les impulsions restent actives dans le chronométrage."), Dock = DockStyle.Bottom, Height = 48, Padding = new(10) });
        Appearance.Apply(this);
        // Replays earlier lines through the same 500-line cap.
        foreach (var line in previous) Append(line);
    }
    public void Append(string line)
    {
        // Drops the oldest lines beyond 500, rewrites the whole box, and scrolls to the newest
        // line.
        lines.Enqueue(line); while (lines.Count > 500) lines.Dequeue();
        frames.Lines = lines.ToArray(); frames.SelectionStart = frames.TextLength; frames.ScrollToCaret();
    }
}
