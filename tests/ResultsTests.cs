/*
 * Checks that the best-run view for a profile using lap 1 as reference gives different states when
 * a later lap fails and when the reference lap fails.
 */
namespace NortaNo.Tests;

public class ResultsTests
{
    [Fact]
    public void GlpSlalomBestViewTellsAFailedLaterLapFromAMissingReference()
    {
        var driver = new Person { Number = "3", Name = "Camille Exemple", Category = "K1" };
        var race = new Race { Profile = "GLP-Slalom · référence manche 1", People = [driver], Heats =
        [
            new() { PersonId = driver.Id, Lap = 1, Status = "finished", CorrectedSeconds = 40 },
            new() { PersonId = driver.Id, Lap = 2, Status = "DNF" }
        ] };
        // Lap 1 finished and lap 2 failed, so the single row's state is "NW".
        Assert.Equal("NW", ResultViews.Calculate(race, "", best: true).Single().State);
        race.Heats[0].Status = "DNF"; race.Heats[1].Status = "finished"; race.Heats[1].CorrectedSeconds = 41;
        // With the statuses swapped, lap 1 has no finish, so the reference is reported missing
        // even though lap 2 has a time.
        Assert.Equal("référence manquante", ResultViews.Calculate(race, "", best: true).Single().State);
    }
}
