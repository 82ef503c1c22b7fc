/*
 * Helpers shared by the window tests. They find the build and repository folders and run built
 * programs under Mono. They read private fields and call private methods by reflection, and open a
 * main window on an emptied session path. They also pump the message loop until a condition holds
 * or a timeout passes, and answer the next modal dialog automatically.
 */
using System.Diagnostics;
using System.Reflection;

namespace NortaNo.Tests;

static class Support
{
    public static string Bin => AppContext.BaseDirectory;

    public static string Repo
    {
        get
        {
            var folder = new DirectoryInfo(Bin);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
            return folder.FullName;
        }
    }

    /// <summary>Runs a program of the build under Mono and returns its exit code and output.</summary>
    public static (int Code, string Output) Run(string exe, string arguments, int seconds = 180)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, exe)}\" {arguments}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Bin };
        using var process = Process.Start(start)!;
        // Both streams start reading before the wait, so a child that fills one pipe cannot block
        // while the other stays unread.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // On timeout the child is killed, and the program and arguments go into the exception
        // message.
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>
    /// Finds only non-public instance fields of the runtime type; a wrong name makes the
    /// null-forgiven lookup throw instead of yielding a default.
    /// </summary>
    public static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static object? Call(object owner, string name, params object[] arguments)
        => owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, arguments);

    /// <summary>A shown main window on a session of its own, as Program.Main starts it.</summary>
    public static MainWindow Window()
    {
        var session = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldeVik", "Slalom", "session.json");
        // Deleting the file first means no session left by an earlier test is at that path.
        File.Delete(session);
        var window = new MainWindow(false);
        window.Show();
        // Lets the shown window handle its pending messages before the test touches its controls.
        Application.DoEvents();
        return window;
    }

    public static void Until(Func<bool> done, int milliseconds = 10000)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 10 ms while pumping messages; on timeout it returns quietly, leaving the
        // caller's next assertion to report the failure.
        while (!done() && watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>Answers the next Dialogs window with the button of that result.</summary>
    public static void Answer(DialogResult answer)
    {
        // The hook starts a timer that checks every 50 ms for a button with the wanted result on a
        // modal form, clicks it once and then disposes the timer.
        Dialogs.BeforeModalAction = () =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var button = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.DialogResult == answer && b.FindForm()!.Modal);
                if (button is null) return;
                timer.Dispose();
                button.PerformClick();
            };
            timer.Start();
        };
    }
}
