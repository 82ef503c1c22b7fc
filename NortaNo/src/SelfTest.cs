/*
 * Runs the application's built-in checks in sequence: timing-line parsing, elapsed time, profile
 * penalties, points, ranking, save and load, a loopback TCP feed, CSV import, penalty targeting,
 * clock formatting and translations, then the ResultViews checks. A local check function throws on
 * the first failure and otherwise records a PASS line. The collected lines are written to
 * self-test-results.txt beside the executable only when every check passes. Several checks reuse
 * and change the same heat or race, so their order matters.
 */
using System.Net;
using System.Net.Sockets;

namespace NortaNo;

internal static class SelfTest
{
    public static void Run()
    {
        // Throwing on a failure ends the run before the results file is written.
        var checks = new List<string>(); void check(string name, bool ok) { if (!ok) throw new Exception("FAIL " + name); checks.Add("PASS " + name); }
        // Time of day becomes seconds: 15*3600 + 43*60 + 49.8863 = 56629.8863, and either a comma
        // or a dot may separate the fraction.
        var start = Engine.Parse("0001 c0  15:43:49,8863 00");
        check("ALGE comma / start", start?.Channel == "c0" && start.Time == 56629.8863m);
        check("ALGE finish", Engine.Parse(" 0005 c1  15:43:51.6464 00")?.Time == 56631.6464m);
        // Lines prefixed with m or c must yield null rather than a timing event.
        check("memory ignored", Engine.Parse("m0007 c0 15:43:59,9927 00") == null);
        check("delete ignored", Engine.Parse("c0007 c0 15:43:59,9927 00") == null);
        check("invalid hour ignored", Engine.Parse("0001 c0 25:00:00.0000 00") == null);
        check("manual distinguishable", Engine.Parse("0015 c0M 15:43:55,6200 00")?.Manual == true);
        // A finish after midnight wraps around: the expected 0.3 equals 0.2 + 86400 - 86399.9.
        check("midnight", Engine.Elapsed(86399.9m, .2m) == .3m);
        check("precision", Engine.Elapsed(10.1234m, 50.1235m) == 40.0001m);
        // This fault list is reshaped step by step below, and each expected penalty depends on the
        // edits before it.
        var kartFaults = new Heat { Faults = [.. Enumerable.Range(0, 8).Select(i => new Fault())] };
        // Eight default faults are capped at 10 under the kart profile.
        check("kart obstacle cap", Engine.Penalty(kartFaults, "ADAC Kart 2026") == 10m);
        kartFaults.Faults.ForEach(f => f.Shape = "left");
        check("kart lane side", Engine.Penalty(kartFaults, "ADAC Kart 2026") == 2m);
        // Adding a single right-side fault raises the side penalty from 2 to 4.
        kartFaults.Faults.Add(new() { Shape = "right" });
        check("kart lane two sides", Engine.Penalty(kartFaults, "ADAC Kart 2026") == 4m);
        kartFaults.Faults.ForEach(f => f.Shape = "lane");
        check("auto lane cap", Engine.Penalty(kartFaults, "DMSB Slalom 2026") == 15m);
        kartFaults.Faults.ForEach(f => f.Shape = "turn"); check("auto turn cap", Engine.Penalty(kartFaults, "DMSB Slalom 2026") == 3m);
        // A miss replaces the cone penalties with 15, and voiding it brings back the capped 3.
        kartFaults.Faults.Add(new() { Kind="miss" }); check("miss replaces cones", Engine.Penalty(kartFaults, "DMSB Slalom 2026") == 15m);
        kartFaults.Faults.Last().Voided = true; check("void penalty", Engine.Penalty(kartFaults, "DMSB Slalom 2026") == 3m);
        // Four missed obstacles, numbered 1 to 4, make the heat not classified.
        kartFaults.Faults = [.. Enumerable.Range(1,4).Select(i => new Fault{Obstacle=i.ToString(),Kind="miss"})]; check("four missed tasks NW", Engine.NotClassified(kartFaults, "DMSB Slalom 2026"));
        check("points first of ten", Engine.NordbayernPoints(10,1) == 10); check("points last", Engine.NordbayernPoints(10,10) == 1); check("points single", Engine.NordbayernPoints(1,1) == 1); check("points round", Engine.NordbayernPoints(3,1) == 7.67m);
        var a = new Person { Name = "A", Number = "1", Category = "K1" }; var b = new Person { Name = "B", Number = "1", Category = "K2" };
        // Both people share start number 1 but are in different categories; a has two runs of 40
        // and 41, while b has one run of 20.
        var race = new Race { People = [a, b], Heats =
        [
            new() { PersonId = a.Id, Lap = 1, Status = "finished", Start = 0, Finish = 40 },
            new() { PersonId = a.Id, Lap = 2, Status = "finished", Start = 100, Finish = 141 },
            new() { PersonId = b.Id, Lap = 1, Status = "finished", Start = 0, Finish = 20 }
        ] };
        var ranked = Engine.Results(race);
        // b's single 20-second run must not outrank a's complete result, and b stays unranked.
        check("incomplete cannot outrank complete", ranked[0].Person.Id == a.Id && ranked[1].Rank == 0);
        check("category filter", Engine.Results(race, "K2").Count == 1);
        // Both people now total 81 over two runs, and b is expected first.
        race.Heats.Add(new() { PersonId = b.Id, Lap = 2, Status = "finished", Start = 100, Finish = 161 });
        ranked = Engine.Results(race); check("kart best net tie", ranked[0].Person.Id == b.Id);
        race.Heats.Last().Status = "void"; check("void heat excluded", Engine.Results(race).Single(r => r.Person.Id == b.Id).Completed == 1);
        // Saving twice is needed so that the second save leaves a .bak file.
        var file = Path.Combine(Path.GetTempPath(), "fennovio-test-" + Guid.NewGuid() + ".json"); Engine.Save(race, file); Engine.Save(race, file);
        var loaded = Engine.Load(file); check("persistent identity", loaded.People[0].Id == a.Id); check("backup exists", File.Exists(file + ".bak")); File.Delete(file); File.Delete(file + ".bak");
        var relative = new Race { Profile = "GLP-Slalom · référence manche 1", People = [a], Heats =
        [
            new() { PersonId = a.Id, Lap = 1, Status = "finished", Start = 0, Finish = 50, ExtraPenalty = 3 },
            new() { PersonId = a.Id, Lap = 2, Status = "finished", Start = 100, Finish = 151, ExtraPenalty = 3 }
        ] };
        // The deviation from the lap 1 reference is 1; adding both runs' penalties, 3 + 3, gives
        // 7.
        check("GLP slalom no penalty cancellation", Engine.Results(relative)[0].Total == 7);
        relative.Profile = "GLP · temps imposés"; check("GLP missing target no rank", Engine.Results(relative)[0].Rank == 0);
        // |50 - 49| + 3 + |51 - 52| + 3 = 8.
        relative.Targets = new() { [1] = 49, [2] = 52 }; check("GLP absolute deviations", Engine.Results(relative)[0].Total == 8);
        // Rally stages are summed: 50 + 3 + 51 + 3 = 107.
        relative.Profile = "Rallye · spéciales"; check("rally stage sum", Engine.Results(relative)[0].Total == 107);
        // Rally times are cut to tenths, not rounded.
        check("rally tenth precision", Engine.Quantize(42.987m, relative.Profile) == 42.9m);
        // b also totals 107, and the check expects b ahead.
        relative.People.Add(b); relative.Heats.AddRange(
        [
            new() { PersonId = b.Id, Lap = 1, Status = "finished", Start = 0, Finish = 50, ExtraPenalty = 3 },
            new() { PersonId = b.Id, Lap = 2, Status = "finished", Start = 100, Finish = 150, ExtraPenalty = 4 }
        ]); check("rally tie subsequent stage", Engine.Results(relative)[0].Person.Id == b.Id);
        // Port 0 lets the system pick a free loopback port; received is filled from the reader's
        // callback, which is why it is locked.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; var received = new List<string>();
        using (var hardware = new Hardware())
        {
            hardware.Tcp("127.0.0.1", port, line => { lock (received) received.Add(line); }).GetAwaiter().GetResult(); using var client = listener.AcceptTcpClient();
            // The first line arrives in two writes, and the second ends with a bare carriage
            // return; both must still arrive as separate lines within three seconds.
            var raw = client.GetStream(); raw.Write("0001 c0 12:00:"u8); raw.Write("00.0000 00\r\n0001 c1 12:00:40.0000 00\r"u8);
            var splitReceived = SpinWait.SpinUntil(() => { lock (received) return received.Count >= 2; }, 3000);
            check("TCP split frames", splitReceived && Engine.Parse(received[0])?.Channel == "c0" && Engine.Parse(received[1])?.Channel == "c1");
        }
        listener.Stop();
        var csv = Path.Combine(Path.GetTempPath(), "slalom-import-" + Guid.NewGuid() + ".csv");
        File.WriteAllText(csv, "Name;Klasse;Startnummer;Fahrzeug;Club\nAlpha;K1;001;Kart 1;A\nBeta;K2;001;Kart 2;B\n", System.Text.Encoding.UTF8);
        // The columns are in a different order from the fields, and start number 001 must keep its
        // leading zeros.
        using (var importer = new ImportWindow(csv)) { var imported = importer.TestImport(); check("CSV mapping reordered columns", imported.Count == 2 && imported[0].Name == "Alpha" && imported[0].Number == "001" && imported[1].Category == "K2"); }
        File.Delete(csv);
        // The extra 5 plus the 30-second fault gives 35, and the voided 10 is ignored.
        check("explicit seconds and void", Engine.Penalty(new Heat { ExtraPenalty = 5, Faults = [new Fault { Kind = "seconds", Seconds = 30 }, new Fault { Kind = "seconds", Seconds = 10, Voided = true }] }, "Rallye · spéciales") == 35m);
        // Kept so the user's language can be restored after the language checks.
        var originalLanguage = Language.Current;
        var finished = new Heat { Status = "finished" }; var running = new Heat { Status = "running" }; var armed = new Heat { Status = "armed" }; var penaltyRace = new Race { Heats = [finished, running, armed] };
        // With no selection the running heat gets the penalty; an armed heat is never a target,
        // and with only armed heats there is none.
        check("automatic penalty on course", Engine.PenaltyTarget(penaltyRace, null) == running);
        check("manual late penalty", Engine.PenaltyTarget(penaltyRace, finished.Id) == finished);
        check("armed selection cannot receive penalty", Engine.PenaltyTarget(penaltyRace, armed.Id) == running);
        // Once nothing is running, the later of the two finished heats is chosen.
        running.Status = "finished"; check("automatic latest finish penalty", Engine.PenaltyTarget(penaltyRace, null) == running);
        check("penalty unavailable before start", Engine.PenaltyTarget(new Race(){Heats=[armed]}, null) == null);
        Language.Set("fr", false);
        // 59.999 shows as 59,99: hundredths are truncated, and the decimal mark follows the
        // language.
        check("clock below minute", Engine.RunningTime(59.999) == "59,99");
        check("clock minute boundary", Engine.RunningTime(60) == "1:00,00");
        check("clock multiple minutes", Engine.RunningTime(125.5) == "2:05,50");
        Language.Set("en", false);
        check("clock English separator", Engine.RunningTime(60) == "1:00.00");
        Language.Set("fr", false);
        check("French UI", Language.T("Search for Timy") == "Rechercher Timy");
        Language.Set("de", false); check("German UI", Language.T("Search for Timy") == "Timy suchen");
        Language.Set("en", false);
        check("English UI", Language.T("Sélectionner une manche.") == "Select a run.");
        check("translated post template", Language.T("Posten 7") == "Post 7");
        check("invariant hardware and profiles", Engine.Parse("0001 c0 12:00:00.0000 00")?.Channel == "c0" && Engine.Penalty(new Heat { Faults = [new Fault { Kind = "cone" }] }, "ADAC Kart 2026") == 2);
        // Guards against a translation resource that has lost entries.
        check("complete language resource", Language.ResourceCount > 170);
        Language.Set(originalLanguage, false);
        // The ResultViews checks use the same check function, so their PASS lines go into this
        // file too.
        ResultViewsTests.Run(check);
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test-results.txt"), checks);
    }
}
