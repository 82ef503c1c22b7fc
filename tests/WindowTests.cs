/*
 * Drives the real main window through its controls and private members. It covers tab order and
 * names, live retranslation by the language combo, and automatic dialog answers. It also loads the
 * demo participant list and feeds USB helper lines that announce devices and deliver timing
 * frames.
 */
using System.Text;
using static NortaNo.Tests.Support;

namespace NortaNo.Tests;

public class WindowTests
{
    [Fact]
    public void MainWindowShowsItsFiveTabsInOrder()
    {
        using var window = Window();
        var tabs = Field<TabControl>(window, "tabs");
        // The first four pages are checked by Name, which does not change with the language; the
        // fifth is checked by its shown text.
        Assert.Equal(["Settings", "Participants", "Timing", "Results"], tabs.TabPages.Cast<TabPage>().Take(4).Select(p => p.Name));
        Assert.Equal("5. Journal / Protokoll", tabs.TabPages[4].Text);
        Assert.StartsWith("PELDEVIK ATTACK", window.Text);
    }

    [Fact]
    public void LanguageComboRetranslatesTheOpenWindow()
    {
        using var window = Window();
        var tabs = Field<TabControl>(window, "tabs");
        // The language combo is the only combo in a top-level panel whose items include "Deutsch".
        var languages = window.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<ComboBox>()).Single(c => c.Items.Contains("Deutsch"));
        try
        {
            languages.SelectedIndex = 1;
            Assert.Equal("1. Einstellungen", tabs.TabPages[0].Text);
            languages.SelectedIndex = 2;
            Assert.Equal("3. Timing", tabs.TabPages[2].Text);
        }
        finally { languages.SelectedIndex = 0; }
        Assert.Equal("1. Paramètres", tabs.TabPages[0].Text);
    }

    [Fact]
    public void DialogsAnswerReturnsTheButtonsResult()
    {
        Answer(DialogResult.No);
        Assert.Equal(DialogResult.No, Dialogs.Show("Manche active. Fermer et conserver la session ? / Aktiver Lauf. Schließen?", "PELDEVIK ATTACK", MessageBoxButtons.YesNo));
        // The hook is expected to be used up by the dialog, leaving it null.
        Assert.Null(Dialogs.BeforeModalAction);
    }

    [Fact]
    public void DemoListIsCommittedToTheSessionAndTheJournalAndRefusedTwice()
    {
        using var window = Window();
        var tabs = Field<TabControl>(window, "tabs");
        tabs.SelectedTab = tabs.TabPages["Participants"];
        var demo = tabs.SelectedTab.Controls.OfType<FlowLayoutPanel>().SelectMany(b => b.Controls.OfType<Button>()).Single(b => b.Text == "Exemple / Beispiel");
        demo.PerformClick();
        var path = Field<string>(window, "path");
        Assert.Contains("DEMO participants fictifs", File.ReadAllText(path));
        Assert.Contains("DEMO participants fictifs", Field<TextBox>(window, "log").Text);
        Assert.Equal(3, Field<Race>(window, "race").People.Count);
        // The second click is expected to raise a dialog, which is answered with OK. The list must
        // stay at three people, and the hook must have been used.
        Answer(DialogResult.OK);
        demo.PerformClick();
        Assert.Null(Dialogs.BeforeModalAction);
        Assert.Equal(3, Field<Race>(window, "race").People.Count);
    }

    [Fact]
    public void TimyDataLineIsStoredAndAuditedUnderTheDevicesRoleWithoutALease()
    {
        using var window = Window();
        // Each simulated helper line is passed together with the window's current USB generation.
        var generation = Field<int>(window, "usbGeneration");
        Call(window, "UsbLine", "!CONNECTED timy-7", generation);
        Until(() => Field<ComboBox>(window, "usbDevices").Items.Count == 1);
        Assert.Contains("timy-7", Field<ComboBox>(window, "usbDevices").Items[0]!.ToString());
        Call(window, "ShowUsbTest");
        // The role is set directly in the assignment map before the data line arrives.
        Field<Dictionary<string, string>>(window, "usbAssignments")["timy-7"] = "T2";
        // The frame text follows the device id as Base64-encoded UTF-8.
        Call(window, "UsbLine", "!DATA timy-7 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("0001 c1  12:00:40.1234 00")), generation);
        var race = Field<Race>(window, "race");
        Until(() => race.Impulses.Count == 1);
        // Channel c1 from the device in role T2 is stored as input "T2 C1" with its device id and
        // audited. No heat is created from it.
        Assert.Equal(("T2 C1", "timy-7"), (race.Impulses[0].Signal.Input, race.Impulses[0].Signal.DeviceId));
        Assert.Contains(race.Audit, line => line.EndsWith("IMPULSE T2 C1 timy-7"));
        Assert.Empty(race.Heats);
        // The raw frame also reaches the test window opened for that device.
        Assert.Contains("0001 c1  12:00:40.1234 00", Field<Dictionary<string, UsbTestWindow>>(window, "usbTests")["timy-7"].FrameText);
    }

    [Fact]
    public void TwoTimysFoundInOneSearchTakeTheChosenRoleOnce()
    {
        using var window = Window();
        var generation = Field<int>(window, "usbGeneration");
        var devices = Field<ComboBox>(window, "usbDevices");
        Call(window, "UsbLine", "!CONNECTED timy-1", generation);
        Call(window, "UsbLine", "!CONNECTED timy-2", generation);
        Until(() => devices.Items.Count == 2);
        // Only the first device found takes role T1; the second is listed without a role, and the
        // status counts one of two assigned.
        Assert.EndsWith("(ID timy-1) → T1", devices.Items[0]!.ToString());
        Assert.EndsWith("(ID timy-2)", devices.Items[1]!.ToString());
        Assert.Equal("1/2 USB affectés", Field<Label>(window, "status").Text);
    }
}
