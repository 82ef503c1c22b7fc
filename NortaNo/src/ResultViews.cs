/*
 * Builds per-run and best-run result lists for a race, and hands the plain cumulative view to
 * Engine.Results. For each person in the chosen category, it scores the eligible finished heats
 * under the race profile and keeps the lowest score. People without a usable heat get a state
 * label instead. Provisional rows are then ordered and ranked.
 */
namespace NortaNo;

public static class ResultViews
{
    public static List<Result> Calculate(Race race, string category, int? lap = null, bool best = false)
    {
        // Only the cumulative view, with no lap and best unset, is delegated.
        if (lap == null && !best) return Engine.Results(race, category);
        var results = new List<Result>();
        // An empty category string selects every person.
        foreach (var person in race.People.Where(p => category == "" || p.Category == category))
        {
            // Void runs are dropped, and so are laps outside 1 to RequiredLaps, such as lap 0
            // practice runs; when a lap is given, only that lap is kept.
            var heats = race.Heats.Where(h => h.PersonId == person.Id && h.Status != "void"
                && h.Lap >= 1 && h.Lap <= race.RequiredLaps && (lap == null || h.Lap == lap)).ToList();
            if (heats.Count == 0) continue;
            // The lap 1 reference is read from all heats rather than the filtered list, so a
            // single-lap view of a later lap still finds it.
            var reference = race.Heats.FirstOrDefault(h => h.PersonId == person.Id && h.Lap == 1 && h.Status == "finished" && h.Raw != null);
            var glp = race.Profile.StartsWith("GLP ·");
            var relative = race.Profile.StartsWith("GLP-Slalom");
            // GLP laps need a target time, and GLP-Slalom laps need a reference and can never be
            // lap 1 itself.
            var finished = heats.Where(h => h.Status == "finished" && h.Raw != null && !Engine.NotClassified(h, race.Profile)
                && (!glp || race.Targets.ContainsKey(h.Lap))
                && (!relative || (reference != null && h.Lap != 1))).ToList();
            // Example: with a GLP target of 44, a quantized time of 42 and no penalty, the score
            // is 2; outside GLP profiles it is the quantized time plus the penalty.
            decimal score(Heat h) => (glp
                ? Math.Abs(Engine.Quantize(h.Raw!.Value, race.Profile) - race.Targets[h.Lap])
                : relative
                    ? Math.Abs(Engine.Quantize(h.Raw!.Value, race.Profile) - Engine.Quantize(reference!.Raw!.Value, race.Profile))
                    : Engine.Quantize(h.Raw!.Value, race.Profile)) + Engine.Penalty(h, race.Profile);
            // Ties on score go to the earlier lap.
            var accepted = finished.OrderBy(score).ThenBy(h => h.Lap).FirstOrDefault();
            // An unplaced person gets a zero total and a state, checked in this order: reference
            // run, missing reference or target, NW for DNF/DSQ/DNS or not classified, otherwise
            // incomplete.
            if (accepted != null)
                results.Add(new Result(person, score(accepted), Engine.Penalty(accepted, race.Profile), 0, finished.Count, "provisoire / vorläufig", 0, "", accepted.Lap));
            else
                results.Add(new Result(person, 0, 0, 0, 0, relative && lap == 1 ? "Manche de référence" : heats.Any(h => h.Status == "finished" && (glp ? !race.Targets.ContainsKey(h.Lap) : relative && reference == null)) ? "référence manquante" : heats.Any(h => h.Status is "DNF" or "DSQ" or "DNS" || Engine.NotClassified(h, race.Profile)) ? "NW" : "incomplet / unvollständig", 0, "", 0));
        }
        // Provisional rows come first by total; the others follow in their input order, since
        // OrderBy is stable.
        results = results.OrderBy(r => r.State.StartsWith("provisoire") ? 0 : 1).ThenBy(r => r.Total).ToList();
        decimal? preceding = null; var precedingRank = 0;
        for (var rank = 0; rank < results.Count; rank++)
            if (results[rank].State.StartsWith("provisoire"))
            {
                // Competition ranking: totals 42, 42 and 45 give ranks 1, 1 and 3. Non-provisional
                // rows keep the rank they were built with.
                if (preceding != results[rank].Total) precedingRank = rank + 1;
                preceding = results[rank].Total;
                results[rank] = results[rank] with { Rank = precedingRank };
            }
        return results;
    }
}
