/*
 * Tests for the live feed. The first builds a model from one finished heat, publishes it, starts a
 * LiveBroadcast on loopback, sends a request over TCP and reads the results block. The second
 * records a START on a chaser's second lap, finishes that lap faster, then checks each person's
 * movement.
 */
using System.Net;
using System.Net.Sockets;

namespace NortaNo.Tests;

public class LiveFeedTests
{
    [Fact]
    public async Task ResultsBlockCarriesTheFinishedDriver()
    {
        var driver = new Person { Number = "5", Name = "Camille Exemple", Category = "K1" };
        var race = new Race { People = [driver], Heats = [new Heat { PersonId = driver.Id, Status = "finished", Start = 100, Finish = 141.5m }] };
        using var server = new LiveBroadcast();
        server.Publish(LiveModel.Build(race, DateTimeOffset.UtcNow));
        // Port 0 asks the system for a free port, which the client then reads back from
        // server.Port.
        server.Start("127.0.0.1", 0, null);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, server.Port);
        // The count 4 must match the length of "$3" plus CR LF.
        await client.GetStream().WriteAsync("$3\r\n"u8.ToArray(), 0, 4);
        using var reader = new StreamReader(client.GetStream());
        var block = "";
        for (var line = await reader.ReadLineAsync(); line is not null && !line.Contains("RESULTS END"); line = await reader.ReadLineAsync()) block += line + "\n";
        Assert.Contains("RESULTS BEGIN *** (1)", block);
        // Finish 141.5 minus start 100 gives 41.5, which the row must show as 41500.
        Assert.Contains(block.Split('\n'), row => row.Contains("Camille Exemple") && row.Contains(driver.Id) && row.Contains("41500"));
    }

    [Fact]
    public void StartKeepsPositionsSoAFasterRunMovesUp()
    {
        var leader = new Person { Number = "1", Name = "Leader" };
        var chaser = new Person { Number = "2", Name = "Chaser" };
        var race = new Race { People = [leader, chaser], Live = new() { BestLap = true } };
        race.Heats.AddRange([new Heat { PersonId = leader.Id, Status = "finished", Start = 0, Finish = 50 }, new Heat { PersonId = chaser.Id, Status = "finished", Start = 0, Finish = 60 }]);
        var run = new Heat { PersonId = chaser.Id, Lap = 2, Status = "running", Start = 100 };
        race.Heats.Add(run);
        LiveModel.Record(race, run, new("c0", 100, "2", Manual: false), "START", DateTimeOffset.UtcNow);
        // The lap takes 145 - 100 = 45, under the leader's 50. With BestLap, the chaser is
        // expected to move up one place and the leader down one.
        run.Status = "finished"; run.Finish = 145;
        var rows = LiveModel.Build(race, DateTimeOffset.UtcNow).Rows;
        Assert.Equal(1, rows.Single(r => Equals(r["id"], chaser.Id))["movement"]);
        Assert.Equal(-1, rows.Single(r => Equals(r["id"], leader.Id))["movement"]);
    }
}
