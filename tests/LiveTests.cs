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
        server.Start("127.0.0.1", 0, null);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, server.Port);
        await client.GetStream().WriteAsync("$3\r\n"u8.ToArray(), 0, 4);
        using var reader = new StreamReader(client.GetStream());
        var block = "";
        for (var line = await reader.ReadLineAsync(); line is not null && !line.Contains("RESULTS END"); line = await reader.ReadLineAsync()) block += line + "\n";
        Assert.Contains("RESULTS BEGIN *** (1)", block);
        Assert.Contains(block.Split('\n'), row => row.Contains("Camille Exemple") && row.Contains(driver.Id) && row.Contains("41500"));
    }
}
