/*
 * Runs a UDP listener that takes JSON fault reports for known runs and acknowledges each one, plus
 * a scripted keyboard test that answers confirmation dialogs automatically and checks how arming
 * reacts. StartUdp's receive loop runs on a background task but hands every packet to the UI
 * thread through BeginInvoke, so parsing, race changes and replies happen there.
 * CaptureKeyboardTest replaces the current race and session path and records the titles of
 * selected dialogs to a results file.
 */
#pragma warning disable CA1416
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Ports;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
namespace NortaNo;

public partial class MainWindow : Form
{
    private void StartUdp()
    {
        RequireLicense();Guard();
        // A second start is refused while a client exists, and the shared secret must be at least
        // 16 characters.
        if (udp != null) throw new InvalidOperationException("UDP déjà actif.");
        if (token.Text.Length < 16) throw new InvalidOperationException("Secret trop court.");
        // The client and cancellation token are copied into locals so the loop keeps using this
        // listener's objects even if the fields change later.
        var secret=token.Text;udp=new UdpClient(new IPEndPoint(IPAddress.Any,(int)udpPort.Value));var client=udp;cancellation=new CancellationTokenSource();var ct=cancellation.Token;
        Commit("UDP START "+udpPort.Value);
        _=Task.Run(async()=>{
            while(!ct.IsCancellationRequested)
            {
                try
                {
                    // Datagrams over 4096 bytes are dropped without any reply.
                    var packet=await client.ReceiveAsync(ct);if(packet.Buffer.Length>4096)continue;
                    var json=Encoding.UTF8.GetString(packet.Buffer);
                    BeginInvoke(new Action(async()=>{
                        string state="rejected",id="";
                        try
                        {
                            using var doc=JsonDocument.Parse(json);var root=doc.RootElement;
                            // A wrong version or token ends the handler here with no reply sent,
                            // while later failures send a "rejected" reply.
                            if(root.GetProperty("v").GetInt32()!=1||root.GetProperty("token").GetString()!=secret)return;
                            id=root.GetProperty("eventId").GetString()??"";
                            if(!Guid.TryParse(id,out _))throw new InvalidDataException("eventId UUID requis");
                            var runId=root.GetProperty("runId").GetString();
                            // SingleOrDefault throws if two heats share the runId, and that is
                            // reported like an unknown run.
                            var h=race.Heats.SingleOrDefault(h=>h.Id==runId)??throw new InvalidDataException("runId inconnu");
                            Fault f=new(){EventId=id,Station=root.GetProperty("station").GetInt32(),Obstacle=root.GetProperty("obstacle").GetString()??"",Passage=root.GetProperty("passage").GetInt32(),Kind=root.GetProperty("kind").GetString()??"",Shape=root.GetProperty("shape").GetString()??"",Seconds=root.TryGetProperty("seconds",out var s)?s.GetDecimal():0};
                            // Example: kind "seconds" with seconds 12.5, station 3 and passage 2
                            // passes, but station 11 or a negative seconds value is rejected;
                            // seconds defaults to 0 when absent.
                            if(f.Seconds<0||f.Seconds>3600||f.Station<1||f.Station>10||f.Passage<1||f.Passage>20||!new[]{"cone","miss","stop","seconds"}.Contains(f.Kind)||!new[]{"standard","left","right","collective","lane","turn"}.Contains(f.Shape))throw new InvalidDataException("Faute invalide");
                            AcceptFault(h,f);state="accepted";
                        }
                        catch(Exception ex){status.Text="UDP : "+ex.Message;}
                        // The reply echoes eventId, which is empty if parsing failed before it was
                        // read.
                        try{await client.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{v=1,eventId=id,result=state})),packet.RemoteEndPoint);}catch(Exception ex) when(ex is ObjectDisposedException or SocketException){}
                    }));
                }
                catch(OperationCanceledException){break;}
                catch(ObjectDisposedException){break;}
                // A reply to a sender whose port has closed is reported as a reset on the next
                // receive; the listener keeps reading.
                catch(SocketException ex) when(ex.SocketErrorCode==SocketError.ConnectionReset){}
                catch(SocketException){break;}
            }
        });
    }

    public void CaptureKeyboardTest()
    {
        // Hardware is unchecked and storage flags are cleared so the test runs against a separate
        // session file.
        storageFailed=hardwareChoicePersistence=false;hardware.Checked=false;path=Path.Combine(AppContext.BaseDirectory,"keyboard-test-session.json");
        // Both people share number 77 but differ in category, so entering 77 can offer more than
        // one candidate.
        race=new Race{People=[new Person{Number="77",Name="Alex Exemple",Category="K1"},new Person{Number="77",Name="Sam Exemple",Category="K2"}]};
        RefreshAll();tabs.SelectedTab=tabs.TabPages["Timing"];category.SelectedIndex=0;number.Text="77";lap.Value=1;number.Focus();Application.DoEvents();
        List<string> checks=[];
        // Registers a one-shot handler that clicks the button whose DialogResult matches answer,
        // optionally recording the owner's title as captured at registration.
        void respond(DialogResult answer,string name,bool title)
        {
            var owner=FindForm()!;var text=owner.Text;
            EventHandler shown=(sender,args)=>{
                var dialog=(Form)sender!;
                if(title)checks.Add(text);
                dialog.BeginInvoke(new Action(()=>{
                    foreach(Control control in dialog.Controls){if(control is Button found&&found.DialogResult==answer){found.PerformClick();return;}}
                    throw new InvalidOperationException(name+" button missing");
                }));
            };
            // BeforeModalAction removes the handler, so each registration answers at most one
            // dialog.
            owner.Shown+=shown;Dialogs.BeforeModalAction=()=>owner.Shown-=shown;
        }
        respond(DialogResult.No,"No",false);
        // Each answer is followed by a check of heat count and button state, and the first failure
        // throws.
        if(race.Heats.Count!=0)throw new Exception("No armed a run");
        number.Focus();
        respond(DialogResult.Yes,"Yes",false);
        if(race.Heats.Count!=1||race.Heats[0].PersonId!=race.People[0].Id||armButton.Enabled||!disarmButton.Enabled)throw new Exception("Yes did not arm first pilot");
        number.Focus();
        respond(DialogResult.OK,"Already armed explanation",true);
        if(race.Heats.Count!=1)throw new Exception("Duplicate armed");
        // Simulated inputs c0 and c1 move the armed run on, so the next attempt should hit the
        // already-finished case.
        Sim("c0");Sim("c1");
        number.Focus();
        respond(DialogResult.OK,"Already finished explanation",true);
        if(race.Heats.Count!=1)throw new Exception("Duplicate finished");
        category.SelectedItem="K2";
        number.Focus();
        respond(DialogResult.No,"Filtered second driver",false);
        if((candidate.SelectedItem as Person)?.Category!="K2")throw new Exception("Category choice lost");
        // Only the titles from the two explanation dialogs are written, in the order they
        // appeared.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"keyboard-test-results.txt"),checks);
    }
}
