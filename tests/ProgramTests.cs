/*
 * Runs NortaNo.exe with test switches and checks its exit codes and the result files it writes
 * under the bin folder. It then drives the Hardware USB bridge with a simulated Timy event file
 * and checks the lines the bridge reports.
 */
using System.Text;
using static NortaNo.Tests.Support;

namespace NortaNo.Tests;

public class ProgramTests
{
    [Fact]
    public void SelfTestPassesAndWritesItsResults()
    {
        var (code, output) = Run("NortaNo.exe", "--self-test");
        Assert.True(code == 0, output);
        var lines = File.ReadAllLines(Path.Combine(Bin, "self-test-results.txt"));
        Assert.Contains("PASS CSV mapping reordered columns", lines);
        Assert.All(lines, line => Assert.StartsWith("PASS ", line));
    }

    [Fact]
    public void LiveTestPasses()
    {
        var (code, output) = Run("NortaNo.exe", "--live-test");
        Assert.True(code == 0, output);
        Assert.All(File.ReadAllLines(Path.Combine(Bin, "live-test", "live-test-results.txt")), line => Assert.StartsWith("PASS ", line));
    }

    [Fact]
    public void LicenceLockHoldsOnTheStartedWindow()
    {
        var (code, output) = Run("NortaNo.exe", "--license-lock-test");
        Assert.True(code == 0, output);
    }

    [Fact]
    public void UiTestPassesTheSettingsLayoutAndStopsAtTheLicence()
    {
        var (code, output) = Run("NortaNo.exe", "--ui-test");
        // Exit code 1 is expected here: the UI test gets past the settings layout, then stops at
        // the licence prompt, whose text must appear in the output.
        Assert.Equal(1, code);
        Assert.Contains("Connectez-vous à un compte avec une licence active", output);
    }

    [Fact]
    public void LanguageReportNamesTheLanguageOfTheCommandLine()
    {
        var (code, _) = Run("NortaNo.exe", "--lang=de --language-report");
        Assert.Equal(0, code);
        Assert.Equal("de", File.ReadAllText(Path.Combine(Bin, "language-report.txt")));
    }

    [Fact]
    public void BridgeStartedByHardwareUsbReportsTheSimulatedTimy()
    {
        // The file already holds a CONNECTED event before the bridge starts. The Timy reader reads
        // the file from its beginning, so this event is reported too.
        var simulation = Path.GetTempFileName();
        File.WriteAllText(simulation, "CONNECTED timy-1\n");
        Environment.SetEnvironmentVariable("TIMY_SIMULATION_FILE", simulation);
        var lines = new List<string>();
        using (var usb = new Hardware())
        {
            usb.Usb(line => { lock (lines) lines.Add(line); });
            // The reader polls the file every 100 ms for new text, so these appended events are
            // picked up.
            File.AppendAllText(simulation, "LINE timy-1 0001 c0  12:00:00.0000 00\nDISCONNECTED timy-1\n");
            // Waits up to 30000 ms for the disconnect line to arrive.
            Until(() => { lock (lines) return lines.Contains("!DISCONNECTED timy-1"); }, 30000);
        }
        Environment.SetEnvironmentVariable("TIMY_SIMULATION_FILE", null);
        // Any !ERROR lines are dropped before the comparison. The data line carries the device id,
        // then the Timy text as Base64 of its UTF-8 bytes.
        Assert.Equal(["!READY TIMY USB x64", "!CONNECTED timy-1", "!DATA timy-1 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("0001 c0  12:00:00.0000 00")), "!DISCONNECTED timy-1"], lines.Where(line => !line.StartsWith("!ERROR ")).Take(4));
    }

    [Fact]
    public void BridgeInspectListsTheDeviceMembers()
    {
        var (code, output) = Run(Path.Combine("usb", "TimyBridge.exe"), "--inspect");
        Assert.Equal(0, code);
        Assert.Contains("get_Id Method", output);
    }
}
