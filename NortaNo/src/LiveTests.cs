/*
 * Runs an end-to-end self-check of the live timing output: it builds a two-person race in memory,
 * records start and finish passings, and asserts on the built snapshots, the text blocks, a save
 * and reload round trip, and loopback TCP servers. Check throws on the first false result, so each
 * later check runs only when every earlier one passed. The socket checks share one connection and
 * depend on order, because each ReadUntilAsync consumes lines only up to its marker and leaves the
 * rest buffered for the next read. Sample blocks and the PASS list are written to the output
 * folder only at the very end.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;

namespace NortaNo;

public static class LiveTests
{
    /// <summary>
    /// GetAwaiter().GetResult() blocks the caller and rethrows a failing check's exception
    /// directly, not wrapped in an AggregateException.
    /// </summary>
    public static void Run() => RunAsync().GetAwaiter().GetResult();
    static async Task RunAsync()
    {
        // start is the rider's start reading and later is the passenger's finish reading; 43251 -
        // 43201 gives the passenger a 50 s run, faster than the rider's 60.1234 s.
        int start = 43200, later = 43251;
        // Holds one "PASS name" line per check in run order.
        List<string> checks = [];
        string folder = Path.Combine(AppContext.BaseDirectory, "live-test");
        Directory.CreateDirectory(folder);
        string json = Path.Combine(folder, "leaderboard.json");
        // Accented names and the extra second-driver and nationality fields exercise UTF-8 output;
        // the pilot2 check reads Nom2 back.
        Person rider = new() { Number = "11", Name = "Élodie Müller", Category = "K1", Club = "Équipe Démo", Vehicle = "Kart", LiveFields = new() { ["Nationalite"] = "FR", ["Equipe"] = "Équipe A", ["Nom2"] = "André Weiß", ["Nationalite2"] = "DE" } };
        Person passenger = new() { Number = "12", Name = "Sam Exemple", Category = "K2" };
        Race race = new() { People = [rider, passenger], Live = new() { EventName = "Épreuve Démo", VenueName = "Circuit École", FolderName = "Démo", RaceName = "Superpole", BestLap = true, Concurrent = true, RemainingMs = 300000, RaceFlag = "GREEN FLAG" } };
        DateTimeOffset time = new(2026, 9, 9, 12, 0, 0, TimeSpan.Zero);
        // Both heats are running with starts one reading apart, so the first build must show two
        // ON TRACK rows.
        Heat riderHeat = new() { PersonId = rider.Id, Status = "running", Start = start, StartInput = "T1 C0", FinishInput = "T2 C1" };
        Heat passengerHeat = new() { PersonId = passenger.Id, Status = "running", Start = 43201, StartInput = "T1 C0", FinishInput = "T2 C1" };
        race.Heats.AddRange([riderHeat, passengerHeat]);
        // These two START records and the rider's FINISH make three passings, which the later
        // checks expect as sequences 1, 2 and 3.
        LiveModel.Record(race, riderHeat, new("c0", start, "1", Manual: false, Clock: "T1", DeviceId: "usb-a"), "START", time);
        LiveModel.Record(race, passengerHeat, new("c0", 43201, "2", Manual: false, Clock: "T1", DeviceId: "usb-a"), "START", time.AddSeconds(1));
        LiveSnapshot concurrent = LiveModel.Build(race, time, "T1 C0", "T1 C1");
        Check("two concurrent ON TRACK rows", concurrent.Rows.Count(r => Equals(r["status"], "ON TRACK")) == 2);
        // The sectors sum to 20 + 19 + 21.1234 = 60.1234 s, equal to the finish 43260.1234 minus
        // the start 43200.
        riderHeat.Status = "finished"; riderHeat.Finish = 43260.1234m;
        riderHeat.Sectors = new() { [1] = 20m, [2] = 19m, [3] = 21.1234m };
        LiveModel.Record(race, riderHeat, new("c1", 43260.1234m, "3", Manual: false, Clock: "T2", DeviceId: "usb-b"), "FINISH", time.AddSeconds(61));
        LiveSnapshot snapshot = LiveModel.Build(race, time.AddSeconds(61), "T1 C0", "T1 C1");
        // The last event is the rider's FINISH passing; its chronometer index and channel fields
        // are compared with fixed expected strings.
        Check("arrival final time and channel identity", snapshot.WireRows.First(r => r["Id"] == rider.Id)["MeilleurTour"] == "60120" && snapshot.Events.Last().Fields["IndexChronometre"] == "1" && snapshot.Events.Last().Fields["Canal"] == "2");
        Check("team drivers nationality UTF8 and sectors", snapshot.Rows.First()["pilot2"]?.ToString() == "André Weiß" && snapshot.Rows.First()["sector1"]?.ToString() == "0:20.000");
        Check("unique passing signatures", snapshot.Events.Select(e => e.Signature).Distinct().Count() == 3 && snapshot.Events.Select(e => e.Sequence).SequenceEqual(new long[] { 1, 2, 3 }));
        // Every column set must have 234 entries, and the second CRLF line of the results block
        // must equal the BestLap set joined by ';'.
        Check("XML exact 234-column prefix", LiveModel.Columns.All(k => k.Value.Length == 234) && EliteWire.Results(snapshot).Split("\r\n")[1] == string.Join(';', LiveModel.Columns["BestLap"]));
        Check("official folder venue and field-language UTF8", EliteWire.Folder(snapshot, "", false).Split("\r\n")[1] == snapshot.EventId + ";Circuit École" && EliteWire.Language("fr").Contains("Numéro") && EliteWire.Language("de").Contains("Startnummer"));
        string raceFile = Path.Combine(folder, "session.json");
        // The race is saved and reloaded here; restored is reused later to check replay after a
        // listener restart.
        Engine.Save(race, raceFile);
        Race restored = Engine.Load(raceFile);
        Check("restart replays unchanged signatures and sequence", restored.LivePassings.Select(p => p.Signature).SequenceEqual(race.LivePassings.Select(p => p.Signature)) && restored.LiveSequence == 3);
        using LiveBroadcast server = new();
        // An empty race is published before Start, so the first client must see a results block
        // with zero rows.
        server.Publish(LiveModel.Build(new Race(), time));
        // Port 0 lets the OS pick a free port, which server.Port then reports; json is the
        // leaderboard file path.
        server.Start("127.0.0.1", 0, json);
        async Task<(TcpClient, StreamReader)> ConnectClientAsync()
        {
            TcpClient client = new();
            await client.ConnectAsync(System.Net.IPAddress.Loopback, server.Port);
            // leaveOpen keeps the network stream alive when the reader is disposed; BOM detection
            // is off so no bytes are consumed as an encoding marker.
            StreamReader reader = new(client.GetStream(), System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
            return (client, reader);
        }
        var (client, reader) = await ConnectClientAsync();
        using (client) using (reader)
        {
            // Sending "$3" in three writes checks that the server waits for the full CRLF before
            // answering.
            await SendAsync(client, "$"); await SendAsync(client, "3\r"); await SendAsync(client, "\n"); var empty = await ReadUntilAsync(reader, "RESULTS END");
            Check("fragmented command and empty startup", empty.Contains("RESULTS BEGIN *** (0)"));
            server.Publish(snapshot);
            // Three commands go in one write; the read stops at the first RESULTS END, and later
            // output stays buffered for the following reads.
            await SendAsync(client, "$7\r\n$8\r\n$9;fr\r\n"); var official = await ReadUntilAsync(reader, "RESULTS END");
            Check("official commands persistent connection full results", official.Contains("Élodie Müller") && client.Connected);
            await SendAsync(client, "$1\r\n$8;" + race.Live.EventId + "\r\n"); var info = await ReadUntilAsync(reader, "FOLDER INFORMATION END");
            Check("legacy commands and folder", info.Contains("Circuit École"));
            // This reads past the folder block to the backlog, which must contain both the first
            // and the last recorded signatures.
            var backlog = await ReadUntilAsync(reader, "RESULTS END");
            Check("late legacy negotiation replays events after race-type change", backlog.Contains(race.LivePassings[0].Signature) && backlog.Contains(race.LivePassings[^1].Signature));
            await SendAsync(client, "$6\r\n"); var legacyResults = await ReadUntilAsync(reader, "END ***"); Check("last broadcast query keeps socket", legacyResults.Length > 0 && client.Connected);
            // Each reading adds i/1000, so the 80 finishes differ by a millisecond (i = 5 gives
            // 43300.005) and carry passing numbers "10" through "89".
            for (int i = 0; i < 80; i++) LiveModel.Record(race, passengerHeat, new("c1", 43300 + i / 1000m, (10 + i).ToString(), Manual: false, Clock: "T2", DeviceId: ""), "FINISH", time.AddSeconds(100));
            server.Publish(LiveModel.Build(race, time.AddSeconds(100)));
            // Only PASSINGS blocks that contain PassingId count; if fewer than 80 arrive,
            // ReadUntilAsync times out after 5 s.
            int seen = 0; while (seen < 80) if ((await ReadUntilAsync(reader, "PASSINGS END")).Contains("PassingId")) seen++;
            Check("80 rapid passings no overwrite", seen == 80);
            var (retry, retryReader) = await ConnectClientAsync(); using (retry) using (retryReader) { await SendAsync(retry, "$3\r\n"); string retryBacklog = await ReadUntilAsync(retryReader, "RESULTS END"); Check("reconnection replays persisted backlog", retryBacklog.Contains(race.LivePassings[0].Signature) && retryBacklog.Contains(race.LivePassings[^1].Signature)); }
            // The pause gives the server time to write the JSON file, which must then hold 3 + 80
            // = 83 passings.
            await Task.Delay(1200);
            using (JsonDocument document = JsonDocument.Parse(await File.ReadAllTextAsync(json))) Check("atomic JSON all root fields and passings", document.RootElement.GetProperty("passings").GetArrayLength() == 83 && document.RootElement.GetProperty("rows").GetArrayLength() == 2 && document.RootElement.GetProperty("venueName").GetString() == "Circuit École");
            // A second person with bib "11" must still give three distinct row keys; the person is
            // removed afterwards so later builds see two people.
            Person bibDuplicate = new() { Number = "11", Name = "Other 11", Category = "K3" }; race.People.Add(bibDuplicate);
            var duplicate = LiveModel.Build(race, time); Check("JSON stable IDs despite duplicate bib", duplicate.Rows.Select(r => r["key"]).Distinct().Count() == 3);
            race.People.Remove(bibDuplicate);
            // The previous positions are set to 1 and 2; the passenger's 50 s finish now ranks
            // first, so the first row moves up by 1.
            race.LivePositions[rider.Id] = 1; race.LivePositions[passenger.Id] = 2; passengerHeat.Status = "finished"; passengerHeat.Finish = later; var changed = LiveModel.Build(race, time.AddSeconds(110));
            Check("position changes", Equals(changed.Rows.First()["movement"], 1));
            // 14400 publishes, one per simulated second (four hours), differ only in UpdatedAt and
            // must add nothing to the log.
            int logSize = server.Log.Length; for (int i = 0; i < 14400; i++) server.Publish(snapshot with { UpdatedAt = time.AddSeconds(i) });
            Check("four-hour accelerated 14400 snapshots no log growth", server.Log.Length == logSize && server.Log.Length <= 200);
            using (LiveBroadcast fileServer = new())
            {
                string file = Path.Combine(folder, "atomic-test.json"); fileServer.Publish(snapshot); fileServer.Start("127.0.0.1", -1, file); await Task.Delay(200);
                fileServer.Publish(changed); await Task.Delay(1200); using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file))) Check("deferred JSON rows refreshed without another publish", document.RootElement.GetProperty("rows")[0].GetProperty("id").GetString() == passenger.Id);
                byte[] oldBytes = File.ReadAllBytes(file);
                // This handle shares only reading, so the server's writes to the file fail while
                // it is held open.
                using (var locked = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Polls every 500 ms for up to 25 s until 200 log entries appear, then waits
                    // once more to confirm the count stays at exactly 200.
                    fileServer.Publish(snapshot); var failedLog = Stopwatch.StartNew(); while (fileServer.Log.Length < 200 && failedLog.ElapsedMilliseconds < 25000) await Task.Delay(500); await Task.Delay(500);
                    Check("write failures bounded to 200 logs (observed " + fileServer.Log.Length + ")", fileServer.Log.Length == 200);
                    // Reading through the locked handle must return the bytes captured before the
                    // lock, so a failed write left the file unchanged.
                    byte[] lockedBytes = new byte[oldBytes.Length]; locked.ReadExactly(lockedBytes);
                    Check("locked JSON retains last valid complete file", oldBytes.SequenceEqual(lockedBytes));
                }
                // After the lock is released, the next write must show the rider first again,
                // because snapshot was the last publish.
                await Task.Delay(1200);
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file))) Check("JSON recovers after file lock", document.RootElement.GetProperty("rows")[0].GetProperty("id").GetString() == rider.Id);
            }
            using (LiveBroadcast fileServer = new())
            {
                // This server gets a snapshot without events and no JSON path, so only its
                // classification replies are timed.
                fileServer.Publish(snapshot with { Events = [] }); fileServer.Start("127.0.0.1", 0, null);
                using (TcpClient fast = new())
                {
                    await fast.ConnectAsync(System.Net.IPAddress.Loopback, fileServer.Port);
                    using (StreamReader fastReader = new(fast.GetStream(), System.Text.Encoding.UTF8))
                    {
                        await SendAsync(fast, "$3\r\n"); await ReadUntilAsync(fastReader, "RESULTS END"); var sw = Stopwatch.StartNew();
                        // Twenty "$7" commands in one write must take at least about a second
                        // before the next results block arrives.
                        await SendAsync(fast, string.Concat(Enumerable.Repeat("$7\r\n", 20))); await ReadUntilAsync(fastReader, "RESULTS END");
                        Check("repeated classification requests rate limited to one second", sw.ElapsedMilliseconds >= 900);
                    }
                }
            }
            // A fresh race is published on the first server; earlier buffered results blocks are
            // skipped until one with zero rows arrives.
            Race late = new() { Title = "Nouvelle course" }; server.Publish(LiveModel.Build(late, time)); await SendAsync(client, "$7\r\n"); string lateText;
            do lateText = await ReadUntilAsync(reader, "RESULTS END"); while (!lateText.Contains("RESULTS BEGIN *** (0)"));
            Check("new race clears old results intentionally", lateText.Contains("RESULTS BEGIN *** (0)"));
            // The port is kept before disposal so a new listener can bind to the same port and
            // replay the restored race.
            int port = server.Port; server.Dispose();
            using (LiveBroadcast fileServer = new())
            {
                fileServer.Publish(LiveModel.Build(restored, time)); fileServer.Start("127.0.0.1", port, null);
                using TcpClient restart = new(); await restart.ConnectAsync(System.Net.IPAddress.Loopback, port);
                await SendAsync(restart, "$3\r\n");
                using StreamReader restartReader = new(restart.GetStream(), System.Text.Encoding.UTF8);
                string restartText = await ReadUntilAsync(restartReader, "RESULTS END"); Check("listener restart on same port and durable replay", restartText.Contains(restored.LivePassings[0].Signature));
            }
            // The sample blocks are written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(folder, "results-block.txt"), EliteWire.Results(snapshot), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "race-block.txt"), EliteWire.Race(snapshot, false), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "legacy-race-block.txt"), EliteWire.Race(snapshot, true), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "folder-block.txt"), EliteWire.Folder(snapshot, "", true), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "passing-block.txt"), string.Concat(snapshot.Events.Select(EliteWire.Passing)), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "instant-block.txt"), EliteWire.Instant(snapshot.Events.Last()), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "language-block.txt"), EliteWire.Language("fr"), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "official-folder-block.txt"), EliteWire.Folder(snapshot, "", false), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "example-leaderboard.json"), System.Text.Json.JsonSerializer.Serialize(snapshot, LiveModel.Json), new System.Text.UTF8Encoding(false));
            // This line is reached only when every check passed, so the file lists the passes in
            // order.
            File.WriteAllLines(Path.Combine(folder, "live-test-results.txt"), checks);
        }

        // Throws at once with the check's name, ending the run before any result files are
        // written.
        void Check(string name, bool value) { if (!value) throw new Exception("LIVE FAIL " + name); checks.Add("PASS " + name); }
    }

    /// <summary>
    /// Writes the UTF-8 bytes with no framing, so callers add the CRLF terminators themselves.
    /// </summary>
    internal static async Task SendAsync(TcpClient client, string text) => await client.GetStream().WriteAsync(System.Text.Encoding.UTF8.GetBytes(text));

    internal static async Task<string> ReadUntilAsync(StreamReader reader, string marker)
    {
        using CancellationTokenSource timeout = new(5000);
        var text = new System.Text.StringBuilder();
        string? line;
        // A null line means the peer closed the stream. Each line is appended with CRLF, and
        // reading stops at the first line containing the marker, which is kept in the returned
        // text.
        do { line = await reader.ReadLineAsync(timeout.Token) ?? throw new IOException("Early close"); text.Append(line).Append("\r\n"); } while (!line.Contains(marker));
        return text.ToString();
    }
}
