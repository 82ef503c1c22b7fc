/*
 * Routes timing signals from the simulator or an MT1 serial controller into heats, lets heats and
 * penalties be edited through prompted corrections, and redraws the window. Each change goes
 * through Commit and then RefreshAll, which rebinds the category lists, heat grids and result tabs
 * and updates the clock and the penalty target. ApplySignal moves a heat from armed to running on
 * its start input, and from running to finished on its finish input. Connect splits serial bytes
 * into carriage-return frames on a background thread and hands each frame to the UI thread through
 * BeginInvoke. A generation counter, bumped on each connect and disconnect, drops frames queued by
 * an earlier connection.
 */
namespace NortaNo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

public partial class MainWindow : Form
{
    // === Timing signals & live acquisition ===

    void ApplySignal(TimingSignal s, bool simulation, string id)
    {
        RequireLicense();
        Guard();
        if (race.Signals.Contains(id)) { status.Text = "Doublon ignoré / Duplikat ignoriert"; return; }
        // The id is recorded before any heat is matched, so a repeated id is ignored even when its
        // first arrival was unassigned or rejected.
        race.Signals.Add(id);
        // Outside concurrent mode the signal goes to the first running heat, else the first armed
        // one, whatever its input.
        var running = race.Heats.FirstOrDefault(x => x.Status == "running");
        var armed = race.Heats.FirstOrDefault(x => x.Status == "armed");
        var h = running ?? armed;
        // In concurrent mode the signal's input picks the heat: a running heat finishing on that
        // input, preferring the one selected in the active grid, else an armed heat starting on
        // that input.
        if (race.Live.Concurrent)
        {
            var concurrentArmed = race.Heats.FirstOrDefault(x => x.Status == "armed" && x.StartInput == s.Input);
            var concurrentRunning = race.Heats.Where(x => x.Status == "running" && x.FinishInput == s.Input).ToList();
            var selected = SelectedId(active);
            h = concurrentRunning.FirstOrDefault(x => x.Id == selected)
                ?? concurrentRunning.FirstOrDefault() ?? concurrentArmed;
        }
        if (h == null) { Commit("UNASSIGNED " + id); return; }
        // A simulated signal cannot drive a live heat, and a live signal cannot drive a simulated
        // one.
        if (h.Simulation != simulation) { Commit("SOURCE MISMATCH " + id); return; }
        // A heat without its own inputs uses SIM C0 and SIM C1 in simulation, and the window's
        // configured start and finish inputs otherwise.
        var start = string.IsNullOrEmpty(h.StartInput) ? (simulation ? "SIM C0" : StartInput) : h.StartInput;
        var finish = string.IsNullOrEmpty(h.FinishInput) ? (simulation ? "SIM C1" : FinishInput) : h.FinishInput;
        if (s.Input == start && h.Status == "armed")
        {
            h.StartSignal = s;
            h.Start = s.Time;
            h.ReceivedStart = DateTimeOffset.Now;
            h.Status = "running";
            // The monotonic timestamp feeds the running display in TickClock; the signal time
            // stays the official start.
            startedAt[h.Id] = Stopwatch.GetTimestamp();
            // StartedAt is kept from the first start of the race only, and the remaining-time sync
            // point moves only when the flag changes to green.
            race.Live.StartedAt ??= DateTimeOffset.UtcNow;
            if (race.Live.RaceFlag != "GREEN FLAG") race.Live.RemainingSyncedAt = DateTimeOffset.UtcNow;
            race.Live.RaceFlag = "GREEN FLAG";
            LiveModel.Record(race, h, s, "START", DateTimeOffset.Now);
            Commit("START " + h.Id + " " + s.Time);
            DisplayTrack(h);
        }
        else if (s.Input == finish && h.Status == "running")
        {
            // A finish more than 3600 s after the start, as measured by Engine.Elapsed, is logged
            // and leaves the heat running.
            if (Engine.Elapsed(h.Start!.Value, s.Time) > 3600) { Commit("ARRIVAL REJECTED duration > 1h " + id); return; }
            h.FinishSignal = s;
            h.Finish = s.Time;
            h.Status = "finished";
            LiveModel.Record(race, h, s, "FINISH", DateTimeOffset.Now);
            Commit("FINISH " + h.Id + " " + s.Time);
        }
        else Commit("UNASSIGNED " + id);
        RefreshAll();
    }

