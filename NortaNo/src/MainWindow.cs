/*
 * Builds and wires the main timing window. The fields hold the current Race, which the constructor
 * loads from session.json under the per-user local application data folder, together with the
 * controls for hardware, display, live output, licence and penalties. The constructor builds the
 * tab pages in order, starts a 50 ms UI timer that drives the licence, clock, live and display
 * updates, and asks for confirmation before closing while a heat is running or armed. BuildPeople
 * covers participant import and the race profile and heat count, which are locked once any heat
 * exists. BuildTiming lays out the arming, arrival and fault controls and keeps the selections of
 * the active and arrival grids exclusive so that one run is the penalty target.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace NortaNo;

public partial class MainWindow : Form {
    readonly DefaultDisplay display = new();
    readonly Label displayStatus = new() { AutoSize = true, MaximumSize = new Size(1180, 0), Text = "Panneau déconnecté" };
    string lastDisplayFrame = "";
    /// <summary>
    /// Returns elapsed seconds as a decimal by dividing the Stopwatch tick count by its frequency.
    /// For example, 30,000,000 ticks at 10,000,000 ticks per second gives 3.0. The field is not
    /// readonly, so another time source can be assigned to it.
    /// </summary>
    System.Func<decimal> displayClock = () => (decimal)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    /// <summary>
    /// Creates the display output from a serial port name and a rate. Because this is a delegate
    /// field, every display output is created through this one replaceable point.
    /// </summary>
    System.Func<string, int, IDisplayOutput> displayFactory = (serial, rate) => new TagSerialOutput(serial, rate);
    string connectedDisplayModel = "";
    readonly LicenseClient accountLicense = new();
    readonly List<GroupBox> licensedSettings = [];
    readonly TextBox licenseEmail = new() { Width = 280 };
    readonly TextBox licensePassword = new() { Width = 230, UseSystemPasswordChar = true };
    readonly Label licenseMessage = new() { AutoSize = true, MaximumSize = new Size(1180, 0) };
    readonly TextBox liveHost = new() { Text = "127.0.0.1", Width = 130 };
    readonly TextBox liveFile = new() { Width = 360 };
    /// <summary>
    /// Accepts the full TCP port range 1 to 65535 and defaults to 14000.
    /// </summary>
    readonly NumericUpDown livePort = new() { Minimum = 1, Maximum = 65535, Value = 14000, Width = 80 };
    readonly CheckBox liveTcp = new() { Text = "TCP Elite V3", Checked = true, AutoSize = true };
    readonly CheckBox liveJson = new() { Text = "leaderboard.json", AutoSize = true };
    readonly Label liveStatus = new() { Text = "STOP", AutoSize = true, MaximumSize = new Size(1150, 0) };
    Race race = new();
    /// <summary>
    /// Per-user folder for session storage. The constructor creates it and places session.json
    /// inside it.
    /// </summary>
    readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldeVik", "Slalom");
    string path = "";
    readonly ComboBox resultCategory = new() { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
    string resultCategoryFilter = "";
    readonly DarkTabs resultTabs = new() { Dock = DockStyle.Fill };
    readonly DarkTabs tabs = new() { Dock = DockStyle.Fill };
    readonly ComboBox category = new() { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList }, candidate = new() { Width = 340, DropDownStyle = ComboBoxStyle.DropDownList }, profile = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// A lap value of 0 marks a trial run, as the "Manche (0=essai)" label shows. The required
    /// count must be at least 1.
    /// </summary>
    readonly NumericUpDown lap = new() { Minimum = 0, Maximum = 99, Value = 1, Width = 55 }, required = new() { Minimum = 1, Maximum = 99, Value = 2, Width = 55 };
    readonly TextBox number = new() { Width = 90, Name = "StartNumber" };
    readonly DataGridView people = Grid(), active = Grid(), arrivals = Grid(), ranking = Grid(), results = Grid();
    readonly TextBox log = new() { Multiline = true, Dock = DockStyle.Fill, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 30, Text = "Chronométrage prêt", ForeColor = Color.DarkOrange }, clockLabel = new() { Text = "00.00", Font = new("Consolas", 30, FontStyle.Bold), AutoSize = true };
    readonly ComboBox port = new() { Width = 120 }, baud = new() { Width = 90 }, startDevice = new() { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList }, finishDevice = new() { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList }, displayModel = new() { Width = 220 };
    readonly ComboBox displayPort = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList }, rxPort = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox intermediateDevice = new() { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false }, intermediateChannel = new() { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
    readonly CheckBox sameFinish = new() { Text = "Identique au canal départ", AutoSize = true };
    readonly ComboBox startChannel = new() { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList }, finishChannel = new() { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox hardware = new() { Text = "Acquisition réelle / Live", AutoSize = true, Checked = true, Visible = false };
    readonly TextBox token = new() { Width = 285, UseSystemPasswordChar = true };
    /// <summary>
    /// Limited to 1024 to 65535, so the lower, well-known port numbers cannot be chosen.
    /// </summary>
    readonly NumericUpDown udpPort = new() { Minimum = 1024, Maximum = 65535, Value = 42101, Width = 80 };
    readonly ComboBox faultKind = new() { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox shape = new() { Width = 95, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox obstacle = new() { Width = 60, Text = "1" };
    /// <summary>
    /// Penalty seconds run from 0 to 3600 in steps of hundredths.
    /// </summary>
    readonly NumericUpDown faultSeconds = new() { Minimum = 0, Maximum = 3600, DecimalPlaces = 2, Value = 10, Width = 65 };
    readonly Label penaltyTargetLabel = new() { AutoSize = true, MaximumSize = new Size(850, 0), Margin = new Padding(6, 9, 3, 3) };
    readonly List<Button> penaltyActions = [];
    readonly NumericUpDown passage = new() { Minimum = 1, Maximum = 20, Value = 1, Width = 45 };
    readonly TextBox rawFrame = new() { Width = 340, Text = "0001 c0  12:00:00.0000 00" };
    readonly Hardware device = new(), mt1 = new();
    readonly ComboBox usbDevices = new() { Width = 290, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox usbRole = new() { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Dictionary<string, string> usbAssignments = [];
    readonly TextBox usbName = new() { Width = 100, Text = "Timy3" };
    readonly TextBox connectorHost = new() { Text = "127.0.0.1", Width = 130 };
    readonly NumericUpDown connectorPort = new() { Minimum = 1, Maximum = 65535, Value = 4448, Width = 70 };
    readonly StringBuilder serialBuffer = new();
    readonly object serialLock = new();
    /// <summary>
    /// Ticks 20 times a second. A WinForms timer raises Tick on the UI thread, so the tick handlers
    /// can change controls directly.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 50 };
    readonly Dictionary<string, long> startedAt = [];
    bool hardwareChoicePersistence = true;
    readonly Dictionary<string, Queue<string>> usbTestHistory = [];
    readonly Dictionary<string, UsbTestWindow> usbTests = [];
    CancellationTokenSource? cancellation;
    /// <summary>
    /// Both are null until used, which is why the closing handler reaches them through
    /// null-conditional calls.
    /// </summary>
    UdpClient? udp;

    public MainWindow(bool testing = false) {
        Text = "PELDEVIK ATTACK · 0.2.14"; Width = 1500; Height = 940; MinimumSize = new(1180, 780); Font = new("Segoe UI", 10); StartPosition = FormStartPosition.CenterScreen;
        // The path is set and the folder is created before any load, so later saves have a place
        // to write. CreateDirectory does nothing if the folder already exists.
        path = Path.Combine(folder, "session.json"); Directory.CreateDirectory(folder);
        // If loading fails, race keeps the empty Race from the field initializer, so the window
        // still opens. The user is told to recover a copy with Ouvrir.
        if (File.Exists(path))
            try { race = Engine.Load(path); }
            catch (Exception exception) { storageFailed = true; Dialogs.Show("Lecture impossible. Utilisez Ouvrir pour récupérer une sauvegarde.\n" + exception.Message); }
        // The status label is docked at the bottom. The build calls run in tab order, and the
        // journal page is added afterwards so it comes last.
        Controls.Add(tabs); Controls.Add(status); BuildSettings(); BuildPeople(); BuildTiming(); BuildResults();
        TabPage journal = new("5. Journal / Protokoll"); journal.Controls.Add(log); tabs.TabPages.Add(journal);
        // The four updates run in this fixed order on every 50 ms tick.
        timer.Tick += (_, _) => { LicenseTick(); TickClock(); LiveTick(); DisplayTick(); }; timer.Start();
        FormClosing += (_, e) => {
            // Closing is cancelled unless the user answers Yes while any heat has the status
            // "running" or "armed".
            if (race.Heats.Any(h => h.Status is "running" or "armed") && Dialogs.Show("Manche active. Fermer et conserver la session ? / Aktiver Lauf. Schließen?", "PELDEVIK ATTACK", MessageBoxButtons.YesNo) != DialogResult.Yes) {
                e.Cancel = true; return;
            }
            // Disconnects the timing hardware, disposes the device and UDP client, cancels pending
            // work, stops the timer, then stops live output and the display.
            Disconnect(); device.Dispose(); udp?.Dispose(); cancellation?.Cancel(); timer.Stop(); StopLive(); DisconnectDisplay();
        };
        // The brand panel is built after the tabs but is docked at the top. BuildBrand brings the
        // tabs to the front so they fill only the space left between the banner and the status
        // bar.
        BuildBrand();
        Appearance.Apply(this);
        // The licence client can raise Changed after the window has closed, so the refresh runs
        // only while the form is not disposed.
        accountLicense.Changed += () => { if (!IsDisposed) RefreshLicenseUi(); };
        Shown += (_, _) => LicenseTick();
        // Localization of the combo items runs after the builders have filled them. The gold clock
        // colour is set after Apply so that it is not overwritten.
        clockLabel.ForeColor = Appearance.Gold; Appearance.LocalizeItems(profile); Appearance.LocalizeItems(faultKind); Appearance.LocalizeItems(shape); Appearance.LocalizeItems(category); RefreshAll(); RefreshLicenseUi();
    }

    void BuildBrand() {
        Panel brand = new() { Dock = DockStyle.Top, Height = 96, Padding = new(18, 10, 18, 10) };
        PictureBox picture = new() { Image = Appearance.Asset("wordmark.png"), SizeMode = PictureBoxSizeMode.Zoom, Location = new(20, 12), Size = new(360, 65) };
        var name = new AttackBrand { Location = new(405, 15) };
        // The anchor and position set here are replaced later in this method by a left anchor and
        // a position worked out from the panel width.
        ComboBox langs = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Location = new(Width - 210, 29), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // The language codes map to indexes as fr→0, de→1 and en→2. Any other current language
        // shows Français.
        langs.Items.AddRange(["Français", "Deutsch", "English"]); langs.SelectedIndex = Language.Current == "de" ? 1 : Language.Current == "en" ? 2 : 0;
        langs.SelectedIndexChanged += (_, _) => {
            // The code array must stay in the same order as the list items. After switching, the
            // theme is applied again and the labels are refreshed and repainted.
            Language.Set(new[] { "fr", "de", "en" }[langs.SelectedIndex], true); Appearance.Apply(this);
            name.ForeColor = Appearance.Gold; clockLabel.ForeColor = Appearance.Gold; RefreshAll(); Invalidate(true);
        };
        Button info = B("Aide / À propos", HelpAbout); info.Location = new(650, 29); brand.Controls.Add(info);
        brand.Controls.AddRange([picture, name, langs]); Controls.Add(brand);
        tabs.BringToFront();
        // Keeps the language list 175 px from the right edge. For example, a panel 1500 px wide
        // places it at x = 1325.
        brand.Resize += (_, _) => langs.Location = new(brand.ClientSize.Width - 175, 29);
        langs.Anchor = AnchorStyles.Top | AnchorStyles.Left; langs.Location = new(brand.ClientSize.Width - 175, 29);
    }
    void BuildPeople() {
        TabPage page = new("2. Participants") { Name = "Participants" };
        FlowLayoutPanel bar = Bar(90);
        bar.Controls.AddRange([B("Importer Excel / Excel importieren", () => {
            // Importing is refused once any heat exists, so results are never separated from their
            // entrants.
            if (race.Heats.Count > 0) throw new InvalidOperationException("Créer une nouvelle épreuve pour changer les inscriptions après des manches.");
            using var dialog = new OpenFileDialog { Filter = "Excel / CSV|*.xlsx;*.xls;*.xlsb;*.csv" };
            if (dialog.ShowDialog() != DialogResult.OK) return;
            using var window = new ImportWindow(dialog.FileName);
            if (window.ShowDialog() != DialogResult.OK) return;
            // Replaces the whole participant list with the imported rows and logs the count
            // through Commit.
            race.People = window.Imported; Commit($"IMPORT {race.People.Count} participants"); RefreshAll();
        }), B("Exemple / Beispiel", () => {
            // The demo entrants are added only to an empty race with no heats.
            if (race.People.Count > 0 || race.Heats.Count > 0) throw new InvalidOperationException("Créer une nouvelle épreuve vide.");
            race.People = [new Person { Number = "11", Name = "Alex Exemple", Category = "K1", Vehicle = "Kart 1", Club = "Club démo" }, new Person { Number = "11", Name = "Sam Exemple", Category = "K2", Vehicle = "Kart 2", Club = "Club démo" }, new Person { Number = "12", Name = "Camille Exemple", Category = "K1", Vehicle = "Kart 2", Club = "Club démo" }];
            Commit("DEMO participants fictifs"); RefreshAll();
        }), B("Nouvelle épreuve / Neu", NewRace), B("Ouvrir / Öffnen", OpenRace), B("Sauvegarde / Kopie", Backup), L("Profil"), profile, L("Manches / Läufe / WP"), required,
        B("Temps cibles GLP", SetTargets), B("SSS rallye", SetSuperStages)]);
        profile.Items.AddRange(["ADAC Kart 2026", "DMSB Slalom 2026", "Clubsport Slalom 2026", "GLP · temps imposés", "GLP-Slalom · référence manche 1", "Rallye · spéciales"]);
        // RequiredLaps is clamped to 1 to 99 because NumericUpDown throws when Value falls outside
        // its Minimum and Maximum.
        profile.SelectedItem = race.Profile; required.Value = Math.Clamp(race.RequiredLaps, 1, 99);
        // Once heats exist, a profile change is undone by restoring race.Profile. Setting updating
        // first stops the SelectedIndexChanged event raised by that restore from running this
        // handler again. With no heats, the change is stored and committed.
        profile.SelectedIndexChanged += (_, _) => { if (!updating) { if (race.Heats.Count > 0) { updating = true; profile.SelectedItem = race.Profile; updating = false; } else { race.Profile = profile.Text; Commit("PROFILE " + race.Profile); } } };
        // Works like the profile guard. After the first heat, the spinner returns to the stored
        // count; before that, each change is committed as MANCHES.
        required.ValueChanged += (_, _) => { if (!updating) { if (race.Heats.Count > 0) { updating = true; required.Value = Math.Clamp(race.RequiredLaps, 1, 99); updating = false; } else { race.RequiredLaps = (int)required.Value; Commit("MANCHES " + race.RequiredLaps); } } };
        page.Controls.Add(people); page.Controls.Add(bar); page.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 45, Text = "Classements provisoires. Réglages gelés après la première manche." });
        tabs.TabPages.Add(page);
    }

    void BuildTiming() {
        TabPage page = new("3. Chronométrage") { Name = "Timing" };
        // Row one is fixed at 43 px and row two takes the rest of the 145 px panel.
        TableLayoutPanel controls = new() { Dock = DockStyle.Top, Height = 145, ColumnCount = 1, RowCount = 2, Padding = new(8, 4, 8, 4) };
        controls.RowStyles.Add(new(SizeType.Absolute, 43));
        controls.RowStyles.Add(new(SizeType.Percent, 100));
        category.Width = 230; number.Width = 230; number.Font = new("Segoe UI", 28, FontStyle.Bold); number.TextAlign = HorizontalAlignment.Center; candidate.Width = 440; candidate.Font = new("Segoe UI", 14);
        FlowLayoutPanel rowOne = new() { Dock = DockStyle.Fill, WrapContents = false };
        rowOne.AutoScroll = false;
        // The two manual buttons inject the c0 and c1 pulses by hand through ManualPulse.
        rowOne.Controls.AddRange([L("Classe"), category, L("Manche (0=essai)"), lap, B("C0 Manuel", () => ManualPulse("c0")), B("C1 Manuel", () => ManualPulse("c1"))]);
        FlowLayoutPanel rowTwo = new() { Dock = DockStyle.Fill, WrapContents = false };
        rowTwo.AutoScroll = false;
        FlowLayoutPanel numberLine = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 245, Height = 89 };
        Label numberLabel = L("N°"); numberLabel.Margin = new(3, 0, 3, 2);
        numberLine.Controls.AddRange([numberLabel, number]);
        FlowLayoutPanel candidateLine = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 465, Height = 89 };
        Label driverLabel = L("Pilote"); driverLabel.Margin = new(3, 0, 3, 2);
        candidateLine.Controls.AddRange([driverLabel, candidate]);
        rowTwo.Controls.AddRange([numberLine, candidateLine]);
        controls.Controls.Add(rowOne, 0, 0);
        controls.Controls.Add(rowTwo, 0, 1);
        // Changing the class both narrows the driver list and refreshes the results view.
        category.SelectedIndexChanged += (_, _) => { FilterCandidates(); RefreshResults(); };
        number.TextChanged += (_, _) => FilterCandidates();
        candidate.SelectedIndexChanged += (_, _) => UpdateArmButtons();
        lap.ValueChanged += (_, _) => UpdateArmButtons();
        // Enter in the start number field runs QuickArm. SuppressKeyPress stops the key from
        // reaching the text box, and an error is shown in a dialog instead of escaping the key
        // handler.
        number.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; try { QuickArm(); } catch (Exception exception) { Dialogs.Show(exception.Message); } } };
        // Size is set before SplitterDistance in the initializer so that a distance of 680 is
        // valid when it is assigned. The timing panes sit above the ranking.
        SplitContainer main = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Size = new(1400, 700), SplitterDistance = 680 };
        SplitContainer timing = new() { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Size = new(680, 700), SplitterDistance = 290 };
        // The title column stretches while the Arm and Disarm columns stay at 180 and 160 px. The
        // clock spans all three columns in the second row.
        TableLayoutPanel start = new() { Dock = DockStyle.Top, Height = 116, ColumnCount = 3, RowCount = 2, Padding = new(5) };
        start.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        start.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        start.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        start.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        start.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Label startTitle = L("AU DÉPART / EN PISTE"); startTitle.AutoSize = false; startTitle.Dock = DockStyle.Fill; startTitle.TextAlign = ContentAlignment.MiddleLeft;
        armButton = B("Armer / Scharf", Arm); armButton.Name = "ArmStart";
        disarmButton = B("Désarmer", Disarm); disarmButton.Name = "DisarmStart";
        foreach (var button in new[] { armButton, disarmButton }) { button.AutoSize = false; button.Dock = DockStyle.Fill; button.Font = new("Segoe UI", 14, FontStyle.Bold); button.MinimumSize = new(140, 50); }
        start.Controls.Add(startTitle, 0, 0); start.Controls.Add(armButton, 1, 0); start.Controls.Add(disarmButton, 2, 0);
        start.Controls.Add(clockLabel, 0, 1); start.SetColumnSpan(clockLabel, 3);
        timing.Panel1.Controls.Add(active); timing.Panel1.Controls.Add(start);
        FlowLayoutPanel arrivalsBar = Bar(82);
        // The DNF, DSQ and void buttons all pass through SetState and differ only in the state
        // string.
        arrivalsBar.Controls.AddRange([L("ARRIVÉES / ZIEL"), B("Corriger temps", CorrectTime), PenaltyButton("Pénalité jury", ExtraPenalty), B("DNF / Abandon", () => SetState("DNF")), B("DSQ / Non classé", () => SetState("DSQ")), B("Annuler manche / Wiederholen", () => SetState("void"))]);
        timing.Panel2.Controls.Add(arrivals); timing.Panel2.Controls.Add(arrivalsBar);
        main.Panel1.Controls.Add(timing);
        main.Panel2.Controls.Add(ranking); main.Panel2.Controls.Add(new Label { Text = "CLASSEMENT & ÉCARTS / ERGEBNISSE · provisoire", Dock = DockStyle.Top, Height = 36 });
        FlowLayoutPanel faultBar = Bar(152);
        // The defaults are the first fault kind, cone, and the first group shape, standard.
        faultKind.Items.AddRange(["cone", "miss", "stop", "seconds"]); faultKind.SelectedIndex = 0; shape.Items.AddRange(["standard", "left", "right", "collective", "lane", "turn"]); shape.SelectedIndex = 0;
        faultBar.Dock = DockStyle.Bottom;
        // Clearing both grid selections lets UpdatePenaltyTarget fall back to automatic tracking.
        Button defaultTarget = B("Suivi automatique", () => { active.ClearSelection(); arrivals.ClearSelection(); UpdatePenaltyTarget(); });
        // The flow breaks place the target line, the fault fields and the station buttons on
        // separate lines.
        faultBar.Controls.AddRange([penaltyTargetLabel, defaultTarget]); faultBar.SetFlowBreak(defaultTarget, true);
        faultBar.Controls.AddRange([L("Faute"), faultKind, L("Obstacle"), obstacle, L("Passage"), passage, L("Groupe"), shape, L("Secondes"), faultSeconds]); faultBar.SetFlowBreak(faultSeconds, true);
        // Each button needs its own copy of the loop variable. If the lambdas captured station
        // itself, they would share one variable, and every button would call AddFault(11) after
        // the loop ends.
        for (int station = 1; station <= 10; station++) { int captured = station; faultBar.Controls.Add(PenaltyButton(Language.F("Poste {0}", captured), () => AddFault(captured))); }
        faultBar.Controls.Add(PenaltyButton("Annuler dernière faute", VoidFault));
        // Copies the Id of the current penalty target to the clipboard.
        faultBar.Controls.Add(B("Copier runId", () => Clipboard.SetText(RequirePenaltyTarget().Id)));
        page.Controls.Add(main); page.Controls.Add(controls); page.Controls.Add(faultBar); tabs.TabPages.Add(page);
        // Only the grid that has focus clears the other, so programmatic selection changes do not
        // wipe both. The updating flag skips this handler during refreshes.
        active.SelectionChanged += (_, _) => { if (!updating) { if (active.Focused) arrivals.ClearSelection(); UpdatePenaltyTarget(); } };
        arrivals.SelectionChanged += (_, _) => { if (!updating) { if (arrivals.Focused) active.ClearSelection(); UpdatePenaltyTarget(); } };
    }
}
