/*
 * Computes slalom and rally classifications for a race. It parses timing-device lines into
 * time-of-day signals, turns heat faults into penalty seconds according to the race profile
 * prefix, and ranks people by quantized time plus penalty. Results calls Quantize, Penalty and
 * NotClassified for each heat, then sorts the rows and assigns shared ranks. PenaltyTarget picks
 * the heat a penalty entry applies to, and Save and Load persist the whole Race as indented JSON.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NortaNo;

public static class Engine
{
    /// <summary>
    /// Prefers the selected heat if it is running or finished, else the first running heat, else
    /// the last finished heat in the list; null when none qualify.
    /// </summary>
    public static Heat? PenaltyTarget(Race race, string? selectedId) =>
        race.Heats.FirstOrDefault(h => h.Id == selectedId && h.Status is "running" or "finished")
        ?? race.Heats.FirstOrDefault(h => h.Status == "running")
        ?? race.Heats.LastOrDefault(h => h.Status == "finished");

    // Running time has centisecond resolution.
    public static string RunningTime(double seconds)
    {
        // Decimal avoids binary rounding before flooring, and negatives become zero. Example:
        // 75.456 gives 7545 hundredths, so minutes 1, fraction 1545, output "1:15.45" with the
        // culture's decimal separator; 9.5 gives "09.50" with no minute part.
        long hundredths = (long)Math.Floor((decimal)Math.Max(0, seconds) * 100);
        long minutes = hundredths / 6000, fraction = hundredths % 6000;
        string cs = (fraction % 100).ToString("00");
        string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        return minutes > 0 ? $"{minutes}:{fraction / 100,2:00}{sep}{cs}" : $"{fraction / 100,2:00}{sep}{cs}";
    }

    // Handles a finish time past midnight.
    public static decimal Elapsed(decimal s, decimal f) => f >= s ? f - s : f + 86400m - s;

    public static TimingSignal? Parse(string raw)
    {
        // Accepts a 1–4 digit number, channel c0–c8 with an optional M marking a manual time, then
        // hh:mm:ss with a dot or comma and 1–5 fraction digits; anything after further whitespace
        // is ignored.
        var m = Regex.Match(raw.TrimEnd('\r', '\n'), @"^\s*(?<n>\d{1,4})\s+(?<c>c[0-8])(?<manual>M)?\s+(?<h>\d{2}):(?<m>\d{2}):(?<s>\d{2})[.,](?<f>\d{1,5})(?:\s.*)?$", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        int h = int.Parse(m.Groups["h"].Value), min = int.Parse(m.Groups["m"].Value), s = int.Parse(m.Groups["s"].Value);
        if (h > 23 || min > 59 || s > 59) return null;
        // The time becomes seconds since midnight, with the fraction read as decimal digits:
        // 10:00:05.1234 gives 36005.1234. The channel is lower-cased.
        return new TimingSignal(m.Groups["c"].Value.ToLowerInvariant(), h * 3600m + min * 60 + s + decimal.Parse("0." + m.Groups["f"].Value, CultureInfo.InvariantCulture), m.Groups["n"].Value, m.Groups["manual"].Success, "SIM", "");
    }
    public static decimal Penalty(Heat heat, string profile)
    {
        bool adac = profile.StartsWith("ADAC");
        // Seconds-type faults and the heat's extra penalty apply under every profile; Rallye and
        // "GLP ·" profiles stop there.
        decimal extra = heat.ExtraPenalty + heat.Faults.Where(f => !f.Voided && f.Kind == "seconds").Sum(f => f.Seconds);
        if (profile.StartsWith("Rallye") || profile.StartsWith("GLP ·")) return extra;
        foreach (var g in heat.Faults.Where(f => !f.Voided).GroupBy(f => (f.Obstacle, f.Passage)))
        {
            // Each obstacle passage is scored on its own: a miss costs a flat 10 (ADAC) or 15
            // seconds and replaces any cones or stops in that passage.
            var faults = g.ToList(); if (faults.Any(f => f.Kind == "miss")) { extra += adac ? 10 : 15; continue; }
            decimal p = 0;
            foreach (var shape in faults.GroupBy(f => f.Shape))
            {
                int n = shape.Count(f => f.Kind == "cone");
                // ADAC counts left, right and collective cones at most once per passage and
                // charges 2 s per cone; other profiles charge 3 s per cone.
                if (adac && shape.Key is "left" or "right" or "collective") n = Math.Min(1, n);
                decimal v = n * (adac ? 2m : 3m);
                // Non-ADAC caps are 3 s for turn cones and 15 s for lane cones. Example: two turn
                // cones give 6, capped to 3, and a stop adds 2 for a total of 5.
                if (!adac && shape.Key == "turn") v = Math.Min(3, v); if (!adac && shape.Key == "lane") v = Math.Min(15, v); p += v;
            }
            // Under ADAC one passage never costs more than 10 s.
            p += faults.Count(f => f.Kind == "stop") * 2; extra += adac ? Math.Min(10, p) : p;
        }
        return extra;
    }
    /// <summary>
    /// Only DMSB and Clubsport profiles drop a heat from classification, and only when it has more
    /// than three distinct missed passages.
    /// </summary>
    public static bool NotClassified(Heat h, string p) => (p.StartsWith("DMSB") || p.StartsWith("Clubsport")) && h.Faults.Where(f => !f.Voided && f.Kind == "miss").Select(f => (f.Obstacle, f.Passage)).Distinct().Count() > 3;
    /// <summary>
    /// Truncates, never rounds: 12.349 becomes 12.34, or 12.3 under Rallye.
    /// </summary>
    public static decimal Quantize(decimal seconds, string profile) => Math.Truncate(seconds * (profile.StartsWith("Rallye") ? 10 : 100)) / (profile.StartsWith("Rallye") ? 10 : 100);
    public static List<Result> Results(Race race, string cat = "")
    {
        var rows = new List<Result>(); foreach (var p in race.People.Where(p => cat == "" || p.Category == cat))
        {
            // Lap 0 and voided heats are ignored; only finished heats with a raw time count toward
            // totals, in lap order.
            var all = race.Heats.Where(h => h.PersonId == p.Id && h.Lap > 0 && h.Status != "void").ToList(); var finished = all.Where(h => h.Status == "finished" && h.Raw.HasValue).OrderBy(h => h.Lap).ToList();
            if (all.Count == 0) continue; bool notClassified = all.Any(h => h.Status is "DNF" or "DSQ" or "DNS" || NotClassified(h, race.Profile));
            decimal total = finished.Sum(h => Quantize(h.Raw!.Value, race.Profile) + Penalty(h, race.Profile));
            decimal pen = finished.Sum(h => Penalty(h, race.Profile));
            // The tie value is the best truncated raw time under ADAC, otherwise the first
            // finished lap's truncated raw time.
            decimal tie = finished.Count == 0 ? 0 : race.Profile.StartsWith("ADAC") ? finished.Min(h => decimal.Truncate(h.Raw!.Value * 100) / 100) : decimal.Truncate(finished[0].Raw!.Value * 100) / 100;
            bool missingRef = false;
            // GLP-Slalom scores consistency: lap 1 is the reference and each later lap adds its
            // absolute deviation from it. Without lap 1 the total is 0 and the state flags the
            // missing reference.
            if (race.Profile.StartsWith("GLP-Slalom")) { var reference = finished.FirstOrDefault(h => h.Lap == 1); missingRef = reference is null; total = reference is null ? 0 : finished.Where(h => h.Lap > 1).Sum(h => Math.Abs(Quantize(h.Raw!.Value, race.Profile) - Quantize(reference.Raw!.Value, race.Profile))) + pen; tie = finished.Sum(h => Quantize(h.Raw!.Value, race.Profile)); }
            else if (race.Profile.StartsWith("GLP ·")) { missingRef = finished.Any(h => !race.Targets.ContainsKey(h.Lap)); total = finished.Sum(h => Math.Abs(Quantize(h.Raw!.Value, race.Profile) - race.Targets.GetValueOrDefault(h.Lap, 0))) + pen; tie = 0; }
            // Rally ties break on stage times outside super special stages. The times are padded
            // to a fixed width so that ordinal string comparison orders them numerically, lap by
            // lap.
            string tieKey = ""; if (race.Profile.StartsWith("Rallye")) { tie = 0; tieKey = string.Join("|", finished.Where(h => !race.SuperSpecialStages.Contains(h.Lap)).Select(h => Quantize(h.Raw!.Value, race.Profile).ToString("000000.00000", CultureInfo.InvariantCulture))); }
            // State precedence is NW, then missing reference, then complete when the finished laps
            // equal RequiredLaps, else incomplete.
            rows.Add(new(p, total, pen, tie, finished.Count, notClassified ? "NW" : missingRef ? "référence manquante" : finished.Count == race.RequiredLaps ? "provisoire / vorläufig" : "incomplet / unvollständig", 0, tieKey, 0));
        }
        // Complete rows come first, then missing-reference or incomplete rows, with NW last.
        // Within each group rows sort by total, then by tie value or penalty depending on profile.
        var ordered = rows.OrderBy(r => r.State == "NW" ? 2 : r.State.StartsWith("provisoire") ? 0 : 1).ThenBy(r => r.Total).ThenBy(r => race.Profile.StartsWith("ADAC") || race.Profile.StartsWith("GLP") || race.Profile.StartsWith("Rallye") ? r.Tie : r.Penalty).ThenBy(r => r.Tie).ThenBy(r => r.TieKey, StringComparer.Ordinal).ToList();
        int rank = 0; Result? previous = null;
        for (int index = 0; index < ordered.Count; index++)
        {
            var row = ordered[index];
            if (row.State.StartsWith("provisoire"))
            {
                // Only complete rows get a rank, using standard competition ranking. Equal total,
                // tie and tie key (and penalty under DMSB or Clubsport) share a rank, so ranks run
                // 1, 1, 3.
                if (previous is null || row.Total != previous.Total || row.Tie != previous.Tie || row.TieKey != previous.TieKey ||
                    ((race.Profile.StartsWith("DMSB") || race.Profile.StartsWith("Clubsport")) && row.Penalty != previous.Penalty)) rank = index + 1;
                ordered[index] = row with { Rank = rank }; previous = row;
            }
        }
        return ordered;
    }
    /// <summary>
    /// Points run from 11 minus 10/starters for the winner down to 1 for last place; for example, 3
    /// starters and rank 2 give 4.33. Throws outside 1–50 starters or for a rank outside
    /// 1..starters.
    /// </summary>
    public static decimal NordbayernPoints(int starters, int rank)
    { if (starters is < 1 or > 50 || rank < 1 || rank > starters) throw new ArgumentOutOfRangeException(); return decimal.Round((starters - rank) * 10m / starters + 1, 2, MidpointRounding.AwayFromZero); }

    public static void Save(Race race, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        // Writes to a temporary file and flushes it to disk before touching the target, so an
        // interrupted save leaves the previous file intact.
        using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, race, new JsonSerializerOptions { WriteIndented = true }); s.Flush(true); }
        // Replacing keeps the prior version as .bak.
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
    }
    /// <summary>
    /// A JSON null literal raises an exception instead of returning a null race.
    /// </summary>
    public static Race Load(string path) => JsonSerializer.Deserialize<Race>(File.ReadAllText(path)) ?? throw new InvalidDataException("Fichier vide");
}