    // === Heat & penalty editing ===

    string? SelectedId(DataGridView grid)
        => grid.SelectedRows.Count == 0 ? null : Convert.ToString(grid.SelectedRows[0].Cells["ID"].Value);

    /// <summary>
    /// Prefers the selection in the active grid and falls back to the arrivals grid; returns null
    /// when neither has a row selected or the id matches no heat.
    /// </summary>
    Heat? SelectedHeat()
    {
        var id = SelectedId(active) ?? SelectedId(arrivals);
        return race.Heats.FirstOrDefault(h => h.Id == id);
    }

    /// <summary>
    /// Registers the button so UpdatePenaltyTarget can enable or disable every penalty action
    /// together.
    /// </summary>
    Button PenaltyButton(string text, Action action)
    {
        var button = B(text, action);
        penaltyActions.Add(button);
        return button;
    }

    /// <summary>
    /// Engine.PenaltyTarget picks the heat that receives penalties from the race and the selected
    /// heat id, which may be null.
    /// </summary>
    Heat? CurrentPenaltyTarget() => Engine.PenaltyTarget(race, SelectedHeat()?.Id);

    Heat RequirePenaltyTarget()
        => CurrentPenaltyTarget()
            ?? throw new InvalidOperationException("Aucun pilote parti. Déclencher un départ avant d’ajouter une pénalité.");

    void UpdatePenaltyTarget()
    {
        var target = CurrentPenaltyTarget();
        foreach (var button in penaltyActions) button.Enabled = target is not null;
        if (target is null)
        {
            penaltyTargetLabel.Text = Language.T("Pénalités : aucun pilote parti.");
            return;
        }
        // The target's PersonId must exist in race.People, because First throws otherwise.
        var person = race.People.First(p => p.Id == target.PersonId);
        penaltyTargetLabel.Text = Language.F("Pénalités pour {0}",
            $"#{person.Number} · {person.Name} · {Language.T("Manche")} {target.Lap} · {Language.T(target.Status)}");
    }

    /// <summary>
    /// Reads the penalty form fields; Obstacle is trimmed so the blank check in AcceptFault rejects
    /// whitespace-only input.
    /// </summary>
    void AddFault(int station) => AcceptFault(RequirePenaltyTarget(), new Fault
    {
        Station = station,
        Obstacle = obstacle.Text.Trim(),
        Passage = (int)passage.Value,
        Kind = faultKind.Text,
        Shape = shape.Text,
        Seconds = faultSeconds.Value
    });

    void AcceptFault(Heat h, Fault f)
    {
        Guard();
        // Penalties apply only once a heat has started: armed and void heats are refused, while
        // running, finished and any other states accept them.
        if (h.Status is "armed" or "void")
            throw new InvalidOperationException("La manche doit avoir démarré.");
        if (string.IsNullOrWhiteSpace(f.Obstacle)) throw new InvalidDataException("Obstacle requis.");
        // Profile rules: the stop kind is allowed only for ADAC profiles, and Rallye and GLP
        // profiles accept only the seconds kind.
        if (!race.Profile.StartsWith("ADAC") && f.Kind == "stop")
            throw new InvalidDataException("Faute Haltelinie réservée au profil kart.");
        if ((race.Profile.StartsWith("Rallye") || race.Profile.StartsWith("GLP ·")) && f.Kind != "seconds")
            throw new InvalidOperationException("Choisir seconds et indiquer le barème pour cette discipline.");
        // A fault whose EventId already exists in any heat is dropped silently, so replaying the
        // same event adds it only once.
        if (race.Heats.SelectMany(x => x.Faults).Any(x => x.EventId == f.EventId)) return;
        h.Faults.Add(f);
        Commit("PENALTY " + h.Id + " " + JsonSerializer.Serialize(f));
        RefreshAll();
    }

    static string? Reason()
        => Prompt("Motif obligatoire / Begründung", "Correction décidée par : ");

