/*
 * Runs a scripted end-to-end check of the main window and holds the handlers that route Timy USB
 * and MT1 bridge lines into timing. CaptureTest drives the real controls and handlers in a fixed
 * order: simulated frames, UDP fault datagrams, USB discovery and role assignment, shared
 * start/finish lines, quick arming, result filters and concurrent runs. It throws on the first
 * unexpected state and leaves screenshots, session files and PASS reports in the application
 * directory. SearchTimy opens a new discovery generation, and UsbLine and Mt1Line marshal bridge
 * callbacks onto the UI thread and use that generation to ignore or limit stale lines.
 * HandleExternal turns a device's role from usbAssignments into the clock name given to
 * ReceiveFrame, and SearchTimy and AssignUsb refuse to change roles while a heat is armed or
 * running.
 */
using System.Diagnostics;
using System.Text.Json;
namespace NortaNo;

public partial class MainWindow
{
    /// <summary>
    /// Each scenario swaps in a fresh Race and a new session path before RefreshAll, so every block
    /// starts from its own people list and persists to its own JSON file. A failed check throws
    /// immediately, so later scenarios and the PASS text files only appear when everything before
    /// them held.
    /// </summary>
    public void CaptureTest()
    {
        // Starts from simulation mode with separate start and finish inputs, and without the
        // hardware choice being persisted, so the first scenarios use the ReceiveFrame simulation
        // path.
        hardware.Checked = false; hardwareChoicePersistence = false; sameFinish.Checked = false;
        // Guards the initial layout: Settings must be the first tab, and the intermediate device
        // and channel pickers must start disabled.
        if (tabs.TabPages[0].Name != "Settings" || intermediateDevice.Enabled || intermediateChannel.Enabled) throw new Exception("Settings layout/state failed");
        // Both people share number 11 in different categories, which lets the next lines check
        // that an ambiguous number is not resolved on its own.
        path = Path.Combine(AppContext.BaseDirectory, "ui-session.json"); race = new()
        {
            People =
            [
                new Person { Number = "11", Name = "Alex Exemple", Category = "K1", Vehicle = "Kart 1" },
                new Person { Number = "11", Name = "Sam Exemple", Category = "K2", Vehicle = "Kart 2" }
            ]
        }; storageFailed = false; RefreshAll();
        number.Text = "11"; FilterCandidates();
        // With two matches for "11" no candidate may be preselected; choosing category K1 must
        // then narrow the list to one Person.
        if (candidate.SelectedIndex != -1) throw new Exception("Ambiguous number selected automatically");
        category.SelectedItem = "K1";
        if (candidate.SelectedItem is not Person) throw new Exception("Category filter failed");
        Arm();
        var heat = race.Heats[0];
        // A frame reads as sequence number, channel and time of day, so c0 at 12:00:00.0000 is the
        // start and c1 at 12:00:40.1234 the finish, giving Raw 40.1234.
        ReceiveFrame("0001 c0  12:00:00.0000 00", true);
        // The same start frame sent again must be ignored. It must neither create a second heat
        // nor change the running one.
        if (heat.Status != "running") throw new Exception("Start failed"); ReceiveFrame("0001 c0  12:00:00.0000 00", true);
        if (race.Heats.Count != 1) throw new Exception("Duplicate start");
        // While a heat is running, the penalty target must resolve to it without any selection, so
        // AddFault(3) lands on this heat.
        if (CurrentPenaltyTarget() != heat) throw new Exception("Automatic running penalty target");
        AddFault(3);
        ReceiveFrame("0001 c1  12:00:40.1234 00", true);
        if (heat.Raw != 40.1234m || heat.Status != "finished") throw new Exception("Finish failed");
        var fault = new Fault { Station = 10, Obstacle = "B" };
        // The fault is accepted after the finish, and the second call passes the very same Fault
        // instance. Two faults in total means one from AddFault plus this late one, with the
        // duplicate dropped, and the profile must price them at 4.
        AcceptFault(heat, fault); AcceptFault(heat, fault);
        if (heat.Faults.Count != 2 || Engine.Penalty(heat, race.Profile) != 4m) throw new Exception("Late/duplicate penalty");
        // A second run for the same person: 12:01:00 to 12:01:41 gives 41 s. Engine.Results for K1
        // must then report a total of 85.12 over both runs.
        lap.Value = 2; Arm();
        ReceiveFrame("0002 c0  12:01:00.0000 00", true);
        ReceiveFrame("0002 c1  12:01:41.0000 00", true);
        if (Engine.Results(race, "K1")[0].Total != 85.12m) throw new Exception("Total failed");
        // Arms a K2 run and starts it without finishing, so the UDP fault below targets a running
        // heat. race.Heats.Last() is that run.
        category.SelectedItem = "K2"; lap.Value = 1; Arm();
        ReceiveFrame("0003 c0  12:02:00.0000 00", true);
        // Binding to port 0 lets the OS pick a free loopback port. The probe is disposed before
        // StartUdp so the listener can bind the same port.
        using (var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
        {
            udpPort.Value = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }
        // The token, run id and event id are captured here so the background sender builds a
        // datagram that matches the current session and heat.
        StartUdp(); int remotePort = (int)udpPort.Value; string secret = token.Text; var run = race.Heats.Last().Id; string eid = Guid.NewGuid().ToString();
        async Task SendAsync()
        {
            // The fault datagram that StartUdp reads is sent twice with the same eventId. Each send
            // must be answered with that eventId and "accepted" (a repeat is accepted but ignored),
            // and waiting more than 3 s fails the send.
            using var client = new System.Net.Sockets.UdpClient(); var bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { v = 1, token = secret, eventId = eid, runId = run, station = 1, obstacle = "1", passage = 1, kind = "cone", shape = "standard", seconds = 0m }));
            // Each send waits for its own reply on the same client. A reply with another eventId
            // or a result other than "accepted" throws out of the task.
            for (var send = 0; send < 2; send++) { await client.SendAsync(bytes, bytes.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, remotePort)); using var ack = new CancellationTokenSource(3000); var result = await client.ReceiveAsync(ack.Token); using var reply = System.Text.Json.JsonDocument.Parse(result.Buffer); if (reply.RootElement.GetProperty("eventId").GetString() != eid || reply.RootElement.GetProperty("result").GetString() != "accepted") throw new Exception("UDP ACK"); }
        }
        var sendTask = Task.Run(SendAsync);
        // The UI thread keeps pumping messages while the background task sends and waits. The 7 s
        // cap covers two 3 s acknowledgement waits, and GetResult then rethrows any failure from
        // the task.
        var sw = Stopwatch.StartNew(); while (!sendTask.IsCompleted && sw.ElapsedMilliseconds < 7000) { Application.DoEvents(); Thread.Sleep(5); } sendTask.GetAwaiter().GetResult();
        // Two datagrams with one eventId must leave exactly one fault on the heat.
        if (race.Heats.Last().Faults.Count != 1) throw new Exception("UDP duplicate counted");
        // Cancels the listener's token and releases the socket so the port is not held by later
        // scenarios.
        cancellation?.Cancel(); udp?.Dispose(); udp = null;

        tabs.SelectedTab = tabs.TabPages["Timing"]; Application.DoEvents();
        // DrawToBitmap renders the Timing tab into a PNG beside the executable as a visual record;
        // nothing is compared against it.
        using var image = new Bitmap(Width, Height); DrawToBitmap(image, new Rectangle(0, 0, Width, Height)); image.Save(Path.Combine(AppContext.BaseDirectory, "ui-test.png"));

        // Voids the K2 heat still running from the UDP scenario and any armed one, so no heat of
        // the first session is left running or armed.
        foreach (var pending in race.Heats.Where(h => h.Status is "running" or "armed")) pending.Status = "void";
        race = new Race { People = [new Person { Number = "1", Name = "USB Test", Category = "K1" }] };
        path = Path.Combine(AppContext.BaseDirectory, "hardware-test-session.json");
        // Switches to hardware mode, where frames reach timing only through HandleExternal and the
        // USB role map.
        hardware.Checked = true; RefreshAll(); number.Text = "1"; category.SelectedItem = "K1"; FilterCandidates();
        // UsbLine posts its work with BeginInvoke, so each check that follows is preceded by
        // Application.DoEvents to let the posted updates run.
        UsbLine("!CONNECTED device-a", usbGeneration);
        UsbLine("!CONNECTED device-b", usbGeneration);
        // Discovery must list both devices and select the first one automatically. The test then
        // picks the second device by hand.
        Application.DoEvents(); if (usbDevices.Items.Count != 2 || usbDevices.SelectedIndex != 0) throw new Exception("USB discovery routing / first device selection"); usbDevices.SelectedIndex = 1;
        // A third device arriving must not move the user's selection. UsbLine only sets
        // SelectedIndex when nothing is selected.
        UsbLine("!CONNECTED device-c", usbGeneration); Application.DoEvents(); if (usbDevices.SelectedIndex != 1) throw new Exception("USB selection changed on discovery");
        // The disconnect line is only traced and shown in status, so device-c stays in the list
        // and index 0 and 1 are still device-a and device-b.
        UsbLine("!DISCONNECTED device-c", usbGeneration); Application.DoEvents(); usbDevices.SelectedIndex = 0;
        // After this, device-a holds role T1 and device-b holds T2. Each AssignUsb rejects a role
        // another device already holds.
        usbRole.SelectedItem = "T1"; AssignUsb(); usbDevices.SelectedIndex = 1; usbRole.SelectedItem = "T2"; AssignUsb();
        startDevice.SelectedItem = "T1"; startChannel.SelectedItem = "C0"; finishDevice.SelectedItem = "T2"; finishChannel.SelectedItem = "C0"; lap.Value = 1; Arm();
        // Start is T1 C0 and finish is T2 C0, so the same c0 frame from the T2 device (device-b)
        // must not start the heat.
        var h1 = race.Heats[0]; HandleExternal(new("device-b", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0001 c0 12:00:00.0000 00");
        if (h1.Status != "armed") throw new Exception("Wrong clock started heat");
        // The identical frame from device-a (T1) must still start the heat. Deduplication has to
        // keep the two clocks apart.
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0001 c0 12:00:00.0000 00");
        if (h1.Status != "running") throw new Exception("Clock identities deduplicated together");
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0001 c0 12:00:40.0000 00");
        if (h1.Status != "running") throw new Exception("Wrong clock finished heat");
        HandleExternal(new("device-b", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0001 c0 12:00:40.0000 00");
        // Only the T2 device may finish: 12:00:00 to 12:00:40 gives Raw 40.0000.
        if (h1.Raw != 40.0000m || h1.Status != "finished") throw new Exception("Dual clock finish");
        // Opens the TEST window for device-a. BufferedLines is recorded so the two manual frames
        // below can be counted exactly.
        usbDevices.SelectedIndex = 0; ShowUsbTest(); var testWindow = usbTests["device-a"];
        int firstTestLines = testWindow.BufferedLines;
        finishDevice.SelectedItem = "T1"; finishChannel.SelectedItem = "C1"; lap.Value = 2;
        // Arming must swap the button states: arm enabled and disarm disabled before, the reverse
        // after.
        CheckStartPanel("ready"); Arm(); CheckStartPanel("armed");
        // C0M and C1M are manual variants of the channels. Start and finish must accept them and
        // mark the signals Manual, and 12:01:00 to 12:02:15.5 gives Raw 75.5.
        var manualRun = race.Heats.Last(); HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0002 C0M 12:01:00.0000 00");
        if (manualRun.Status != "running" || manualRun.StartSignal?.Manual != true) throw new Exception("Manual C0M start rejected");
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0002 C1M 12:02:15.5000 00");
        if (manualRun.Status != "finished" || manualRun.Raw != 75.5m || manualRun.FinishSignal?.Manual != true) throw new Exception("Manual C1M finish rejected");
        // HandleExternal traces every frame before timing, so the TEST window must show both
        // manual frames and exactly two more buffered lines.
        if (!testWindow.FrameText.Contains("C0M") || !testWindow.FrameText.Contains("C1M") || testWindow.BufferedLines != firstTestLines + 2) throw new Exception("USB test raw manual frames");
        Application.DoEvents();
        using (var imageTest = new Bitmap(testWindow.Width, testWindow.Height))
        {
            testWindow.DrawToBitmap(imageTest, new Rectangle(Point.Empty, imageTest.Size)); imageTest.Save(Path.Combine(AppContext.BaseDirectory, "usb-test-window.png"));
        }
        testWindow.Close();
        // The persisted session is reloaded from disk. The first heat must keep clocks T1 and T2,
        // and the six frames passed to HandleExternal in this scenario must appear as six
        // impulses.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "manual-usb-test-results.txt"), "PASS first USB selection; preserve chosen device on arrival of another; TEST device raw frames; C0M starts armed run; C1M finishes running run; manual provenance retained; net time 75.5 seconds."); var manualStored = Engine.Load(path); if (manualStored.Heats[0].StartSignal?.Clock != "T1" || manualStored.Heats[0].FinishSignal?.Clock != "T2" || manualStored.Impulses.Count != 6) throw new Exception("Clock provenance persistence");

        race = new() { People = [new Person { Number = "1", Name = "Shared line A", Category = "K1" }, new Person { Number = "2", Name = "Shared line B", Category = "K1" }] };
        path = Path.Combine(AppContext.BaseDirectory, "shared-line-test-session.json");
        // With sameFinish checked, both people are armed on one shared input, so the second heat
        // waits in the queue while the first runs.
        sameFinish.Checked = true; RefreshAll(); number.Text = "1"; category.SelectedItem = "K1"; FilterCandidates(); Arm();
        var s1 = race.Heats[0]; number.Text = "2"; FilterCandidates(); Arm(); var s2 = race.Heats[1];
        // The shared input is T1 C0 for both start and finish, and the separate finish pickers
        // must be disabled.
        if (s1.StartInput != "T1 C0" || s1.FinishInput != s1.StartInput || finishDevice.Enabled || finishChannel.Enabled) throw new Exception("Shared input configuration");
        // Only the first queued heat may start. The second stays armed.
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0010 c0 23:59:50.0000 00");
        if (s1.Status != "running" || s2.Status != "armed") throw new Exception("Shared start / single driver");
        // The same frame repeated must be taken as a duplicate, not as the finish of the running
        // heat.
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0010 c0 23:59:50.0000 00");
        if (s1.Status != "running") throw new Exception("Shared duplicate start became finish");
        // device-b is T2, so its c0 frame does not match the shared T1 C0 input and must be
        // ignored.
        HandleExternal(new("device-b", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0010 c0 23:59:55.0000 00");
        if (s1.Status != "running") throw new Exception("Shared wrong device finish");
        // The finish settings change after arming. The finish below must still use the inputs
        // frozen into the heat at arm time.
        sameFinish.Checked = false; finishDevice.SelectedItem = "MT1"; finishChannel.SelectedItem = "C8";
        // The finish crosses midnight: 23:59:50 to 00:01:05.5 is 10 s plus 65.5 s, giving 75.5.
        // This arrival must not also start the queued heat.
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0011 c0 00:01:05.5000 00");
        if (s1.Status != "finished" || s1.Raw != 75.5m || s2.Status != "armed") throw new Exception("Shared frozen inputs / midnight / arrival also started queue");
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0011 c0 00:01:05.5000 00");
        if (s2.Status != "armed") throw new Exception("Shared duplicate arrival started queue");
        // Only a new frame starts the queued heat. 00:02:00 to 00:03:00 then gives Raw 60.
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0012 c0 00:02:00.0000 00"); if (s2.Status != "running") throw new Exception("Next shared start");
        HandleExternal(new("device-a", false, true, false, DateTimeOffset.Now, false, 0, false, ""), "0013 c0 00:03:00.0000 00"); if (s2.Status != "finished" || s2.Raw != 60m) throw new Exception("Next shared finish");
        // After reload, the shared heat must record T1 as both start and finish clock, and keep
        // its cross-midnight time.
        var restored = Engine.Load(path); if (restored.Heats[0].StartSignal?.Clock != "T1" || restored.Heats[0].FinishSignal?.Clock != "T1" || restored.Heats[0].Raw != 75.5m) throw new Exception("Shared persistence");

        sameFinish.Checked = true; hardware.Checked = false;
        race = new Race { People = [new Person { Number = "3", Name = "Shared simulation", Category = "K1" }] }; path = Path.Combine(AppContext.BaseDirectory, "shared-simulation-test-session.json"); RefreshAll(); number.Text = "3"; FilterCandidates(); Arm(); var simShared = race.Heats[0];
        // In simulation the shared input reads "SIM C0", and pressing the c0 then c1 buttons must
        // take the heat from start to finished.
        if (simShared.FinishInput != "SIM C0") throw new Exception("Shared simulation arming"); Sim("c0"); Sim("c1"); if (simShared.Status != "finished") throw new Exception("Shared simulation buttons");

    // Renders the Settings tab in hardware mode to hardware-test.png before switching back to
    // simulation.
    tabs.SelectedTab = tabs.TabPages["Settings"]; Application.DoEvents(); using (var imageTest = new Bitmap(Width, Height)) { DrawToBitmap(imageTest, new Rectangle(0, 0, Width, Height)); imageTest.Save(Path.Combine(AppContext.BaseDirectory, "hardware-test.png")); }
        hardware.Checked = false; race = new Race { People = [new Person { Number = "77", Name = "Premier", Category = "K1" }, new Person { Number = "77", Name = "Second", Category = "K2" }] };
        // Two people share number 77. Category index 0 and number 77 let QuickArm pick the first
        // candidate, "Premier".
        path = Path.Combine(AppContext.BaseDirectory, "quick-arm-test-session.json"); RefreshAll(); category.SelectedIndex = 0; number.Text = "77"; lap.Value = 1;
        // The callback receives the proposed person and returns the confirmation. Returning false
        // must arm nothing.
        QuickArm(p => { if (p.Name != "Premier") throw new Exception("First candidate shortcut"); return false; });
        if (race.Heats.Count != 0) throw new Exception("No confirmation armed");
        QuickArm(_ => true);
        if (race.Heats.Count != 1 || armButton.Enabled || !disarmButton.Enabled) throw new Exception("Quick arm button states");
        // This callback throws if it is invoked, so a QuickArm while a heat is already armed must
        // not ask for confirmation again.
        QuickArm(_ => throw new Exception("Duplicate quick arm confirmation"));
        Disarm();
        // Disarm voids the armed heat and restores the ready button states.
        if (!armButton.Enabled || disarmButton.Enabled || race.Heats[0].Status != "void") throw new Exception("Disarm button states");
        QuickArm(_ => true); Sim("c0");
        // Once the heat is running, disarm must be disabled.
        if (disarmButton.Enabled) throw new Exception("Running heat disarm");
        Sim("c1");
        if (resultTabs.TabPages.Count != 4) throw new Exception("Result round tabs");
        // The "best" tab must show the single run, with its Manche column equal to 1.
        resultTabs.SelectedTab = resultTabs.TabPages["best"]; if (results.Rows.Count != 1 || Convert.ToString(results.Rows[0].Cells["Manche"].Value) != "1") throw new Exception("Best result view");
        tabs.SelectedTab = tabs.TabPages["Results"]; Application.DoEvents(); using (var resultImage = new Bitmap(Width, Height)) { DrawToBitmap(resultImage, new Rectangle(0, 0, Width, Height)); resultImage.Save(Path.Combine(AppContext.BaseDirectory, "results-test.png")); }
        resultCategory.SelectedItem = "K1"; ToggleResultFilter();
        // An active filter hides the Classe column, locks the category picker and relabels the
        // button with the translated "Retirer filtre" text.
        if (results.Columns["Classe"].Visible || resultCategory.Enabled || resultFilterButton.Text != Language.T("Retirer filtre") || results.Rows.Count != 1) throw new Exception("Active result filter");
        Application.DoEvents(); using (var filteredImage = new Bitmap(Width, Height)) { DrawToBitmap(filteredImage, new Rectangle(0, 0, Width, Height)); filteredImage.Save(Path.Combine(AppContext.BaseDirectory, "results-filtered.png")); }
        resultTabs.SelectedTab = resultTabs.TabPages["lap1"];
        // Switching to the lap1 tab must keep the filter applied.
        if (results.Columns["Classe"].Visible || results.Rows.Count != 1) throw new Exception("Filter lost on round change");
        ToggleResultFilter();
        if (!results.Columns["Classe"].Visible || !resultCategory.Enabled || resultFilterButton.Text != Language.T("Filtrer")) throw new Exception("Remove result filter");
        resultCategory.SelectedItem = "K2"; ToggleResultFilter();
        // The only result is in K1, so filtering on K2 must leave the grid empty.
        if (results.Rows.Count != 0) throw new Exception("Other category results not filtered");
        ToggleResultFilter();
        // Raising RequiredLaps to 3 must rebuild the round tabs to five, and the results grid must
        // not be disposed in the rebuild.
        race.RequiredLaps = 3; RefreshResults();
        if (resultTabs.TabPages.Count != 5 || results.IsDisposed) throw new Exception("Result tabs reconfiguration");

        sameFinish.Checked = false; hardware.Checked = false;
        // Concurrent live mode lets several heats be on track at once. The signals below are
        // passed to ApplySignal directly, each with its own event key.
        race = new Race { People = [new Person { Number = "41", Name = "Superpole A", Category = "K1" }, new Person { Number = "42", Name = "Superpole B", Category = "K1" }], Live = new LiveOptions { Concurrent = true, BestLap = true } };
        path = Path.Combine(AppContext.BaseDirectory, "superpole-test-session.json"); RefreshAll();
        category.SelectedIndex = 0; number.Text = "41"; lap.Value = 1; FilterCandidates(); Arm();
        number.Text = "42"; FilterCandidates(); Arm();
        ApplySignal(new TimingSignal("c0", 100m, "1", false, "SIM", ""), true, "live-start-1");
        ApplySignal(new TimingSignal("c0", 101m, "2", false, "SIM", ""), true, "live-start-2");
        // Starts at 100 and 101 must put both heats running, and LiveModel must show two rows with
        // the status ON TRACK.
        if (race.Heats.Count(h => h.Status == "running") != 2 || LiveModel.Build(race, DateTimeOffset.Now, "T1 C0", "T1 C1").Rows.Count(r => Equals(r["status"], "ON TRACK")) != 2) throw new Exception("Superpole two starts");
        // Selecting the second heat's row in the active grid tells the next finish which running
        // heat to close, even out of start order.
        active.ClearSelection(); foreach (DataGridViewRow candidateRow in active.Rows) if (Convert.ToString(candidateRow.Cells["ID"].Value) == race.Heats[1].Id) candidateRow.Selected = true;
        // The selected heat started at 101 and finishes at 151, giving 50, while the first heat
        // keeps running.
        ApplySignal(new TimingSignal("c1", 151m, "3", false, "SIM", ""), true, "live-finish-2");
        if (race.Heats[1].Raw != 50m || race.Heats[0].Status != "running") throw new Exception("Superpole selected finish order");
        // With no selection the finish falls back to the earliest running heat: 160 - 100 = 60.
        // The repeated "live-finish-1" key must be suppressed, leaving four passings.
        ApplySignal(new TimingSignal("c1", 160m, "4", false, "SIM", ""), true, "live-finish-1"); ApplySignal(new TimingSignal("c1", 160m, "4", false, "SIM", ""), true, "live-finish-1");
        if (race.Heats[0].Raw != 60m || race.LivePassings.Count != 4) throw new Exception("Superpole FIFO fallback or duplicate passing");
        sameFinish.Checked = true; lap.Value = 2;
        // In concurrent mode Arm must refuse a shared start/finish channel with
        // InvalidOperationException. Any other outcome fails the test.
        bool sharedRejected = false; try { Arm(); } catch (InvalidOperationException) { sharedRejected = true; }
        if (!sharedRejected) throw new Exception("Superpole shared channel must be rejected");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "superpole-test-results.txt"), "PASS real UI acquisition routing: two armed, two ON TRACK, selected out-of-order finish, FIFO fallback, duplicate suppression, four distinct persisted events, shared-channel concurrency rejected.");

        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ui-test-results.txt"), "PASS ambiguous number; category filter; arm; start frame; duplicate start; fault; arrival; late fault; duplicate fault; second run; total; UDP receive; UDP ACK; UDP duplicate; UI rendering; USB discovery events; two manual assignments; T1 C0 distinct from T2 C0; device provenance persistence; shared start/finish; one driver with armed queue; shared duplicate suppression; wrong device ignored; frozen shared routing; midnight elapsed; shared persistence; shared simulation buttons; quick arm yes/no; first candidate; duplicate quick arm; disarm button states; result round tabs; best result view");
    }

    /// <summary>
    /// Opens a new discovery generation: usbGeneration is incremented and captured by the callback,
    /// and UsbLine ignores connections and data from older searches.
    /// </summary>
    private void SearchTimy()
    {
        RequireLicense(); Guard();
        if (race.Heats.Any(h => h.Status is "running" or "armed")) throw new InvalidOperationException("Terminer ou désarmer les manches avant une nouvelle recherche USB.");
        // Clearing the assignments, numbers and list releases every role and restarts the device
        // numbering at 1.
        int generation = ++usbGeneration; usbAssignments.Clear(); usbNumbers.Clear(); usbNextNumber = 0; usbDevices.Items.Clear();
        device.Usb((line) => UsbLine(line, generation));
        status.Text = "Recherche DLL ALGE en cours : affecter les appareils détectés.";
    }
    /// <summary>
    /// Gives the role in usbRole to the selected device. The same device may be reassigned, but a
    /// role held by another device can only be freed by a new search.
    /// </summary>
    private void AssignUsb()
    {
        RequireLicense(); Guard();
        if (race.Heats.Any(h => h.Status is "running" or "armed")) throw new InvalidOperationException("Affectation gelée pendant les manches armées/en piste.");
        if (usbDevices.SelectedItem is not UsbChoice choice) throw new InvalidOperationException("Sélectionner un appareil détecté.");
        string role = usbRole.Text;
        if (usbAssignments.Any(x => x.Key != choice.Id && x.Value == role)) throw new InvalidOperationException("Ce rôle est déjà affecté. Libérer l'autre appareil par une nouvelle recherche.");
        usbAssignments[choice.Id] = role;
        int i = usbDevices.SelectedIndex;
        // UsbChoice is a record, so `with` keeps the Id and Number and replaces the display name
        // and role. A blank name falls back to "Timy USB".
        usbDevices.Items[i] = choice with { Name = string.IsNullOrWhiteSpace(usbName.Text) ? "Timy USB" : usbName.Text.Trim(), Role = role };
        // Writing Items[i] can drop the selection, so the index is restored to keep the same
        // device selected.
        usbDevices.SelectedIndex = i;
        Commit("USB ASSIGN " + choice.Id + " -> " + role);
        // role[1..] drops the first character, so "T2" is shown as Timy 2.
        status.Text = $"{choice} -> {role} / Timy {role[1..]}";
    }
    /// <summary>
    /// Called from the bridge's thread. All list, dictionary and status work is posted to the UI
    /// thread, and errors end up in the status bar, not on the caller.
    /// </summary>
    private void UsbLine(string line, int generation)
    {
        if (IsDisposed) return; BeginInvoke(() =>
        {
            try
            {
                // Bridge lines are "!CONNECTED id", "!DISCONNECTED id" and "!DATA id base64". An open
                // test window receives the device's connection lines, whatever the search generation;
                // its frames are traced by HandleExternal.
                string[] parts = line.Split(' '); string id = parts.Length > 1 ? parts[1] : "USB";
                if (line.StartsWith("!CONNECTED ") || line.StartsWith("!DISCONNECTED ")) TraceUsb(id, line);
                bool sameId = usbDevices.Items.OfType<UsbChoice>().Any(x => x.Id == id);
                // Only a device new to the list in the current generation is added. A repeated id
                // goes to the reconnect branch below.
                if (generation == usbGeneration && line.StartsWith("!CONNECTED ") && !sameId)
                {
                    // The device takes the role currently shown in usbRole unless another device
                    // already holds it. In that case it arrives unassigned.
                    string assigned = usbRole.Text; if (usbAssignments.Any(x => x.Value == assigned)) assigned = ""; else usbAssignments[id] = assigned;
                    // A number already stored for this id is reused. Otherwise the next counter
                    // value is used: the first device is 1, the second 2.
                    int number = usbNumbers.TryGetValue(id, out int stored) ? stored : ++usbNextNumber; usbNumbers[id] = number;
                    string name = string.IsNullOrWhiteSpace(usbName.Text) ? $"Timy USB {number}" : $"{usbName.Text.Trim()} {number}";
                    usbDevices.Items.Add(new UsbChoice(id, number, name, assigned));
                    // Only an empty selection is set, so a device chosen by the user stays
                    // selected when others arrive.
                    if (usbDevices.SelectedIndex < 0) usbDevices.SelectedIndex = 0;
                    // Counts listed devices whose Role is not blank, against the two clocks T1 and
                    // T2.
                    status.Text = usbDevices.Items.OfType<UsbChoice>().Count(x => !string.IsNullOrWhiteSpace(x.Role)) + "/2 USB affectés";
                }
                else if (generation == usbGeneration && line.StartsWith("!CONNECTED "))
                {
                    // Finds the listed entry with this id by pairing each item with its index. -1
                    // means it is not in the list.
                    int index = usbDevices.Items.OfType<UsbChoice>().Select((x, i) => new { x, i }).FirstOrDefault(x => x.x.Id == id)?.i ?? -1;
                    // The reconnected entry keeps its number but shows no role, so a role has to
                    // be assigned again.
                    if (index >= 0) usbDevices.Items[index] = new UsbChoice(id, ((UsbChoice)usbDevices.Items[index]).Number, $"USB reconnecté {id}", "");
                    status.Text = "USB reconnecté : sélectionner un rôle libre";
                }
                else if (generation == usbGeneration && line.StartsWith("!DATA ") && parts.Length > 2)
                    HandleExternal(new(id, false, true, false, DateTimeOffset.Now, false, 0, false, ""), System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[2])));
                else if (line.StartsWith('!')) status.Text = line;
            }
            catch (Exception error) { status.Text = error.Message; }
        });
    }
    /// <summary>
    /// A frame from a Timy USB device is traced into its TEST window and timed with the device's
    /// assigned role (T1 or T2) as the clock; a device without a role starts and finishes nothing.
    /// </summary>
    private void HandleExternal(UsbFrameSource source, string frame)
    {
        TraceUsb(source.DeviceId, frame);
        // A device with no role uses the clock name "USB", which matches no T1 or T2 input.
        ReceiveFrame(frame, source.Simulation, usbAssignments.TryGetValue(source.DeviceId, out var role) ? role : "USB", source.DeviceId);
    }
    /// <summary>
    /// Check of the start panel: ready means arm on and disarm off, armed the reverse.
    /// </summary>
    private void CheckStartPanel(string state)
    {
        if (armButton.Enabled != (state == "ready") || disarmButton.Enabled != (state == "armed")) throw new Exception("Start panel " + state);
    }
    /// <summary>
    /// Every line from an older MT1 generation is dropped, unlike UsbLine, which still traces
    /// connection lines. Bridge messages starting with '!' are shown and committed to the log, and
    /// all other lines are frames timed with clock MT1 and the given identity.
    /// </summary>
    private void Mt1Line(string line, int generation, string identity)
    {
        if (IsDisposed) return; BeginInvoke(() =>
        {
            if (generation != mt1Generation) return;
            try
            {
                if (line.StartsWith('!')) { status.Text = line; Commit(line); }
                else ReceiveFrame(line, false, "MT1", identity);
            }
            catch (Exception error) { status.Text = error.Message; }
        });
    }
}
