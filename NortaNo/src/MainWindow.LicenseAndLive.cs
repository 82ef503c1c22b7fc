/*
 * Builds and drives the account-license and live-broadcast sections of the main window, plus the
 * help dialog and shared control factories. License buttons call the async account client and then
 * RefreshLicenseUi, which LicenseTick also runs on each tick to enable or disable licensed
 * controls and tear down active connections when the license is lost. StartLive validates the
 * transport choice, starts a LiveBroadcast, and saves host, port and file in the current-user
 * registry key that BuildLiveSection reads back. LiveTick republishes a snapshot at most once per
 * second while a broadcast exists. ConfigureLive edits a JSON copy of the race's live options.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Win32;

namespace NortaNo;

public partial class MainWindow : Form
{
    void BuildLicenseSection(Func<string,int,Control[],GroupBox> section)
    {
        var credentials=new FlowLayoutPanel{Width=1260,Height=44}; credentials.Controls.AddRange([L("E-mail"),licenseEmail,L("Mot de passe"),licensePassword]);
        // The password is cleared only when the login yields a valid lease, so after a failed
        // attempt it stays in the box for a retry.
        licenseConnect=B("Connexion au compte",async()=>{await accountLicense.Login(licenseEmail.Text.Trim(),licensePassword.Text);if(accountLicense.Lease.Valid)licensePassword.Clear();RefreshLicenseUi();});
        licenseLogout=B("Déconnexion du compte",async()=>{await accountLicense.Logout();licensePassword.Clear();RefreshLicenseUi();});
        licenseRelease=B("Demander la déconnexion de l’autre PC",async()=>{await accountLicense.RequestRelease(licenseEmail.Text.Trim(),licensePassword.Text);RefreshLicenseUi();});
        var actions=new FlowLayoutPanel{Width=1260,Height=44}; actions.Controls.AddRange([licenseConnect,licenseLogout,B("Créer un compte / Abonnement",()=>OpenPortal("")),licenseRelease]);
        section("Compte et licence",158,[credentials,actions,licenseMessage]);
    }
    /// <summary>
    /// UseShellExecute is set so the address opens in the default browser rather than being run as
    /// an executable; the suffix is appended as is, so "#account" jumps to that anchor.
    /// </summary>
    static void OpenPortal(string suffix="") => Process.Start(new ProcessStartInfo("https://peldevik.example/timeattack/"+suffix){UseShellExecute=true});
    void HelpAbout()
    {
        using var form=new Form{Text=Language.T("Aide / À propos"),Width=650,Height=320,StartPosition=FormStartPosition.CenterParent};
        var text=new Label{Dock=DockStyle.Fill,Padding=new Padding(24),Text=Language.T("PELDEVIK ATTACK\nVersion 0.2.14\n\nAide, téléchargement, création de compte et abonnements :\npeldevik.example/timeattack\n\nUne licence, un poste actif. Jusqu’à 24 heures hors ligne après validation.")};
        var links=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60,Padding=new Padding(12)};
        links.Controls.AddRange([B("Aide et téléchargement",()=>OpenPortal()),B("Mon compte",()=>OpenPortal("#account"))]);
        form.Controls.Add(text); form.Controls.Add(links); Appearance.Apply(form); form.ShowDialog(this);
    }
    /// <summary>
    /// Safe to call repeatedly: previousLicense keeps the last state, so the teardown below runs
    /// once, on the change from allowed to not allowed.
    /// </summary>
    void RefreshLicenseUi()
    {
        bool allowed=LicenseAllowed;
        foreach(var setting in licensedSettings) setting.Enabled=allowed;
        if(tabs.TabPages["Timing"] is {} timing) timing.Enabled=allowed;
        // Stops the timing connection, the live broadcast and the display, cancels pending work,
        // then disposes and nulls the UDP socket so later code sees no socket.
        if(previousLicense&&!allowed){Disconnect();StopLive();DisconnectDisplay();cancellation?.Cancel();udp?.Dispose();udp=null;}
        previousLicense=allowed;
        if(licenseConnect is not null){licenseConnect.Enabled=!accountLicense.Busy&&!accountLicense.Lease.Valid;licenseLogout!.Enabled=!accountLicense.Busy;licenseRelease!.Visible=accountLicense.CanRequestRelease;}
        var message=accountLicense.Message;
        // A "{0}" placeholder is filled with the offline expiry (ExpiresAt is Unix seconds, shown
        // in local short format) for "Hors ligne" messages, otherwise with the account e-mail.
        if(message.Contains("{0}"))message=Language.F(message,message.StartsWith("Hors ligne")?DateTimeOffset.FromUnixTimeSeconds(accountLicense.Lease.ExpiresAt).ToLocalTime().ToString("g"):accountLicense.Lease.Email);
        licenseMessage.Text=Language.T(message);
        // A lease that once had an expiry but no longer permits use, with no request pending,
        // overrides the message with the expired-offline text.
        if(!allowed&&!accountLicense.Busy&&accountLicense.Lease.ExpiresAt>0) licenseMessage.Text=Language.T("Licence hors ligne expirée. Reconnexion Internet requise.");
    }
    /// <summary>
    /// In the test harness this does nothing. The lease refresh is throttled on TickCount64: a tick
    /// at 100000 ms that passes the check sets the next refresh to 130000 ms, and none starts while
    /// a request is busy.
    /// </summary>
    void LicenseTick()
    {
        if(testHarness)return;
        RefreshLicenseUi();
        var now=Environment.TickCount64;
        if(now>=nextLicenseRefresh&&!accountLicense.Busy){nextLicenseRefresh=now+30_000;accountLicense.Refresh();}
    }
    void BuildLiveSection(Func<string,int,Control[],GroupBox> section)
    {
        // Default output path; replaced below if a saved registry value exists.
        liveFile.Text=Path.Combine(folder,"live","leaderboard.json");
        using var root=Registry.CurrentUser.OpenSubKey("Software\\PeldeVik\\Attack\\LiveTransport");
        if(root is not null){liveHost.Text=root.GetValue("Host") as string??"127.0.0.1";liveFile.Text=root.GetValue("File") as string??liveFile.Text;livePort.Value=Math.Clamp(root.GetValue("Port") is int port?port:14000,1,65535);}
        var first=new FlowLayoutPanel{Width=1260,Height=43,WrapContents=false};first.Controls.AddRange([liveTcp,liveHost,livePort,liveJson,liveFile,
            B("Choisir fichier",()=>{using var dialog=new SaveFileDialog{Filter="JSON|*.json",FileName="leaderboard.json"};if(dialog.ShowDialog()==DialogResult.OK)liveFile.Text=dialog.FileName;})]);
        var second=new FlowLayoutPanel{Width=1260,Height=43,WrapContents=false};second.Controls.AddRange([B("Démarrer Live",StartLive),B("Arrêter Live",StopLive),B("Épreuve / options Live",ConfigureLive),L("Slug et token dans l’uploader uniquement.")]);
        section("PELDEVIK Live",154,[first,second,liveStatus]);
    }
    void StartLive()
    {
        // Each throw here reaches the button wrapper in B, which shows the message in a dialog.
        RequireLicense();Guard();
        if(liveBroadcast is not null)throw new InvalidOperationException("Live déjà actif.");
        if(liveJson.Checked&&string.IsNullOrWhiteSpace(liveFile.Text))throw new InvalidOperationException("Choisir un fichier JSON.");
        if(!liveTcp.Checked&&!liveJson.Checked)throw new InvalidOperationException("Activer TCP ou JSON.");
        Commit("LIVE CONFIG "+race.Live.RaceId);
        var snapshot=LiveModel.Build(race,DateTimeOffset.UtcNow,StartInput,FinishInput);
        var broadcast=new LiveBroadcast();
        // A port of -1 disables TCP and a null file disables JSON output; the field is set only
        // after Start returns, so a failed start leaves no active broadcast.
        try{broadcast.Publish(snapshot);broadcast.Start(liveHost.Text.Trim(),liveTcp.Checked?(int)livePort.Value:-1,liveJson.Checked?liveFile.Text:null);liveBroadcast=broadcast;}
        catch{broadcast.Dispose();throw;}
        liveHost.Enabled=livePort.Enabled=liveFile.Enabled=liveTcp.Enabled=liveJson.Enabled=false;
        // Transport settings are saved only after a successful start, then a fresh snapshot is
        // sent at once.
        using var key=Registry.CurrentUser.CreateSubKey("Software\\PeldeVik\\Attack\\LiveTransport");key.SetValue("Host",liveHost.Text);key.SetValue("Port",(int)livePort.Value);key.SetValue("File",liveFile.Text);PublishLive();
    }
    void PublishLive(){if(liveBroadcast is not null)liveBroadcast.Publish(LiveModel.Build(race,DateTimeOffset.UtcNow,StartInput,FinishInput));}
    /// <summary>
    /// Also valid when nothing is broadcasting: it then only unlocks the transport controls and
    /// sets the status.
    /// </summary>
    void StopLive(){liveBroadcast?.Dispose();liveBroadcast=null;liveHost.Enabled=livePort.Enabled=liveFile.Enabled=liveTcp.Enabled=liveJson.Enabled=true;liveStatus.Text="STOP";}
    void LiveTick()
    {
        if(liveBroadcast is null)return;
        // Snapshots go out at most once per second on the UTC clock, while the status line
        // refreshes every tick.
        if(DateTimeOffset.UtcNow>=nextLiveSnapshot){PublishLive();nextLiveSnapshot=DateTimeOffset.UtcNow.AddSeconds(1);}
        liveStatus.Text=Language.F("{0} · TCP {1} · passages : {2}",liveBroadcast.Status,liveBroadcast.ClientCount,race.LivePassings.Count);
    }
    void ConfigureLive()
    {
        // The serialize/deserialize round trip makes an independent copy, so the dialog never
        // changes race.Live directly.
        var editCopy=JsonSerializer.Deserialize<LiveOptions>(JsonSerializer.Serialize(race.Live))!;
        // The remaining time is seeded from a model built with fixed input names rather than the
        // configured start and finish inputs.
        editCopy.RemainingMs=LiveModel.Build(race,DateTimeOffset.UtcNow,"T1 C0","T1 C1").RemainingMs;
        using var form=new Form{Text=Language.T("Épreuve / options Live"),Width=740,Height=690,StartPosition=FormStartPosition.CenterParent};
        var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(18)};
        TextBox Entry(string label,string value)=>new(){Width=300,Text=value};
        var eventName=Entry("Épreuve",editCopy.EventName.Length>0?editCopy.EventName:race.Title);
        var venue=Entry("Lieu",editCopy.VenueName);var folderName=Entry("Dossier",editCopy.FolderName.Length>0?editCopy.FolderName:race.Title);var raceName=Entry("Course",editCopy.RaceName.Length>0?editCopy.RaceName:race.Title);
        // Concurrent mode cannot be toggled while any heat is running or armed.
        var best=new CheckBox{Text=Language.T("Meilleure manche"),Checked=editCopy.BestLap,AutoSize=true};var concurrent=new CheckBox{Text=Language.T("Plusieurs pilotes en piste (arrivée : sélection ou ordre de départ)"),Checked=editCopy.Concurrent,AutoSize=true,Enabled=!race.Heats.Any(h=>h.Status is "running" or "armed")};
        var filter=Entry("Catégorie Live (vide = toutes)",editCopy.Category);var flag=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=300};flag.Items.AddRange(["READY","GREEN FLAG","YELLOW FLAG","SAFETY CAR","RED FLAG","CHECKERED FLAG","STOP"]);flag.SelectedItem=editCopy.RaceFlag;
        // Milliseconds are shown as invariant-culture seconds, e.g. 90500 becomes "90.5".
        var remaining=Entry("Restant (secondes)",editCopy.RemainingMs is {} ms ? (ms/1000m).ToString(CultureInfo.InvariantCulture) : "");var laps=Entry("Tours restants",editCopy.RemainingLaps?.ToString()??"");
        panel.Controls.AddRange([L("Épreuve"),eventName,L("Lieu"),venue,L("Dossier"),folderName,L("Course"),raceName,best,concurrent,L("Catégorie Live (vide = toutes)"),filter,L("Drapeau"),flag,L("Restant (secondes)"),remaining,L("Tours restants"),laps,L("Champs vides : non disponibles. Les secteurs physiques restent non configurés."),B("Enregistrer",()=>{
            // Runs before the fields are copied, so editCopy.Concurrent still holds the old value
            // and the commit happens only when switching from off to on.
            if(concurrent.Checked&&!editCopy.Concurrent)Commit("ENABLE CONCURRENT "+race.Live.RaceId);
            editCopy.EventName=eventName.Text;editCopy.VenueName=venue.Text;editCopy.FolderName=folderName.Text;editCopy.RaceName=raceName.Text;editCopy.Concurrent=concurrent.Checked;editCopy.BestLap=best.Checked;editCopy.Category=filter.Text;
            editCopy.RaceFlag=flag.SelectedItem as string??editCopy.RaceFlag;
            // "90.5" parses to 90500 ms; empty or unparsable text gives null (not available). Laps
            // are parsed with the current culture.
            editCopy.RemainingMs=decimal.TryParse(remaining.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var seconds)?(long)Math.Round(seconds*1000):null;editCopy.RemainingLaps=int.TryParse(laps.Text,out var lapCount)?lapCount:null;
            SaveLiveOptions(form,editCopy,concurrent,eventName,venue,folderName,raceName,filter,best,flag,remaining,laps);})]);
        form.Controls.Add(panel);Appearance.Apply(form);form.ShowDialog(this);
    }
    string StartInput=>startDevice.Text+" "+startChannel.Text;
    /// <summary>
    /// With sameFinish checked the finish uses the start device and channel, each formatted as
    /// "device channel".
    /// </summary>
    string FinishInput=>sameFinish.Checked?StartInput:finishDevice.Text+" "+finishChannel.Text;
    /// <summary>
    /// Read-only grid with single full-row selection, no user row editing and no row headers.
    /// </summary>
    static DataGridView Grid()=>new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,BackgroundColor=Color.White,RowHeadersVisible=false};
    static Label L(string t)=>new(){Text=Language.T(t),AutoSize=true,Margin=new Padding(6,9,3,3)};
    /// <summary>
    /// The button kind is chosen from the untranslated caption: listed captions get a green or red
    /// TimingActionButton. Exceptions thrown synchronously by the action are shown as a dialog
    /// instead of escaping the click handler.
    /// </summary>
    static Button B(string t,Action a){bool green=t is "Armer / Scharf" or "Démarrer Live" or "Affecter / Zuweisen" or "Connecter MT1 COM" or "Connecter panneau";bool red=t is "Désarmer" or "Arrêter Live" or "Déconnecter" or "Déconnecter panneau";Button b=!green&&!red?new Button():new TimingActionButton{GreenAction=green};b.Text=Language.T(t);b.AutoSize=true;b.Height=32;b.Margin=new Padding(4);b.Click+=(_,_)=>{try{a();}catch(Exception ex){Dialogs.Show(ex.Message);}};return b;}
    static FlowLayoutPanel Bar(int h=46)=>new(){Dock=DockStyle.Top,Height=h,AutoScroll=true};
}
