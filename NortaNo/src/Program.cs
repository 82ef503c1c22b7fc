/*
 * Starts the application by setting up configuration and language. It can instead write a language
 * report or run a built-in check, and otherwise allows one instance per machine through a global
 * named mutex.
 */
using System.Text;

namespace NortaNo;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Language.Initialize(args);
        // Writes Language.Current beside the executable and exits without opening a window.
        if (args.Contains("--language-report"))
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "language-report.txt"), Language.Current);
            return;
        }
        // Makes legacy code-page encodings available to later Encoding lookups.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The built-in checks also run before the single-instance check; each exits 0 when it
        // passes and otherwise prints the failure and exits 1. The window checks run on a shown
        // main window.
        if (args.Contains("--self-test")) Environment.Exit(Check(SelfTest.Run));
        if (args.Contains("--live-test")) Environment.Exit(Check(LiveTests.Run));
        var windowChecks = new Dictionary<string, Action<MainWindow>> { ["--ui-test"] = w => w.CaptureTest(), ["--display-test"] = w => w.CaptureDisplayTest(), ["--keyboard-test"] = w => w.CaptureKeyboardTest(), ["--license-lock-test"] = w => w.CheckLicenseLock() };
        // The first matching window check in dictionary order runs, and the process exits with its
        // result once the window is shown.
        if (windowChecks.FirstOrDefault(c => args.Contains(c.Key)).Value is { } windowCheck)
        {
            var window = new MainWindow(true);
            window.Shown += (_, _) => Environment.Exit(Check(() => windowCheck(window)));
            Application.Run(window);
            return;
        }
        // Access denied on the mutex is treated the same as another instance already running.
        try
        {
            using Mutex singleApp = new(true, "Global\\PELDEVIK_ATTACK", out bool firstInstance);
            // A second process finds the mutex already owned and only shows a notice.
            if (!firstInstance) { Dialogs.Show("PELDEVIK ATTACK est déjà ouvert sur ce poste.", "PELDEVIK ATTACK", MessageBoxButtons.OK); return; }
            Application.Run(new MainWindow(false));
        }
        catch (UnauthorizedAccessException) { Dialogs.Show("PELDEVIK ATTACK est déjà ouvert sur ce poste.", "PELDEVIK ATTACK", MessageBoxButtons.OK); }
    }

    /// <summary>
    /// Any exception counts as a failure, including one thrown by a window action.
    /// </summary>
    static int Check(Action check)
    {
        try { check(); return 0; }
        catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
    }
}
