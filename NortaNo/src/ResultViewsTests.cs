/*
 * Exercises ResultViews.Calculate on one small two-driver race that is changed between checks, so
 * each check depends on the heats, profile and targets left by the checks before it. Outcomes are
 * reported through the check callback supplied by the caller.
 */
namespace NortaNo;

public static class ResultViewsTests
{
    public static void Run(Action<string,bool> check)
    {
        var first = new Person { Number = "1", Name = "A", Category = "K1" };
        var second = new Person { Number = "2", Name = "B", Category = "K1" };
        // By the expectations below, first scores 45 on lap 1 (40 plus a penalty of 5) and 42 on
        // lap 2; second scores 43 and then fails lap 2.
        var race = new Race { People = [first, second], Heats =
        [
            new() { PersonId = first.Id, Lap = 1, Status = "finished", CorrectedSeconds = 40, ExtraPenalty = 5 },
            new() { PersonId = first.Id, Lap = 2, Status = "finished", CorrectedSeconds = 42 },
            new() { PersonId = second.Id, Lap = 1, Status = "finished", CorrectedSeconds = 43 },
            new() { PersonId = second.Id, Lap = 2, Status = "DNF" }
        ] };
        var bestRounds = ResultViews.Calculate(race, "", best: true);
        check("Best includes penalties and selects round", bestRounds[0].Person == first && bestRounds[0].Total == 42 && bestRounds[0].SelectedLap == 2);
        // Second's DNF lap is ignored, and its lap 1 time of 43 ranks second behind 42.
        check("Best ignores another failed round", bestRounds[1].Person == second && bestRounds[1].Rank == 2);
        var currentRound = ResultViews.Calculate(race, "", 1);
        check("Per-round ranking", currentRound[0].Person == second && currentRound[1].Total == 45 && currentRound[1].Penalty == 5);
        var cumulative = ResultViews.Calculate(race, "", null);
        // The cumulative view comes from Engine.Results: 45 + 42 = 87, and second's DNF makes that
        // row NW.
        check("Cumulative retains profile rules", cumulative[0].Total == 87 && cumulative[1].State == "NW");
        // A lap 0 run and a void run, both faster, must not beat 42.
        race.Heats.Add(new() { PersonId = first.Id, Lap = 0, Status = "finished", CorrectedSeconds = 1 });
        race.Heats.Add(new() { PersonId = first.Id, Lap = 2, Status = "void", CorrectedSeconds = 2 });
        check("Best excludes practice and void runs", ResultViews.Calculate(race, "", best:true)[0].Total == 42);
        // Nobody is in K2, so the list is empty rather than holding unplaced rows.
        check("Results category filter", ResultViews.Calculate(race, "K2", best:true).Count == 0);
        // Heats[2] is second's lap 1; at 42 it ties first's best.
        race.Heats[2].CorrectedSeconds = 42;
        check("Best tied ranks", ResultViews.Calculate(race, "", best:true).All(x => x.Rank == 1));
        race.Profile = "GLP · temps imposés"; race.Targets[1] = 44; race.Targets[2] = 44;
        var glpBest = ResultViews.Calculate(race, "", best:true);
        // For first, lap 1 gives |40 - 44| + 5 = 9 and lap 2 gives |42 - 44| = 2.
        check("GLP best uses target deviation", glpBest.First(x => x.Person == first).Total == 2);
        // Without targets no lap is eligible, so the rows become missing-reference and stay at
        // rank 0.
        race.Targets.Clear(); check("GLP missing target unranked", ResultViews.Calculate(race, "", best:true).All(x => x.Rank == 0));
        race.Profile = "GLP-Slalom · référence manche 1";
        var relativeBest = ResultViews.Calculate(race, "", best:true);
        // Lap 1 is the reference, so only lap 2 can be selected.
        check("GLP-Slalom best excludes reference", relativeBest.First(x => x.Person == first).SelectedLap == 2);
        // Asking for lap 1 alone yields only reference-run rows, and none of them is ranked.
        check("GLP-Slalom reference tab unranked", ResultViews.Calculate(race, "", 1).All(x => x.Rank == 0));
    }
}
