/*
 * Validates the Live options dialog and stores it on the race, and defines the serialisable race
 * model that it edits. SaveLiveOptions checks the inputs in order and throws on the first failure.
 * Only after every check passes does it replace race.Live, commit an audit entry, publish and
 * close the dialog. Heat.Raw derives a run time from the stored start and finish or from a
 * correction.
 */
using System.Globalization; using System.Windows.Forms;
namespace NortaNo;
public partial class MainWindow:Form{
 /// <summary>
 /// Throws with the label on the first failed check, so "PASS" lines are only collected up to that
 /// point.
 /// </summary>
 static void Check(List<string>checks,bool ok,string label){if(!ok)throw new Exception(label);checks.Add("PASS "+label);}
 /// <summary>
 /// Returns the text box, not the row, so callers can read the value later; the caption has a fixed
 /// width of 185 so the boxes line up.
 /// </summary>
 static TextBox LiveRow(FlowLayoutPanel panel,string label,string value){var row=new FlowLayoutPanel{Width=670,Height=40,WrapContents=false};Label caption=L(label);caption.AutoSize=false;caption.Width=185;var box=new TextBox{Text=value,Width=420};row.Controls.AddRange(new Control[]{caption,box});panel.Controls.Add(row);return box;}
 void SaveLiveOptions(Form form,LiveOptions edit,CheckBox concurrent,TextBox eventName,TextBox venue,TextBox folderName,TextBox raceName,TextBox filter,CheckBox best,ComboBox flag,TextBox remaining,TextBox laps){
  Guard();
  // Several drivers on track at once need separate start and finish inputs to tell passings apart.
  if(concurrent.Checked&&(sameFinish.Checked||StartInput==FinishInput))throw new InvalidOperationException("Plusieurs pilotes : départ et arrivée doivent être distincts.");
  edit.EventName=eventName.Text;edit.VenueName=venue.Text;edit.FolderName=folderName.Text;edit.RaceName=raceName.Text;edit.Category=filter.Text.Trim();
  // An empty filter means no category restriction; otherwise at least one person must carry
  // exactly that category.
  if(edit.Category.Length>0&&!race.People.Any(p=>p.Category==edit.Category))throw new InvalidOperationException("Catégorie Live inconnue.");
  edit.BestLap=best.Checked;edit.Concurrent=concurrent.Checked;edit.RaceFlag=flag.Text;
  // Seconds become milliseconds with ',' accepted as decimal mark, e.g. "12,5" gives 12500; the
  // cast truncates, so "1.2345" gives 1234. Empty text gives null.
  edit.RemainingMs=remaining.Text.Trim().Length!=0?(long)(decimal.Parse(remaining.Text.Replace(',','.'),CultureInfo.InvariantCulture)*1000m):null;
  edit.RemainingLaps=laps.Text.Trim().Length!=0?int.Parse(laps.Text):null;
  // Null values compare false here, so unset remaining time or laps pass.
  if(edit.RemainingMs<0||edit.RemainingLaps<0)throw new InvalidOperationException("Valeur négative.");
  // Setting DialogResult closes the dialog when it is shown modally.
  edit.RemainingSyncedAt=DateTimeOffset.UtcNow;race.Live=edit;Commit("LIVE METADATA");PublishLive();form.DialogResult=DialogResult.OK;
 }
}
public class Race{public long LiveSequence{get;set;}public LiveOptions Live{get;set;}=new();public List<LivePassing>LivePassings{get;set;}=[];public Dictionary<string,int>LivePositions{get;set;}=new();public string Title{get;set;}="Nouvelle épreuve / Neue Veranstaltung";public string Profile{get;set;}="ADAC Kart 2026";public int RequiredLaps{get;set;}=2;public Dictionary<int,decimal>Targets{get;set;}=new();public HashSet<int>SuperSpecialStages{get;set;}=[];public List<Person>People{get;set;}=[];public List<Heat>Heats{get;set;}=[];public List<string>Audit{get;set;}=[];public HashSet<string>Signals{get;set;}=[];public List<Impulse>Impulses{get;set;}=[];}
public class Person{public string Id{get;set;}=Guid.NewGuid().ToString("N");public string Number{get;set;}="";public string Name{get;set;}="";public string Category{get;set;}="";public string Vehicle{get;set;}="";public string Club{get;set;}="";public string BirthYear{get;set;}="";public Dictionary<string,string>LiveFields{get;set;}=new();public override string ToString()=>$"{Number} · {Name} · {Category} · {Vehicle}";}
/// <summary>
/// A correction takes priority over Start and Finish, and Raw is null until both timestamps exist.
/// </summary>
public class Heat{public decimal?Start{get;set;}public decimal?Finish{get;set;}public decimal?CorrectedSeconds{get;set;}public decimal ExtraPenalty{get;set;}public DateTimeOffset?ReceivedStart{get;set;}public bool Simulation{get;set;}public TimingSignal?StartSignal{get;set;}public TimingSignal?FinishSignal{get;set;}public decimal?Raw=>CorrectedSeconds??(Start is not null&&Finish is not null?Engine.Elapsed(Start.Value,Finish.Value):null);public string Id{get;set;}=Guid.NewGuid().ToString("N");public string PersonId{get;set;}="";public int Lap{get;set;}=1;public string Status{get;set;}="armed";public string StartInput{get;set;}="";public string FinishInput{get;set;}="";public List<Fault>Faults{get;set;}=[];public Dictionary<int,decimal>Sectors{get;set;}=new();}
/// <summary>
/// Input combines the clock with the upper-cased channel, e.g. "SIM" and "c1" give "SIM C1".
/// </summary>
public record TimingSignal(string Channel,decimal Time,string Number,bool Manual,string Clock="SIM",string DeviceId=""){public string Input=>Clock+" "+Channel.ToUpperInvariant();}
public record Impulse(DateTimeOffset Received,TimingSignal Signal,string Raw);
public class Fault{public int Station{get;set;}public bool Voided{get;set;}public decimal Seconds{get;set;}public string EventId{get;set;}=Guid.NewGuid().ToString("N");public string Obstacle{get;set;}="1";public int Passage{get;set;}=1;public string Kind{get;set;}="cone";public string Shape{get;set;}="standard";}
public record Result(Person Person,decimal Total,decimal Penalty,decimal Tie,int Completed,string State,int Rank=0,string TieKey="",int SelectedLap=0);
