/*
 * Runs the race window's commands: connecting the timing bridge over TCP, setting super special
 * stages, leg target times and jury penalties, and keeping per-device USB test logs. The
 * configuration commands prompt with the current value, validate the whole input, replace the race
 * setting and record it through Commit. A timer tick runs the license, clock, live and display
 * updates in a fixed order. Closing the window asks for confirmation while a heat is active, then
 * tears down every connection.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO.Ports;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace NortaNo;

public partial class MainWindow:Form{
/// <summary>
/// Each connect increments mt1Generation and tags its lines with that number and a "TCP:host:port"
/// label. For SetSuperStages, int.Parse throws on non-numeric input, and the set drops duplicates,
/// so "2,5,5" becomes {2,5}.
/// </summary>
async void ConnectTcp(){try{RequireLicense();if(!hardware.Checked)throw new InvalidOperationException("Cocher Live.");int generation=++mt1Generation;serial?.Dispose();serial=null;string host=connectorHost.Text;int tcpPort=(int)connectorPort.Value;await mt1.Tcp(host,tcpPort,line=>Mt1Line(line,generation,$"TCP:{host}:{tcpPort}"));status.Text="MT1 Bridge / Time.NET Connector connecté TCP";}catch(Exception x){Dialogs.Show(x.Message,"PELDEVIK ATTACK",MessageBoxButtons.OK);}}void SetSuperStages(){if(race.Heats.Count>0)throw new InvalidOperationException("Configurer avant les manches.");string? text=Prompt("Rallye : numéros SSS séparés par virgules",string.Join(',',race.SuperSpecialStages));if(text==null)return;var values=text.Split(',',StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();if(values.Any(x=>x<1||x>race.RequiredLaps))throw new InvalidDataException("Numéro SSS hors épreuve.");race.SuperSpecialStages=values;Commit("SUPER SPECIAL STAGES "+text);}
/// <summary>
/// Nothing changes until every item parses, and a repeated leg makes Dictionary.Add throw. A comma
/// decimal is accepted, so "2=75,50" stores 75.50 for leg 2.
/// </summary>
void SetTargets(){if(race.Heats.Count>0)throw new InvalidOperationException("Configurer avant les manches.");string? text=Prompt("GLP : spéciale=secondes ; spéciale=secondes",string.Join(";",race.Targets.Select(x=>$"{x.Key}={x.Value.ToString(CultureInfo.InvariantCulture)}")));if(text==null)return;var targets=new Dictionary<int,decimal>();foreach(string item in text.Split(';',StringSplitOptions.RemoveEmptyEntries)){string[] kv=item.Split('=');if(kv.Length!=2||!int.TryParse(kv[0],out int leg)||leg<1||leg>99||!decimal.TryParse(kv[1].Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out decimal seconds)||seconds<=0||seconds>3600)throw new InvalidDataException("Exemple : 1=60;2=75.50");targets.Add(leg,seconds);}race.Targets=targets;Commit("GLP TARGETS "+text);}
/// <summary>
/// A blank reason cancels without changing anything, and Guard runs before the penalty is
/// overwritten. The log keeps the old and new values.
/// </summary>
void ExtraPenalty(){Heat heat=RequirePenaltyTarget();string? text=Prompt("Total pénalités jury en secondes",heat.ExtraPenalty.ToString(CultureInfo.InvariantCulture));if(text==null)return;if(!decimal.TryParse(text.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out decimal seconds)||seconds<0||seconds>86400)throw new InvalidDataException("Pénalité attendue entre 0 et 86400 s.");string reason=Reason();if(string.IsNullOrWhiteSpace(reason))return;Guard();decimal old=heat.ExtraPenalty;heat.ExtraPenalty=seconds;Commit($"JURY PENALTY {heat.Id} {old}->{seconds} reason={reason}");RefreshAll();}
/// <summary>
/// Only one window exists per device id. A new window is seeded with that device's stored history,
/// and closing it frees the id so a later call opens a fresh one.
/// </summary>
void ShowUsbTest(){if(usbDevices.SelectedItem is not UsbChoice choice)throw new InvalidOperationException("Sélectionner un appareil détecté.");if(usbTests.TryGetValue(choice.Id,out UsbTestWindow? existing)&&!existing.IsDisposed){existing.BringToFront();return;}UsbTestWindow test=new(choice.ToString(),usbTestHistory.TryGetValue(choice.Id,out Queue<string>? history)?history:new Queue<string>());usbTests[choice.Id]=test;test.FormClosed+=(_,_)=>usbTests.Remove(choice.Id);test.Show(this);}
/// <summary>
/// At most 16 devices keep history, evicting whichever key the dictionary enumerates first. Each
/// queue holds at most 500 lines.
/// </summary>
void TraceUsb(string id,string text){if(!usbTestHistory.TryGetValue(id,out Queue<string>? history)){if(usbTestHistory.Count>=16)usbTestHistory.Remove(usbTestHistory.Keys.First());usbTestHistory[id]=history=new Queue<string>();}string line=DateTime.Now.ToString("HH:mm:ss.fff")+"  "+text;history.Enqueue(line);while(history.Count>500)history.Dequeue();if(usbTests.TryGetValue(id,out UsbTestWindow? test)&&!test.IsDisposed)test.Append(line);}

/// <summary>
/// Text drops the first three characters and the last one of the latest frame, then trims trailing
/// spaces. It throws if no frame was sent.
/// </summary>
private sealed class TestDisplayOutput:IDisplayOutput{public bool Disposed;public List<byte[]> Frames=new();public string? Error{get;set;}public void Send(byte[] frame)=>Frames.Add(frame);public void Dispose()=>Disposed=true;public string Text=>Encoding.ASCII.GetString(Frames.Last()).Substring(3,Encoding.ASCII.GetString(Frames.Last()).Length-1-3).TrimEnd();}
internal static string DLineText(string value,string state) => Encoding.ASCII.GetString(DLineDisplayProtocol.Frame(new(value,state)));
/// <summary>
/// A leading =, +, - or @ gets an apostrophe so spreadsheets read the cell as text, so -5 becomes
/// "'-5". Null gives "".
/// </summary>
internal static string Csv(object o){var s=Convert.ToString(o)??"";if(s.Length>0&&"=+-@".Contains(s[0]))s="'"+s;return "\""+s.Replace("\"","\"\"")+"\"";}
record UsbChoice(string Id,int Number,string Name="Timy USB",string Role=""){public override string ToString()=>$"#{Number} {Name} (ID {Id})"+(Role.Length>0?" → "+Role:"");}
void TimerTick(object? sender,EventArgs e){LicenseTick();TickClock();LiveTick();DisplayTick(false);}
/// <summary>
/// The teardown order is fixed: device and sockets go first, then the timer stops before live and
/// display shut down.
/// </summary>
void WindowClosing(object? sender,FormClosingEventArgs e){if(race.Heats.Any(h=>h.Status=="running"||h.Status=="armed")&&Dialogs.Show("Manche active. Fermer et conserver la session ? / Aktiver Lauf. Schließen?","PELDEVIK ATTACK",MessageBoxButtons.YesNo)!=DialogResult.Yes){e.Cancel=true;return;}Disconnect();device.Dispose();udp?.Dispose();cancellation?.Cancel();timer.Stop();StopLive();DisconnectDisplay();}
void LicenseChanged(){if(!IsDisposed)RefreshLicenseUi();}
void WindowShown(object? sender,EventArgs e)=>LicenseTick();
}
