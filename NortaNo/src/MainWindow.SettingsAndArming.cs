/*
 * Builds the settings and results tabs, keeps hardware choices in the current user's registry, and
 * runs the session lifecycle: creating, opening and backing up races, arming and disarming heats,
 * and passing manual, simulated and received timing signals to ApplySignal. Commit is the save
 * path for every change. It appends a timestamped audit line, saves the race, and on a save
 * failure sets storageFailed and disconnects. From then on, Guard and Commit throw until NewRace
 * or OpenRace clears the flag. Heats move through the status strings "armed", "running" and
 * "void". Arming, disarming and the button states all look heats up by person, lap and status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NortaNo;

public partial class MainWindow : Form
{
    void BuildResults()
    {
        var page = new TabPage("4. Classements") { Name = "Results" };
        var calc = Bar(95);
        resultFilterButton = B("Filtrer", ToggleResultFilter);
        calc.Controls.AddRange(new Control[] { L("Classe"), resultCategory, resultFilterButton });
        calc.Controls.AddRange(new Control[]
        {
            B("Exporter CSV", Export),
            L("Calculateur ADAC Nordbayern (1 à 50 partants)")
        });
        // The two spinners are bounded 1 to 50 each on its own. The Calculer button passes both
        // values to Engine.NordbayernPoints and shows the result with two decimals, e.g. "10,00
        // points".
        var starters = new NumericUpDown { Minimum = 1, Maximum = 50, Value = 10, Width = 60 };
        var place = new NumericUpDown { Minimum = 1, Maximum = 50, Value = 1, Width = 60 };
        var points = L("10,00 points");
        calc.Controls.AddRange(new Control[]
        {
            L("Partants"), starters, L("Place"), place,
            B("Calculer", () => points.Text = Engine.NordbayernPoints((int)starters.Value, (int)place.Value).ToString("0.00") + Language.T(" points")),
            points
        });
        // Switching a results sub-tab rebuilds its content through RefreshResultView.
        resultTabs.SelectedIndexChanged += (_, _) => RefreshResultView();
        page.Controls.Add(resultTabs);
        page.Controls.Add(calc);
        page.Controls.Add(new Label
        {
            Dock = DockStyle.Bottom,
            Height = 55,
            Text = "Les manches incomplètes ne reçoivent pas de rang. Les égalités kart peuvent exiger une manche de départage.\nLe calculateur ne constitue pas une attribution automatique de points de championnat."
        });
        tabs.TabPages.Add(page);
    }

    void BuildSettings()
    {
        var page = new TabPage("1. Paramètres") { Name = "Settings" };
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12)
        };
        // Sections built in other parts of the class receive the local GroupBox function. Their
        // groups therefore land in this panel, in call order, and are registered for licence
        // locking the same way.
        BuildLicenseSection(GroupBox);

        // Every timing input offers the same three clock names, and index 0 preselects T1.
        foreach (var source in new[] { startDevice, finishDevice, intermediateDevice })
        {
            source.Items.AddRange(new object[] { "T1", "T2", "MT1" });
            source.SelectedIndex = 0;
        }

        foreach (var source in new[] { startChannel, finishChannel, intermediateChannel })
        {
            // Range(0, 9) yields C0 through C8.
            source.Items.AddRange([.. Enumerable.Range(0, 9).Select(i => $"C{i}")]);
            source.SelectedIndex = 0;
        }
        // Finish defaults to C1 while start stays on C0, so a fresh setup has distinct start and
        // finish channels.
        finishChannel.SelectedIndex = 1;

        // Only the intermediate row is built disabled. Start and finish stay editable.
        GroupBox("Entrées de chronométrage", 165,
            Input("DÉPART", startDevice, startChannel, true),
            Input("INTERMÉDIAIRES", intermediateDevice, intermediateChannel, false),
            Input("ARRIVÉE", finishDevice, finishChannel, true));
        BuildLiveSection(GroupBox);

        usbRole.Items.AddRange(new object[] { "T1", "T2" });
        usbRole.SelectedIndex = 0;

        baud.Items.AddRange(new object[] { "2400", "4800", "9600", "19200", "38400", "115200" });
        // Text is set rather than an index, so 9600 is the starting value while the box still
        // accepts any typed rate.
        baud.Text = "9600";
        var usb = new FlowLayoutPanel { Width = 1260, Height = 43, WrapContents = false };
        usb.Controls.AddRange(new Control[]
        {
            B("Search for Timy", SearchTimy),
            L("Appareil USB"),
            usbDevices,
            L("Nom affiché"),
            usbName,
            L("Affectation"),
            usbRole,
            B("Affecter / Zuweisen", AssignUsb),
            B("TEST", ShowUsbTest)
        });

        var mt1Row = new FlowLayoutPanel { Width = 1260, Height = 43, WrapContents = false };
        mt1Row.Controls.AddRange(new Control[]
        {
            L("MT1 Time.NET Connector"), connectorHost, connectorPort,
            B("Connecter TCP", ConnectTcp),
            L("MT1 COM"), port, L("Baud 8N1"), baud,
            B("Connecter MT1 COM", Connect)
        });

        var buttons = new FlowLayoutPanel { Width = 1260, Height = 40, WrapContents = false };
        buttons.Controls.AddRange(new Control[]
        {
            B("Déconnecter", Disconnect), B("Actualiser les ports COM", RefreshComPorts)
        });
        GroupBox("Connexions des chronomètres", 178, usb, mt1Row, buttons);
        BuildDisplaySection(GroupBox);

        var rx = B("Connecter RX", () => { });
        rx.Enabled = false;
        GroupBox("Connexion RX pénalités", 78, L("Port COM"), rxPort, rx,
            L("En attente du protocole RX"));

        // A new 32-character hex secret comes from 16 random bytes each time this page is built.
        token.Text = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        GroupBox("Récepteur pénalités UDP", 80,
            L("Port"), udpPort, L("Secret"), token, B("Copier secret", () => Clipboard.SetText(token.Text)),
            B("Activer UDP", StartUdp), B("Arrêter UDP", () => { cancellation?.Cancel(); udp?.Dispose(); udp = null; }));
        GroupBox("Diagnostic chronométrage", 78, rawFrame,
            B("Injecter trame manuelle", () => { ReceiveFrame(rawFrame.Text, false, "DIAG"); rawFrame.Clear(); }));

        // Ports are listed before the saved choices load, so saved port names can match existing
        // items.
        RefreshComPorts();
        LoadHardwareChoices();
        // A saved or default model that is neither known protocol falls back to the D-Line model.
        if (displayModel.Text != TagDisplayProtocol.Model && displayModel.Text != DLineDisplayProtocol.Model)
        {
            displayModel.SelectedItem = DLineDisplayProtocol.Model;
        }

        // The finish controls are aligned after loading so the saved same-finish state applies.
        // The handlers below are attached only afterwards, so loading does not write back to the
        // registry.
        UpdateFinishControls();
        sameFinish.CheckedChanged += (_, _) =>
        {
            UpdateFinishControls();
            SaveSameFinishChoice();
        };
        // Only these combos trigger saves. The intermediate input and the timer connection fields
        // are not persisted here.
        foreach (var choice in new[] { startDevice, startChannel, finishDevice, finishChannel, displayModel, displayPort, rxPort })
        {
            choice.TextChanged += (_, _) => SaveHardwareChoices();
        }

        // The available width is the page's client width minus the panel padding on both sides.
        panel.SizeChanged += (_, _) => ResizeResponsiveGroups(page.ClientSize.Width - panel.Padding.Horizontal);
        page.Controls.Add(panel);
        tabs.TabPages.Add(page);

        // A titled group on the settings panel. Every group but the account's is locked without a
        // valid lease (RefreshLicenseUi).
        GroupBox GroupBox(string title, int height, params Control[] controls)
        {
            var content = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            content.Controls.AddRange(controls);
            var group = new GroupBox { Text = title, Width = 1290, Height = height };
            group.Controls.Add(content);
            panel.Controls.Add(group);
            if (title != "Compte et licence") licensedSettings.Add(group);
            return group;
        }

        // One timing input's row: its device and channel; the same-finish box stands in the
        // finish row.
        Control Input(string title, ComboBox device, ComboBox channel, bool enabled)
        {
            var row = new FlowLayoutPanel { Width = 1260, Height = 43, WrapContents = false };
            // A minimum width of 150 keeps the device combos aligned across the three rows.
            var caption = L(title); caption.MinimumSize = new Size(150, 0);
            row.Controls.AddRange([caption, L("Chronomètre"), device, L("Canal"), channel]);
            // Only the finish row carries the same-finish box.
            if (device == finishDevice) row.Controls.Add(sameFinish);
            // The enabled flag applies to the device and channel combos together.
            device.Enabled = channel.Enabled = enabled;
            return row;
        }
    }

    /// <summary>
    /// The settings groups follow the width of the panel.
    /// </summary>
    void ResizeResponsiveGroups(int width)
    {
        // Returns quietly if the Settings tab or its scrolling panel is not present yet.
        if (tabs.TabPages["Settings"]?.Controls.OfType<FlowLayoutPanel>().FirstOrDefault() is not { } panel) return;
        // Each group is at least 600 wide. For example, a width of 1000 with a 6-pixel horizontal
        // margin gives groups 994 wide.
        foreach (var group in panel.Controls.OfType<GroupBox>()) group.Width = Math.Max(600, width - group.Margin.Horizontal);
    }

    /// <summary>
    /// A change of the same-finish box is kept with the other hardware choices.
    /// </summary>
    void SaveSameFinishChoice() => SaveHardwareChoices();

    void RefreshComPorts()
    {
        // Port names are sorted so all three lists show the same order.
        var ports = SerialPort.GetPortNames().Order().ToArray();
        foreach (var choice in new[] { port, displayPort, rxPort })
        {
            var current = choice.Text;
            choice.Items.Clear();
            choice.Items.AddRange(ports);
            // A selected port that is no longer present is added back, so an unplugged but
            // configured port stays chosen instead of being cleared.
            if (current.Length > 0 && !choice.Items.Contains(current))
            {
                choice.Items.Add(current);
            }
            choice.Text = current;
        }
    }

    void LoadHardwareChoices()
    {
        // OpenSubKey returns null when nothing was ever saved, and the built-in defaults then
        // stay.
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\PeldeVik\Attack\Hardware");
        if (key == null)
        {
            return;
        }

        // Only a stored integer 1 checks the box. A missing value or any other type leaves it
        // unchecked.
        sameFinish.Checked = key.GetValue("SameFinish") is int same && same == 1;
        foreach (var item in HardwareChoices())
        {
            if (key.GetValue(item.Key) is not string value || string.IsNullOrEmpty(value))
            {
                continue;
            }
            // Only the display port, RX port and display model accept values missing from their
            // lists. Saved device or channel names outside the fixed items are ignored.
            if (!item.Value.Items.Contains(value) &&
                item.Key is "DisplayPort" or "RxPort" or "DisplayModel")
            {
                item.Value.Items.Add(value);
            }
            if (item.Value.Items.Contains(value))
            {
                item.Value.Text = value;
            }
        }
    }

    Dictionary<string, ComboBox> HardwareChoices() => new()
    {
        ["StartDevice"] = startDevice,
        ["StartChannel"] = startChannel,
        ["FinishDevice"] = finishDevice,
        ["FinishChannel"] = finishChannel,
        ["DisplayModel"] = displayModel,
        ["DisplayPort"] = displayPort,
        ["RxPort"] = rxPort
    };

    void UpdateFinishControls()
    {
        // The finish combos are locked while same-finish is on, and also whenever the start combos
        // are disabled.
        finishDevice.Enabled = finishChannel.Enabled =
            !sameFinish.Checked && startDevice.Enabled;
        if (sameFinish.Checked)
        {
            // With same-finish on, the finish selection mirrors the start, e.g. T1/C0 on both.
            finishDevice.SelectedItem = startDevice.SelectedItem;
            finishChannel.SelectedItem = startChannel.SelectedItem;
        }
    }

    void SaveHardwareChoices()
    {
        // The hardwareChoicePersistence flag gates every registry write.
        if (!hardwareChoicePersistence)
        {
            return;
        }
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\PeldeVik\Attack\Hardware");
        foreach (var item in HardwareChoices())
        {
            // Values are stored as text, and SameFinish as an integer, matching the `is int` check
            // in LoadHardwareChoices.
            key.SetValue(item.Key, item.Value.Text);
        }
        key.SetValue("SameFinish", sameFinish.Checked ? 1 : 0);
    }

    void Commit(string message)
    {
        // After a failed save nothing further is written until a session is created or reopened.
        if (storageFailed)
        {
            throw new IOException("Sauvegarde indisponible. Ouvrir une sauvegarde avant de continuer.");
        }
        // An audit line is an ISO 8601 timestamp, the Windows user name and the message.
        race.Audit.Add($"{DateTimeOffset.Now:O} {Environment.UserName} {message}");
        if (race.Audit.Count > 2000)
        {
            // The audit keeps only the newest 2000 lines. At 2003 lines, the first 3 are removed.
            race.Audit.RemoveRange(0, race.Audit.Count - 2000);
        }
        try
        {
            Engine.Save(race, path);
        }
        catch
        {
            // The failed entry stays in memory. Disconnecting stops further timing input while
            // saves cannot be written, and the rethrow lets the caller report the failure.
            storageFailed = true;
            Disconnect();
            throw;
        }
        // The on-screen log shows only the last 500 audit lines, scrolled to the newest.
        log.Text = string.Join(Environment.NewLine, race.Audit.TakeLast(500));
        log.SelectionStart = log.TextLength;
        log.ScrollToCaret();
    }

    /// <summary>
    /// Checks storage state before a change without writing anything.
    /// </summary>
    void Guard()
    {
        if (storageFailed)
        {
            throw new IOException("Sauvegarde indisponible.");
        }
    }

    void NewRace()
    {
        // A session cannot be replaced while a heat is armed or running.
        if (race.Heats.Any(h => h.Status is "running" or "armed"))
        {
            throw new InvalidOperationException("Terminer ou annuler la manche active.");
        }
        using var dialog = new SaveFileDialog
        {
            Filter = "Session|*.json",
            InitialDirectory = folder,
            FileName = "epreuve-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        // The path and a reset failure flag must be in place before Commit. Otherwise NEW would be
        // written to the old file, or Commit would throw.
        path = dialog.FileName;
        race = new Race();
        storageFailed = false;
        // Start bookkeeping from the previous session is dropped.
        startedAt.Clear();
        Commit("NEW");
        RefreshAll();
    }

    void OpenRace()
    {
        if (race.Heats.Any(h => h.Status is "running" or "armed"))
        {
            throw new InvalidOperationException("Terminer ou annuler la manche active.");
        }
        using var dialog = new OpenFileDialog
        {
            Filter = "Session|*.json;*.bak",
            InitialDirectory = folder
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        var loaded = Engine.Load(dialog.FileName);
        // The file is rejected if two people share an Id or any heat points to an unknown person.
        // The current session stays untouched in that case.
        if (loaded.People.Select(p => p.Id).Distinct().Count() != loaded.People.Count ||
            loaded.Heats.Any(h => loaded.People.All(p => p.Id != h.PersonId)))
        {
            throw new InvalidDataException("Session incohérente.");
        }
        // Opening writes nothing, so the loaded file is not audited until the next change.
        race = loaded;
        path = dialog.FileName;
        storageFailed = false;
        startedAt.Clear();
        RefreshAll();
    }

    /// <summary>
    /// Saves a copy to the chosen file without changing path, adding an audit line or checking
    /// storageFailed. It stays usable after a save failure.
    /// </summary>
    void Backup()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "Session|*.json",
            FileName = "slalom-sauvegarde.json"
        };
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            Engine.Save(race, dialog.FileName);
        }
    }

    void FilterCandidates()
    {
        var selected = (candidate.SelectedItem as Person)?.Id;
        // Index 0 of the category list means all categories.
        var cat = category.SelectedIndex > 0 ? category.Text : "";
        candidate.Items.Clear();
        // The number must match exactly after trimming. A blank number keeps every person of the
        // category.
        candidate.Items.AddRange(race.People.Where(p =>
            (cat == "" || p.Category == cat) &&
            (number.Text.Trim() == "" || p.Number == number.Text.Trim())).Cast<object>().ToArray());
        // A single match is selected automatically. Otherwise the earlier choice is restored by Id
        // if it is still in the list.
        if (candidate.Items.Count == 1)
        {
            candidate.SelectedIndex = 0;
        }
        else if (selected != null)
        {
            var match = candidate.Items.Cast<Person>().FirstOrDefault(p => p.Id == selected);
            if (match != null)
            {
                candidate.SelectedItem = match;
            }
        }
        UpdateArmButtons();
    }

    Heat? DisarmTarget()
    {
        if (candidate.SelectedItem is not Person person)
        {
            // With no person selected, the most recently added armed heat of anyone is the target.
            return race.Heats.LastOrDefault(h => h.Status == "armed");
        }
        // With a person selected, only their armed heat for the current lap qualifies.
        return race.Heats.LastOrDefault(h =>
            h.PersonId == person.Id && h.Lap == (int)lap.Value && h.Status == "armed");
    }

    void UpdateArmButtons()
    {
        // Called from filters that may run before the buttons exist.
        if (armButton == null || disarmButton == null)
        {
            return;
        }
        // Arming is offered only when the selected person has no non-void heat for the chosen lap.
        armButton.Enabled = !storageFailed && candidate.SelectedItem is Person selected &&
            !race.Heats.Any(h => h.PersonId == selected.Id && h.Lap == (int)lap.Value && h.Status != "void");
        disarmButton.Enabled = !storageFailed && DisarmTarget() != null;
    }

    void Disarm()
    {
        Guard();
        var heat = DisarmTarget();
        if (heat == null)
        {
            return;
        }
        heat.Status = "void";
        Commit("DISARM " + heat.Id);
        RefreshAll();
    }

    void QuickArm(Func<Person, bool>? confirm = null)
    {
        // A blank number does nothing and raises no error.
        if (string.IsNullOrWhiteSpace(number.Text))
        {
            return;
        }
        FilterCandidates();
        if (candidate.Items.Count == 0)
        {
            throw new InvalidOperationException("Aucun pilote pour ce numéro et cette catégorie.");
        }
        // The first candidate is taken even when several people share the number. The category
        // narrows the choice beforehand.
        candidate.SelectedIndex = 0;
        var person = (Person)candidate.SelectedItem!;
        UpdateArmButtons();
        Guard();
        var existingHeat = race.Heats.LastOrDefault(h =>
            h.PersonId == person.Id && h.Lap == (int)lap.Value && h.Status != "void");
        // An existing non-void heat for that person and lap blocks arming. Only the interactive
        // path (confirm null) explains this in a dialog.
        if (existingHeat != null)
        {
            status.Text = Language.F("Départ non armé : {0} — manche {1} ({2}).", person, lap.Value, Language.T(existingHeat.Status));
            if (confirm == null)
            {
                Dialogs.Show(status.Text + "\n\n" +
                    Language.T("Ce numéro peut appartenir à plusieurs pilotes. Choisissez la catégorie, le pilote et la manche voulus. Pour refaire cette manche, annulez-la avec un motif."),
                    Language.T("Manche déjà existante"), MessageBoxButtons.OK);
            }
            number.Focus();
            return;
        }
        // A supplied confirm callback replaces the Yes/No dialog, and Arm runs only on true or
        // Yes.
        if (confirm != null ? confirm(person) :
            Dialogs.Show(Language.F("Armer départ ?\n{0}\nManche {1}", person, lap.Value),
                "PELDEVIK ATTACK", MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
            Arm();
        }
        number.Focus();
    }

    void Arm()
    {
        RequireLicense();
        Guard();
        if (candidate.SelectedItem is not Person person)
        {
            throw new InvalidOperationException("Sélectionner le bon pilote. Plusieurs numéros identiques nécessitent un choix explicite.");
        }
        // A session holds only live or only simulated heats. In live mode, any non-void simulated
        // heat makes this throw.
        if (race.Heats.Any(h => h.Status is not "void" && h.Simulation == hardware.Checked))
        {
            throw new InvalidOperationException("Créer une session distincte pour Live et simulation.");
        }
        var requestedLap = (int)lap.Value;
        // Laps above race.RequiredLaps are refused. A lap of 3 with 2 required laps throws.
        if (requestedLap > race.RequiredLaps)
        {
            throw new InvalidOperationException("Manche supérieure au nombre configuré.");
        }
        if (race.Heats.Any(h => h.PersonId == person.Id && h.Lap == requestedLap && h.Status != "void"))
        {
            throw new InvalidOperationException("Cette manche existe déjà. Annuler avec un motif pour la refaire.");
        }
        if (hardware.Checked && !sameFinish.Checked && StartInput == FinishInput)
        {
            throw new InvalidOperationException("Entrées départ et arrivée distinctes requises.");
        }
        // With concurrent riders, start and finish must differ. In simulation, same-finish would
        // put both on SIM C0.
        if (race.Live.Concurrent && (
            hardware.Checked && StartInput == FinishInput ||
            !hardware.Checked && sameFinish.Checked))
        {
            throw new InvalidOperationException("Plusieurs pilotes : départ et arrivée doivent être distincts.");
        }
        // A person can have only one armed or running heat at a time, whatever the lap.
        if (race.Heats.Any(h => h.PersonId == person.Id &&
            h.Status is "armed" or "running"))
        {
            throw new InvalidOperationException("Ce pilote est déjà armé ou en piste.");
        }
        race.Heats.Add(new Heat
        {
            PersonId = person.Id,
            Lap = requestedLap,
            Simulation = !hardware.Checked,
            StartInput = hardware.Checked ? StartInput : "SIM C0",
            FinishInput = hardware.Checked ? FinishInput : (sameFinish.Checked ? "SIM C0" : "SIM C1")
        });
        Commit($"ARM {person.Id} lap={requestedLap}");
        // The heat just added is the last one in the list.
        DisplayTrack(race.Heats.Last());
        RefreshAll();
    }

    void ManualPulse(string channel)
    {
        RequireLicense();
        Guard();
        // A start pulse targets the first armed heat, and any other channel targets the first
        // running heat.
        var target = channel == "c0"
            ? race.Heats.FirstOrDefault(h => h.Status == "armed")
            : race.Heats.FirstOrDefault(h => h.Status == "running");
        // When no heat is armed, a start pulse falls back to the first running heat.
        target ??= race.Heats.FirstOrDefault(h => h.Status == "running");
        var input = channel == "c0" ? (target?.StartInput ?? StartInput) : (target?.FinishInput ?? FinishInput);
        // The clock is the first word of the input, e.g. "SIM C0" gives "SIM". An empty input
        // falls back to the start device.
        var clock = input.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? startDevice.Text;
        // Time of day is truncated to four decimals, e.g. 45296.123456 s becomes 45296.1234.
        var seconds = Math.Truncate((decimal)DateTime.Now.TimeOfDay.TotalSeconds * 10000m) / 10000m;
        var signal = new TimingSignal(channel, seconds, "0", true, clock, "PC MANUAL");
        var raw = "PC MANUAL " + signal.Input + " " + seconds.ToString(CultureInfo.InvariantCulture);
        // The pulse is recorded and saved before it is applied, so it survives a failure in
        // ApplySignal.
        race.Impulses.Add(new Impulse(DateTimeOffset.Now, signal, raw));
        Commit(raw);
        // A fresh Guid gives each press a distinct identifier.
        ApplySignal(signal, target?.Simulation == true,
            "PC MANUAL " + Guid.NewGuid());
    }

    void Sim(string c)
    {
        if (hardware.Checked)
        {
            throw new InvalidOperationException("Simulation désactivée en mode Live.");
        }
        // With same-finish simulation, the running heat finishes on SIM C0, so a finish press is
        // sent as c0.
        if (c == "c1" && race.Heats.FirstOrDefault(x => x.Status == "running")?.FinishInput == "SIM C0")
        {
            c = "c0";
        }
        // Unlike manual pulses, simulated times are not truncated, recorded as impulses or audited
        // here.
        var seconds = (decimal)DateTime.Now.TimeOfDay.TotalSeconds;
        ApplySignal(new TimingSignal(c, seconds, "0", false, "SIM", ""), true, "SIM " + Guid.NewGuid());
    }

    void ReceiveFrame(string raw, bool simulation, string source = "SIM", string deviceId = "")
    {
        Guard();
        // The raw frame is audited before parsing, with CR and LF escaped so the entry stays on
        // one line.
        Commit("FRAME " + source + " " + deviceId + " " +
            raw.Replace("\r", "\\r").Replace("\n", "\\n"));
        var signal = Engine.Parse(raw);
        if (signal == null)
        {
            // An unparsable frame is kept only in the audit.
            status.Text = "Trame conservée, non exploitable automatiquement / Nur protokolliert";
            return;
        }
        // The clock is replaced by the receiving source, e.g. DIAG for manual frames.
        signal = signal with { Clock = source, DeviceId = deviceId };
        race.Impulses.Add(new Impulse(DateTimeOffset.Now, signal, raw));
        Commit("IMPULSE " + signal.Input + " " + deviceId);
        // Impulses are stored even without a licence, but are not applied.
        if (!LicenseAllowed)
        {
            return;
        }
        // Hardware frames are only stored while live mode is off. Simulated frames pass through.
        if (!simulation && !hardware.Checked)
        {
            status.Text = "Impulsion conservée ; Live désactivé.";
            return;
        }
        // The identifier combines date, source, device, channel and time. The same frame from the
        // same source on the same day yields the same identifier.
        ApplySignal(signal, simulation, $"{DateTime.Today:yyyyMMdd}|{source}|{deviceId}|{signal.Channel}|{signal.Time}");
    }
}