    void CorrectTime()
    {
        var h = SelectedHeat() ?? throw new InvalidOperationException("Sélectionner une arrivée.");
        if (h.Status != "finished") throw new InvalidOperationException("La manche doit être arrivée.");
        // The prompt is prefilled with the current net time in invariant format, such as 63.25.
        var raw = Prompt("Temps net en secondes / Nettozeit", h.Raw?.ToString(CultureInfo.InvariantCulture) ?? "");
        if (raw is null) return;
        // A comma is accepted as the decimal separator, and AllowDecimalPoint rejects signs and
        // thousands separators. For example, 62,4 becomes 62.4 and is kept, while 0 or 3600.5 is
        // refused.
        if (!decimal.TryParse(raw.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var seconds) || seconds is <= 0m or > 3600)
            throw new InvalidDataException("Temps attendu entre 0 et 3600 secondes.");
        var reason = Reason();
        // An empty reason or a closed prompt abandons the edit without changes.
        if (string.IsNullOrWhiteSpace(reason)) return;
        Guard();
        // The previous net time is captured for the audit line before the correction overrides it.
        var old = h.Raw;
        h.CorrectedSeconds = seconds;
        Commit($"EDIT TIME {h.Id} old={old} new={seconds} reason={reason}");
        RefreshAll();
    }

    void SetState(string state)
    {
        var h = SelectedHeat() ?? throw new InvalidOperationException("Sélectionner une manche.");
        var reason = Reason();
        if (string.IsNullOrWhiteSpace(reason)) return;
        Guard();
        var old = h.Status;
        // The new state is written as given, with no transition check; the old state goes into the
        // audit line.
        h.Status = state;
        Commit($"STATE {h.Id} {old}->{state} reason={reason}");
        RefreshAll();
    }

    void VoidFault()
    {
        // Only the most recent non-voided fault of the penalty target is voided; earlier faults
        // need repeated calls.
        var f = RequirePenaltyTarget().Faults.LastOrDefault(f => !f.Voided)
            ?? throw new InvalidOperationException("Aucune faute.");
        var reason = Reason();
        if (string.IsNullOrWhiteSpace(reason)) return;
        Guard();
        f.Voided = true;
        Commit("VOID PENALTY " + f.EventId + " reason=" + reason);
        RefreshAll();
    }

