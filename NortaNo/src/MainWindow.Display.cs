using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;

namespace NortaNo;

public partial class MainWindow : Form
{
    private Button displayConnect = null!;
    private Button displayDisconnect = null!;
    private Button displayTest = null!;
    private Button displayStopTest = null!;
    private IDisplayOutput? displayOutput;
    private decimal nextDisplay;
    private Button licenseConnect = null!, licenseLogout = null!, licenseRelease = null!;
    private bool testHarness;
    private bool previousLicense;
    private long nextLicenseRefresh;
    private LiveBroadcast? liveBroadcast;
    private DateTimeOffset nextLiveSnapshot;
    private Button resultFilterButton = null!;
    private bool rebuildingResults;
    private Button armButton = null!, disarmButton = null!;
    private SerialPort? serial;
    private readonly Dictionary<string, int> usbNumbers = new(StringComparer.OrdinalIgnoreCase);
    private int usbGeneration, usbNextNumber;
    private int mt1Generation;
    private bool updating, storageFailed;
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// This is a self-test of the display path against the real arming, timing and penalty code. It
    /// writes PASS/FAIL lines to a results file next to the executable and replaces the current
    /// race, storage path, clock and output factory.
    /// </summary>
    public void CaptureDisplayTest()
    {
        var checks = new List<string>();
        void Check(bool value, string label) => checks.Add((value ? "PASS" : "FAIL") + " - " + label);
        Check(Convert.ToHexString(TagDisplayProtocol.Frame("111111")) == "02313331313131313120200A",
            "THDIS08 exact bytes, line 1, brightness 3, STX/LF, eight positions");
        Check(TagDisplayProtocol.Time(59.999m) == "59.99" && TagDisplayProtocol.Time(60m) == "1:00.00"
            && TagDisplayProtocol.Time(75.5m) == "1:15.50", "Minute boundary and hundredths truncation");
        Check(TagDisplayProtocol.Time(5999.99m) == "99:59.99" && TagDisplayProtocol.Time(6000m) == "--------", "Display width limit");
        var rejected = false; try { TagDisplayProtocol.Frame("12\n34"); } catch (ArgumentException) { rejected = true; }
        Check(rejected, "Reject protocol control-character injection");
        Check(hardware.Checked && !hardware.Visible && hardware.Parent == null, "Hardware acquisition enabled by default and checkbox absent");

        // Isolated finish/drop test: display, arming and penalties must not change the timing clock.
        timer.Stop();
        hardwareChoicePersistence = false;
        // Session data goes to a throwaway file beside the executable, so the user's saved race is
        // not overwritten.
        path = Path.Combine(AppContext.BaseDirectory, "display-test-session.json");
        race = new Race();
        storageFailed = false;
        hardware.Checked = false; sameFinish.Checked = false;
        race.People = [new Person { Number = "12", Name = "Display Test", Category = "K1" },
            new Person { Number = "11", Name = "Next Driver", Category = "K1" }];
        RefreshAll();
        decimal synthetic = 10m;
        // The lambda reads the local variable, so each later change to synthetic moves the display
        // clock without any real waiting.
        displayClock = () => synthetic;
        var sink = new TestDisplayOutput();
        // Every connection in this test goes to the in-memory sink, which records frames instead
        // of opening a serial port.
        displayFactory = (_, _) => sink;
        displayModel.SelectedItem = "TAG HEUER HL950 - HL990";
        displayPort.Items.Add("COMTEST"); displayPort.SelectedItem = "COMTEST";
        ConnectDisplay(false);
        Check(sink.Text == "" && displayConnect is { Enabled: false }, "Connected idle board and control state");
        number.Text = "12"; category.SelectedItem = "K1"; FilterCandidates();
        Arm();
        var heat = race.Heats.Single();
        Check(sink.Text == "12", "Actual Arm hook sends competitor number");
        ReceiveFrame("0001 C0M 12:00:00.0000 00", true, "SIM", "");
        Check(heat.Status == "running" && sink.Text.StartsWith("00."), "Manual C0M starts actual timing and panel clock");
        // The heat's start stopwatch is backdated by 61.25 s. Running time is read from startedAt,
        // not from the synthetic clock.
        startedAt[heat.Id] = Stopwatch.GetTimestamp() - (long)(61.25 * Stopwatch.Frequency);
        synthetic += .2m; DisplayTick();
        Check(sink.Text.StartsWith("1:01."), "Running clock updates in minutes");

        displayTest.PerformClick();
        Check(sink.Text == "111111" && !displayTest.Enabled && displayStopTest.Enabled, "Test button starts first pattern");
        // 0.9 s after the test starts, even a forced tick must not send a new pattern. The next
        // step to 1.0 s must then switch it.
        var framesBeforeEarlyForced = sink.Frames.Count; synthetic += .9m; DisplayTick(force: true);
        Check(sink.Frames.Count == framesBeforeEarlyForced, "No repeated test transmission before one second, including forced refresh");
        synthetic += .1m; DisplayTick();
        Check(sink.Text == "222222", "Second pattern exactly one simulated second later");
        synthetic += 1m; DisplayTick();
        Check(sink.Text == "111111", "Test repeats every second");
        // The penalty is set before the finish so the check below can confirm the board shows the
        // net time without it. Here 75.5 s is shown as 1:15.50.
        heat.ExtraPenalty = 10m;
        ReceiveFrame("0001 C1M 12:01:15.5000 00", true, "SIM", "");
        Check(heat.Status == "finished" && sink.Text == "111111", "Finish received while test owns board");
        displayStopTest.PerformClick();
        Check(sink.Text == "1:15.50" && displayTest.Enabled && !displayStopTest.Enabled, "Stop test restores net arrival time, excluding penalty");
        synthetic += 10m; DisplayTick();
        Check(sink.Text == "1:15.50", "Arrival time held");
        heat.CorrectedSeconds = 74.25m; RefreshAll();
        Check(sink.Text == "1:14.25", "Manual net correction updates display");
        number.Text = "11"; FilterCandidates(); Arm();
        Check(sink.Text == "11", "Next arming replaces held time with next number");
        var cancelled = race.Heats.Last(); cancelled.Status = "void"; RefreshAll();
        Check(sink.Text == "", "Disarmed target clears board");

        // Removing the start timestamp mimics a heat restored from disk while running. There is no
        // stopwatch reference for it.
        display.Track(race, heat.Id); heat.Status = "running"; startedAt.Remove(heat.Id); DisplayTick(force: true);
        Check(sink.Text == "REPRISE", "Recovered running heat does not invent a stopwatch");
        // Setting an error on the sink mimics a cable fault. The next tick should dispose the
        // output and leave the heat running.
        sink.Error = "Disconnected test cable"; DisplayTick(force: true);
        Check(displayOutput == null && sink.Disposed && heat.Status == "running", "Serial fault disconnects output without stopping race");

        // A new competitor's finish must not steal the board from an already tracked arrival or another driver.
        heat.Status = "finished";
        // A fresh display model is used so tracking starts from a clean state, separate from the
        // disconnected one above.
        var freshDisplay = new DefaultDisplay();
        freshDisplay.Track(race, cancelled.Id); cancelled.Status = "armed"; heat.Status = "finished";
        Check(freshDisplay.Content(race, 0, _ => 0).Text == "11", "Another driver's finish does not steal tracked competitor");
        race.People[1].Number = "123456789";
        Check(freshDisplay.Content(race, 0, _ => 0).Text == "--------", "Oversized number safely marked");
        Check(freshDisplay.Content(new Race(), 0, _ => 0).Text == "", "New event clears previous target");

        // D-LINE exact frame assertions through the same concrete display model as production.
        string Alge(string value, string state) => System.Text.Encoding.ASCII.GetString(DLineDisplayProtocol.Frame(new DisplayContent(value, state)));
        cancelled.Status = "void";
        // Screenshots of the settings tab are saved next to the results file for visual
        // inspection.
        tabs.SelectedTab = tabs.TabPages["Settings"]; Application.DoEvents();
        using var screenshot = new Bitmap(Width, Height); DrawToBitmap(screenshot, new Rectangle(0, 0, Width, Height));
        screenshot.Save(Path.Combine(AppContext.BaseDirectory, "display-settings.png"));

        // Manual timing hook owns the selected physical clock for its entire heat.  In particular, C1
        // may be the same physical sensor as C0, but manual start/finish never maps to C0.
        hardware.Checked = true; sameFinish.Checked = false;
        // Start and finish are set up on different devices and channels, so the manual pulses have
        // to keep each signal on its own clock.
        startDevice.SelectedItem = "T1"; startChannel.SelectedItem = "C0";
        finishDevice.SelectedItem = "T2"; finishChannel.SelectedItem = "C1";
        race = new Race { People = [new Person { Number = "21", Name = "Manual PC", Category = "K1" }] };
        RefreshAll(); number.Text = "21"; FilterCandidates(); Arm();
        var manualHeat = race.Heats.Single(); ManualPulse("c0");
        Check(manualHeat.Status == "running" && manualHeat.StartSignal is { Manual: true, Clock: "T1", DeviceId: "PC MANUAL" } && !manualHeat.Simulation,
            "C0 Manual starts real heat with explicit PC provenance");
        ReceiveFrame("0001 C1M " + TimeSpan.FromSeconds((double)(manualHeat.Start!.Value + 2m))
            .ToString(@"hh\:mm\:ss\.ffff") + " 00", false, "T2", "physical-test");
        Check(manualHeat.Status == "finished" && Math.Abs(manualHeat.Raw!.Value - 2m) < .001m,
            "Physical arrival accepted after PC manual start");
        // A second heat with lap 2 checks that a manual C1 finishes on the finish clock, not the
        // start clock.
        lap.Value = 2m; Arm(); ManualPulse("c0"); ManualPulse("c1");
        var manualArrival = race.Heats.Last();
        Check(manualArrival.Status == "finished" && manualArrival.FinishSignal is { Manual: true, Clock: "T2", DeviceId: "PC MANUAL" },
            "C1 Manual uses finish chronometer and records manual arrival");

        // With a shared finish, only C0 pulses count. The first one starts the heat and the second
        // one finishes it.
        sameFinish.Checked = true;
        race = new Race { People = [new Person { Number = "22", Name = "Shared C0", Category = "K1" }] };
        RefreshAll(); number.Text = "22"; FilterCandidates(); lap.Value = 1; Arm();
        ManualPulse("c0"); var firstImpulse = race.Heats.Single(); ManualPulse("c1");
        Check(firstImpulse.Status == "running", "C1 is not remapped to C0 on shared input");
        ManualPulse("c0");
        Check(firstImpulse.Status == "finished", "Shared C0: first manual impulse starts, second finishes");
        Check(displayModel.Items[0]?.ToString() == "ALGE D-LINE" && displayModel.Items[1]?.ToString() == "TAG HEUER HL950 - HL990", "D-LINE first and TAG retained second");
        Check(Alge("111111", "Test panneau") == "   C    00:11 11 11   \r", "D-LINE exact 23-byte test packet and CR without LF");
        Check(Alge("12", "Numéro")[11..19] == "      12", "D-LINE bib right aligned without punctuation");
        Check(Alge("59.99", "En piste")[11..19] == "   59.99" && Alge("1:00.00", "En piste")[11..19] == "01:00.00", "D-LINE minute boundary and mapped separators");
        Check(Alge("1:15.50", "Temps net")[3] == 'C' && Alge("1:15.50", "En piste")[3] == '.', "D-LINE running/final markers");
        Check(Alge("", "En attente d’un concurrent")[11..19] == "        " && Alge("1234567", "Numéro")[11..19] == "-- -- --", "D-LINE clear and oversized bib marker");
        displayModel.SelectedItem = "ALGE D-LINE";
        // This records the baud rate the connect path asks for, so the check can confirm the
        // serial setting used for D-LINE.
        var algeSink = new TestDisplayOutput(); int requestedBaud = 0; displayFactory = (_, baudRate) => { requestedBaud = baudRate; return algeSink; };
        synthetic = 100m; ConnectDisplay(true);
        Check(requestedBaud == 9600 && System.Text.Encoding.ASCII.GetString(algeSink.Frames.Last()) == Alge("111111", "Test panneau"),
            "D-LINE selected serial rate and actual test start");
        synthetic += 1m; DisplayTick();
        Check(System.Text.Encoding.ASCII.GetString(algeSink.Frames.Last()) == Alge("222222", "Test panneau"), "D-LINE alternating test second pattern");
        displayStopTest.PerformClick();
        // The held net time is expected in the TAG time format, which the D-LINE frame then maps
        // to its own layout.
        Check(System.Text.Encoding.ASCII.GetString(algeSink.Frames.Last()) == Alge(TagDisplayProtocol.Time(firstImpulse.Raw!.Value), "Temps net"),
            "D-LINE Stop test restores held net time");
        race = new Race { People = [new Person { Number = "31", Name = "ALGE Panel", Category = "K1" }] };
        RefreshAll(); number.Text = "31"; FilterCandidates(); Arm();
        Check(System.Text.Encoding.ASCII.GetString(algeSink.Frames.Last()) == Alge("31", "Numéro"), "D-LINE next arm displays number");
        ManualPulse("c0");
        Check(algeSink.Frames.Last()[3] == (byte)'.', "D-LINE starts running with actual manual event");
        ManualPulse("c0");
        Check(algeSink.Frames.Last()[3] == (byte)'C', "D-LINE arrival holds final packet");
        Application.DoEvents();
        DrawToBitmap(screenshot, new Rectangle(0, 0, Width, Height));
        screenshot.Save(Path.Combine(AppContext.BaseDirectory, "dline-settings.png"));
        DisconnectDisplay();
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "display-test-results.txt"), checks);
    }

    private void BuildDisplaySection(Func<string, int, Control[], GroupBox> section)
    {
        displayModel.DropDownStyle = ComboBoxStyle.DropDownList;
        displayModel.Items.AddRange([DLineDisplayProtocol.Model, TagDisplayProtocol.Model]);
        displayModel.SelectedIndex = 0; displayModel.Width = 275;
        var serialInfo = L("9600 · 8N1");
        var setup = B("Réglages D-LINE", ShowDLineSetup);
        displayModel.SelectedIndexChanged += (_, _) =>
        {
            var dline = displayModel.Text == DLineDisplayProtocol.Model;
            serialInfo.Text = dline ? "9600 · 8N1" : "9600 · 8N1";
            setup.Visible = dline;
        };
        FlowLayoutPanel modelRow = new() { Width = 1260, Height = 43, WrapContents = false };
        modelRow.Controls.AddRange([L("Modèle"), displayModel, L("Port COM"), displayPort,
            L("Par défaut — ligne 1"), serialInfo, setup]);
        displayConnect = B("Connecter panneau", () => ConnectDisplay(false));
        displayDisconnect = B("Déconnecter panneau", DisconnectDisplay);
        displayTest = B("Test panneau", () => {
            // With no board connected, the test goes through ConnectDisplay. That applies the
            // licence and selection checks and starts the test with the connection.
            if (displayOutput == null) { ConnectDisplay(true); return; }
            // The test pattern timing runs from displayClock, so the test harness can drive it
            // with its synthetic clock.
            display.StartTest(displayClock());
            DisplayTick(true); UpdateDisplayButtons();
        });
        displayStopTest = B("Stop test", () => {
            display.StopTest(); DisplayTick(true); UpdateDisplayButtons();
        });
        FlowLayoutPanel buttons = new() { Width = 1260, Height = 43, WrapContents = false };
        buttons.Controls.AddRange([displayConnect, displayDisconnect, displayTest, displayStopTest]);
        section("Panneaux d’affichage", 144, [modelRow, buttons, displayStatus]);
        UpdateDisplayButtons();
    }

    private void ShowDLineSetup()
    {
        using var dialog = new Form { Text = Language.T("Réglages D-LINE"), Width = 720, Height = 460,
            StartPosition = FormStartPosition.CenterParent };
        TextBox text = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
            Text = Language.T(DLineDisplayProtocol.Setup).Replace("\n", Environment.NewLine) };
        dialog.Controls.Add(text); Appearance.Apply(dialog); dialog.ShowDialog(this);
    }

    private void UpdateDisplayButtons()
    {
        // This can be called before BuildDisplaySection has created the buttons. In that case
        // there is nothing to update yet.
        if (displayConnect == null) return;
        var connected = displayOutput != null;
        displayConnect.Enabled = !connected; displayDisconnect.Enabled = connected;
        // The test button stays enabled while disconnected, because pressing it then connects and
        // starts the test in one step.
        displayTest.Enabled = !display.Testing; displayStopTest.Enabled = connected && display.Testing;
        // Model and port are locked while connected, so the frame format and the open port cannot
        // drift from connectedDisplayModel.
        displayModel.Enabled = displayPort.Enabled = !connected;
    }

    private void ConnectDisplay(bool test)
    {
        // The licence is checked before any port is opened. CheckLicenseLock depends on this
        // throwing InvalidOperationException.
        RequireLicense();
        if (displayModel.Text != TagDisplayProtocol.Model && displayModel.Text != DLineDisplayProtocol.Model)
            throw new InvalidOperationException("Sélectionner un modèle de panneau.");
        if (string.IsNullOrWhiteSpace(displayPort.Text))
            throw new InvalidOperationException("Sélectionner le port COM du panneau.");
        // The model is kept as it was at connect time. DisplayTick picks the frame format from
        // this value, not from the live combo box.
        connectedDisplayModel = displayModel.Text;
        // The factory can be replaced, so the tests can swap the serial port for an in-memory sink
        // with the same baud argument.
        displayOutput = displayFactory(displayPort.Text, connectedDisplayModel == DLineDisplayProtocol.Model ? DLineDisplayProtocol.BaudRate : TagDisplayProtocol.BaudRate);
        // This resets the duplicate check, so the first tick on a new connection always sends a
        // frame even if the content matches the last board.
        lastDisplayFrame = "";
        // Connecting without a test cancels any pattern left running from earlier, so the board
        // shows race content at once.
        if (test) display.StartTest(displayClock()); else display.StopTest();
        UpdateDisplayButtons();
        DisplayTick(true);
    }

    private void DisconnectDisplay()
    {
        // The field is cleared before Dispose, so any tick during disposal returns early instead
        // of using a disposed output.
        var output = displayOutput; displayOutput = null; output?.Dispose();
        display.StopTest(); lastDisplayFrame = ""; displayStatus.Text = Language.T("Panneau déconnecté");
        UpdateDisplayButtons();
    }

    /// <summary>
    /// Tracking a heat forces an immediate send, so arming and finishes show up without waiting for
    /// the 100 ms timer.
    /// </summary>
    private void DisplayTrack(Heat heat) { display.Track(race, heat.Id); DisplayTick(true); }

    private void DisplayTick(bool force = false)
    {
        if (displayOutput == null) return;
        var error = displayOutput.Error;
        // A send error seen here ends the connection. The race state is not touched, so timing
        // goes on without a board.
        if (error != null) { DisconnectDisplay(); displayStatus.Text = Language.F("Panneau : {0}", error); return; }
        var now = displayClock();
        // Event-driven updates stay immediate, while the timer refreshes the display at most every 100 ms.
        if (!force && now < nextDisplay) return;
        // Forced ticks also push the next timer deadline 100 ms ahead. This is why a forced
        // refresh does not cause an extra timed send right after it.
        nextDisplay = now + .1m;
        // Heats with no entry in startedAt get a null elapsed time. The display then shows a
        // recovery state instead of computing a running time.
        var content = display.Content(race, now, heat => startedAt.TryGetValue(heat.Id, out var start)
            ? (decimal)Stopwatch.GetElapsedTime(start).TotalSeconds : null);
        byte[] bytes = connectedDisplayModel == DLineDisplayProtocol.Model ? DLineDisplayProtocol.Frame(content)
            : TagDisplayProtocol.Frame(content.Text);
        var text = Convert.ToHexString(bytes);
        // Frames are compared by their hex text, so an unchanged frame is never sent again.
        // Clearing lastDisplayFrame therefore forces the next frame onto the wire.
        if (lastDisplayFrame != text) { displayOutput.Send(bytes); lastDisplayFrame = text; }
        displayStatus.Text = Language.F("Ligne 1 : {0} · {1}", content.Text, Language.T(content.Status));
    }

    /// <summary>
    /// This throws unless the licence lock holds. Settings groups must be disabled, and the manual
    /// pulse, arming and display connect must each fail with InvalidOperationException.
    /// </summary>
    public void CheckLicenseLock()
    {
        if (LicenseAllowed || licensedSettings.Count == 0 || licensedSettings.Any(g => g.Enabled) || tabs.TabPages["Settings"] == null)
            throw new Exception("License UI lock");
        var blocked = false; try { ManualPulse("c0"); } catch (InvalidOperationException) { blocked = true; }
        if (!blocked) throw new Exception("Manual pulse bypass");
        blocked = false; try { Arm(); } catch (InvalidOperationException) { blocked = true; }
        if (!blocked) throw new Exception("Arm bypass");
        blocked = false; try { ConnectDisplay(false); } catch (InvalidOperationException) { blocked = true; }
        if (!blocked) throw new Exception("Display bypass");
    }

    /// <summary>
    /// The test-harness flag bypasses the account lease, so the self-tests can drive licensed
    /// actions.
    /// </summary>
    private bool LicenseAllowed => testHarness || accountLicense.Lease.Valid;
    private void RequireLicense()
    {
        if (!LicenseAllowed) throw new InvalidOperationException("Connectez-vous à un compte avec une licence active dans Paramètres.");
    }
}
