using System.Text;

namespace NortaNo;

static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.SetColorMode(SystemColorMode.Dark);
        Language.Initialize(args);
        // Report mode writes the active language and exits before the single-instance check and
        // before any window opens.
        if (args.Contains("--language-report"))
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "language-report.txt"), Language.Current);
            return;
        }
        // Registers code-page encodings beyond the default set that .NET Core supplies.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            using Mutex singleApp = new(true, "Global\\PELDEVIK_ATTACK", out bool first_instance);
            if (!first_instance) { Dialogs.Show("PELDEVIK ATTACK est déjà ouvert sur ce poste.", "PELDEVIK ATTACK", MessageBoxButtons.OK); return; }
            // The mutex stays held until Run returns, because the using declaration ends with the
            // try block.
            Application.Run(new MainWindow(false));
        }
        catch (UnauthorizedAccessException) { Dialogs.Show("PELDEVIK ATTACK est déjà ouvert sur ce poste.", "PELDEVIK ATTACK", MessageBoxButtons.OK); }
    }
}