    static string? Prompt(string label, string initial)
    {
        // Returns the text when OK is pressed and null when the dialog is closed any other way;
        // both the label and the initial text pass through Language.T.
        using var f = new Form { Text = Language.T(label), Width = 580, Height = 175, StartPosition = FormStartPosition.CenterParent };
        var t = new TextBox { Text = Language.T(initial), Dock = DockStyle.Top };
        var ok = new Button { Text = "Valider / OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
        f.Controls.Add(t);
        f.Controls.Add(ok);
        f.AcceptButton = ok;
        Appearance.Apply(f);
        return f.ShowDialog() == DialogResult.OK ? t.Text : null;
    }

    // === Display refresh ===

    void RefreshAll()
    {
        // updating is raised while the category list and grids are rebound, and lowered before the
        // filtering and result refreshes run.
        updating = true;
        var previous = category.Text;
        category.Items.Clear();
        category.Items.Add("Toutes / Alle");
        category.Items.AddRange(race.People.Select(p => p.Category).Distinct().Order().Cast<object>().ToArray());
        // Restores the previous category if it still exists, otherwise falls back to the
        // all-categories entry at index 0.
        category.SelectedIndex = category.Items.Contains(previous) ? category.Items.IndexOf(previous) : 0;
        profile.SelectedItem = race.Profile;
        // The lap count is clamped to 1..99 before it is fed to the numeric control.
        required.Value = Math.Clamp(race.RequiredLaps, 1, 99);
        people.DataSource = race.People.Select(p => new { p.Number, p.Name, p.Category, p.Vehicle, p.Club, p.BirthYear }).ToList();
        SetHeats(active, race.Heats.Where(h => h.Status is "armed" or "running"));
        // Arrivals list every heat that is not armed or running, newest first, by reversing the
        // race order.
        SetHeats(arrivals, race.Heats.Where(h => h.Status is not ("armed" or "running")).Reverse());
        updating = false;
        FilterCandidates();
        RefreshResults();
        PublishLive();
        DisplayTick(true);
        // The log shows only the last 500 audit entries.
        log.Text = string.Join(Environment.NewLine, race.Audit.TakeLast(500));
        TickClock();
        UpdatePenaltyTarget();
    }

    void SetHeats(DataGridView grid, IEnumerable<Heat> heats)
    {
        // The selected heat id is captured before rebinding and reselected afterwards by matching
        // the ID column.
        var selected = SelectedId(grid);
        grid.DataSource = heats.Select(h => new
        {
            ID = h.Id, Pilote = race.People.First(p => p.Id == h.PersonId).ToString(), h.Lap, h.Status,
            Net = h.Raw?.ToString("0.00"),
            Penalite = Engine.Penalty(h, race.Profile).ToString("0.00"),
            Source = h.Simulation ? "SIM" : "LIVE"
        }).ToList();
        grid.ClearSelection();
        if (selected is not null) foreach (DataGridViewRow row in grid.Rows)
            if (Convert.ToString(row.Cells["ID"].Value) == selected) row.Selected = true;
        // ID stays bound for selection lookups but is hidden from view.
        if (grid.Columns.Contains("ID")) grid.Columns["ID"].Visible = false;
    }

    object ResultData(List<Result> rows)
    {
        // Gaps are measured against the rank-1 total; with no rank-1 row every gap shows a dash.
        var lead = rows.FirstOrDefault(r => r.Rank == 1)?.Total;
        // Net is total minus penalty. With a leader at 60.00 and a row at 62.50, the gap formats
        // as +2.50, and the leader shows 0.00 through the format's zero section. Rows with no
        // completed heat or with rank 0 show dashes.
        return rows.Select(r => new
        {
            Rang = r.Rank > 0 ? r.Rank.ToString() : "—",
            Dossard = r.Person.Number,
            Pilote = r.Person.Name,
            Classe = r.Person.Category,
            Net = r.Completed > 0 ? (r.Total - r.Penalty).ToString("0.00") : "—",
            Penalite = r.Penalty.ToString("0.00"),
            Total = r.Completed > 0 ? r.Total.ToString("0.00") : "—",
            Ecart = r.Rank > 0 && lead.HasValue ? (r.Total - lead.Value).ToString("+0.00;-0.00;0.00") : "—",
            Manche = r.SelectedLap > 0 ? r.SelectedLap.ToString() : "—",
            Completed = r.Completed.ToString(),
            État = r.State
        }).ToList();
    }

    void RefreshResults()
    {
        // Nothing is computed until the result tabs are placed in a parent.
        if (resultTabs.Parent is null) return;
        RefreshResultCategories();
        // Index 0 or no selection means all categories, passed on as an empty string.
        var selectedCategory = category.SelectedIndex <= 0 ? "" : category.Text;
        ranking.DataSource = ResultData(Engine.Results(race, selectedCategory));
        // There is one tab per required lap plus Cumul and Meilleure manche, so 3 required laps
        // give 5 tabs. The tabs are rebuilt only when that count changes.
        var tabShapeChanged = resultTabs.TabPages.Count != race.RequiredLaps + 2;
        if (tabShapeChanged)
        {
            // rebuildingResults makes RefreshResultView ignore tab selection changes while tabs
            // are removed and added.
            rebuildingResults = true;
            var selectedView = resultTabs.SelectedTab?.Name ?? "sum";
            // The shared results grid is detached first so that disposing the old tab pages does
            // not dispose it.
            if (results.Parent is Control oldTabPanel) oldTabPanel.Controls.Remove(results);
            while (resultTabs.TabPages.Count > 0) { var old = resultTabs.TabPages[0]; resultTabs.TabPages.Remove(old); old.Dispose(); }
            for (var i = 1; i <= race.RequiredLaps; i++)
                resultTabs.TabPages.Add(new TabPage(Language.F("Manche {0}", i)) { Name = "lap" + i, Tag = i });
            resultTabs.TabPages.Add(new TabPage(Language.T("Cumul")) { Name = "sum" });
            resultTabs.TabPages.Add(new TabPage(Language.T("Meilleure manche")) { Name = "best" });
            // The previously selected tab is restored by name, or Cumul if that lap no longer
            // exists.
            resultTabs.SelectedTab = resultTabs.TabPages[selectedView] ?? resultTabs.TabPages["sum"];
            Appearance.Apply(resultTabs);
            rebuildingResults = false;
        }
        RefreshResultView();
    }

    void RefreshResultCategories()
    {
        var previous = resultCategory.Text;
        var categories = race.People.Select(p => p.Category).Distinct().Order().ToArray();
        // Items are replaced only when the sorted category set differs, which keeps the current
        // selection otherwise.
        if (!resultCategory.Items.Cast<string>().SequenceEqual(categories))
        {
            resultCategory.Items.Clear();
            resultCategory.Items.AddRange(categories);
            if (categories.Contains(previous)) resultCategory.SelectedItem = previous;
            else if (categories.Length > 0) resultCategory.SelectedIndex = 0;
        }
        // An active filter on a category that no longer has any people is cleared.
        if (resultCategoryFilter.Length > 0 && !categories.Contains(resultCategoryFilter))
            resultCategoryFilter = "";
        // The picker is locked while a filter is active, and the button switches between applying
        // and removing the filter.
        resultCategory.Enabled = resultCategoryFilter.Length == 0;
        if (resultFilterButton is not null)
        {
            resultFilterButton.Text = Language.T(resultCategoryFilter.Length == 0 ? "Filtrer" : "Retirer filtre");
            resultFilterButton.Enabled = resultCategory.Items.Count > 0;
        }
    }

    void ToggleResultFilter()
    {
        // An active filter is removed; otherwise the picked category becomes the filter.
        if (resultCategoryFilter.Length > 0)
            resultCategoryFilter = "";
        else if (resultCategory.SelectedItem is string selected)
            resultCategoryFilter = selected;
        RefreshResultCategories();
        RefreshResultView();
    }

    void RefreshResultView()
    {
        if (rebuildingResults) return;
        var page = resultTabs.SelectedTab;
        if (page is null) return;
        // The single results grid moves to whichever tab is selected.
        if (!ReferenceEquals(results.Parent, page))
        {
            results.Parent?.Controls.Remove(results);
            page.Controls.Add(results);
            Appearance.Apply(results);
        }
        // Lap tabs carry their lap number in Tag, Cumul and Meilleure manche have none, and the
        // best tab is flagged by its name.
        results.DataSource = ResultData(ResultViews.Calculate(race, resultCategoryFilter,
            page.Tag as int?, page.Name == "best"));
        // The class column is hidden when the view is filtered to one category.
        if (results.Columns.Contains("Classe"))
            results.Columns["Classe"].Visible = resultCategoryFilter.Length == 0;
    }

    void TickClock()
    {
        // This makes the same choice as the non-concurrent mode of ApplySignal: the first running
        // heat, else the first armed one.
        var heat = race.Heats.FirstOrDefault(h => h.Status == "running")
            ?? race.Heats.FirstOrDefault(h => h.Status == "armed");
        if (heat is null) { clockLabel.Text = "—"; return; }
        if (heat.Status == "armed") { clockLabel.Text = "ARMÉ / SCHARF"; return; }
        // Elapsed time comes from the stopwatch timestamp set at start. A running heat without
        // one, such as a heat not started through ApplySignal in this window, shows the recovery
        // text.
        clockLabel.Text = startedAt.TryGetValue(heat.Id, out var t)
            ? Engine.RunningTime(Stopwatch.GetElapsedTime(t).TotalSeconds)
            : "REPRISE / RECOVERY";
    }

    void Export()
    {
        using var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "classement-provisoire.csv" };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        // The title names the selected tab and, when one is set, the category filter.
        var title = Language.T("PROVISOIRE - PELDEVIK ATTACK") + " — " + resultTabs.SelectedTab?.Text
            + (resultCategoryFilter.Length > 0 ? " — " + resultCategoryFilter : "");
        var lines = new List<string>
        {
            title,
            string.Join(';', results.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible).Select(c => Csv(c.HeaderText)))
        };
        // Only visible columns are written, separated by semicolons, with État values translated;
        // the file is written as UTF-8 with a byte order mark.
        foreach (DataGridViewRow r in results.Rows)
            lines.Add(string.Join(';', r.Cells.Cast<DataGridViewCell>()
                .Where(c => c.OwningColumn!.Visible)
                .Select(c => Csv(c.OwningColumn?.Name == "État" ? Language.T(Convert.ToString(c.Value) ?? "") : c.Value))));
        File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
    }

    // === Serial connection (MT1 controller) ===

    void Connect()
    {
        RequireLicense();
        Guard();
        if (!hardware.Checked) throw new InvalidOperationException("Cocher acquisition réelle.");
        if (!sameFinish.Checked && StartInput == FinishInput)
            throw new InvalidOperationException("Canaux départ et arrivée distincts requis.");
        // Incrementing the generation makes frames still queued from a previous port fail the
        // check in the UI callback, so they are dropped.
        var generation = ++mt1Generation;
        mt1.Dispose();
        serial?.Dispose();
        // The buffer is cleared under the same lock the receive handler uses, so no partial frame
        // from the old port carries over.
        lock (serialLock) serialBuffer.Clear();
        // The port uses 8 data bits, no parity, one stop bit and no handshake; int.Parse throws on
        // a non-numeric baud text.
        serial = new SerialPort(port.Text, int.Parse(baud.Text), Parity.None, 8, StopBits.One)
        { Handshake = Handshake.None };
        // SerialPort raises DataReceived on a secondary thread, so the buffer is guarded by
        // serialLock and control updates go through BeginInvoke.
        serial.DataReceived += (_, _) =>
        {
            try { lock (serialLock)
            {
                serialBuffer.Append(serial.ReadExisting());
                // Each carriage return ends one frame, and leading line feeds are stripped. For
                // example, a buffer holding \nA1\rB2 yields the frame A1 and keeps B2 until more
                // bytes arrive.
                for (var index = serialBuffer.ToString().IndexOf('\r');
                     index >= 0;
                     index = serialBuffer.ToString().IndexOf('\r'))
                {
                    var frame = serialBuffer.ToString(0, index).TrimStart('\n');
                    serialBuffer.Remove(0, index + 1);
                    BeginInvoke(() => { try { if (generation == mt1Generation) ReceiveFrame(frame, false, "MT1", "COM:" + port.Text); } catch (Exception error) { status.Text = error.Message; } });
                }
                // More than 8192 bytes without a terminator are discarded whole.
                if (serialBuffer.Length > 8192)
                {
                    serialBuffer.Clear();
                    BeginInvoke(() => status.Text = "Trame trop longue rejetée");
                }
            } }
            catch (Exception error) { if (!IsDisposed) BeginInvoke(() => status.Text = error.Message); }
        };
        // The handler is attached before Open; after the port opens, the port and channel controls
        // stay locked until Disconnect.
        serial.Open();
        port.Enabled = baud.Enabled = startDevice.Enabled = finishDevice.Enabled =
            startChannel.Enabled = sameFinish.Enabled = finishChannel.Enabled = false;
        status.Text = "COM connecté : " + port.Text;
        Commit("CONNECTED " + port.Text);
    }

    void Disconnect()
    {
        // Bumping mt1Generation invalidates frames already queued by the serial handler, and
        // usbGeneration is bumped alongside it.
        usbGeneration++;
        mt1Generation++;
        connectorPort.Enabled = connectorHost.Enabled = true;
        device.Dispose();
        mt1.Dispose();
        usbAssignments.Clear();
        usbDevices.Items.Clear();
        usbNumbers.Clear();
        serial?.Dispose();
        serial = null;
        lock (serialLock) serialBuffer.Clear();
        // finishChannel is not re-enabled here; UpdateFinishControls decides its state.
        port.Enabled = baud.Enabled = startDevice.Enabled = startChannel.Enabled = sameFinish.Enabled = true;
        UpdateFinishControls();
        status.Text = "COM déconnecté / getrennt";
    }
}
