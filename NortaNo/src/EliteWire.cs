/*
 * Renders live timing state as CRLF-terminated text blocks between BEGIN and END marker lines,
 * with fields separated by semicolons. Race, Folder, Instant and Language build fixed blocks,
 * while Results and Passing go through Table, which writes a counted header, a column line and one
 * line per row. Free text is passed through Esc first.
 */
using System.Globalization;
namespace NortaNo;
public static class EliteWire {
 /// <summary>
 /// Null becomes empty, a semicolon becomes a comma, and CR or LF becomes a space, so one value
 /// stays one field on one line.
 /// </summary>
 public static string Esc(string s)=>(s??"").Replace(';',',').Replace('\r',' ').Replace('\n',' ');
 private static string Lines(params string[] lines)=>string.Join("\r\n",lines)+"\r\n";
 /// <summary>
 /// Twelve fields joined by ';'. The fourth holds RaceType only in legacy mode, though RaceType is
 /// always the eleventh. Null remaining time or laps print empty, and the last empty field leaves a
 /// trailing ';'.
 /// </summary>
 public static string Race(LiveSnapshot s,bool legacy=false)=>Lines("*** RACE INFORMATION BEGIN ***",new[]{s.FolderName,s.RaceName,s.ElapsedMs.ToString(CultureInfo.InvariantCulture),legacy?s.RaceType:"",s.RemainingMs?.ToString(CultureInfo.InvariantCulture)??"",s.RemainingLaps?.ToString()??"",s.RaceFlag,s.UpdatedAt.UtcTicks.ToString(),s.EventId,s.RaceId,s.RaceType,""}.Select(Esc).Aggregate((a,b)=>a+';'+b),"*** RACE INFORMATION END ***");
 /// <summary>
 /// RaceType "0" picks the BestLap columns; any other value, even empty, picks TotalLap.
 /// </summary>
 public static string Results(LiveSnapshot s)=>Table("RESULTS",LiveModel.Columns[s.RaceType=="0"?"BestLap":"TotalLap"],s.WireRows);
 public static string Passing(LivePassing p)=>Table("PASSINGS",LiveModel.Columns["Passing"].Concat(new[]{"PassingId","Sequence","Timestamp","Point","Clock","RawChannel","RunId"}).ToArray(),[p.Fields]);
 public static string Instant(LivePassing p)=>Lines("*** INSTANT PASSING BEGIN ***",$"{Esc(p.Fields["Numero"])};{LiveModel.Ms(p.Signal.Time)};{LiveModel.Chrono(p.Signal.Clock)};{LiveModel.Channel(p.Signal.Channel)}","*** INSTANT PASSING END ***");
 public static string Folder(LiveSnapshot s,string requested="",bool legacy=false){
  // A requested id that differs from the snapshot's event gets an empty block, not this event's
  // data.
  if(requested.Length>0&&requested!=s.EventId)return Lines("*** FOLDER INFORMATION BEGIN ***","*** FOLDER INFORMATION END ***");
  // Each input is split on spaces, with the first word given to Chrono and the last to Channel, so
  // a one-word input feeds both. Start is tagged 0 and finish 1.
  var sp=s.StartInput.Split(' ');var fp=s.FinishInput.Split(' ');return Lines("*** FOLDER INFORMATION BEGIN ***",s.EventId+";"+Esc(legacy?s.EventName:s.VenueName)+(legacy?";"+Esc(s.VenueName):""),$"{LiveModel.Chrono(sp[0])};{LiveModel.Channel(sp[^1])};0;{LiveModel.Chrono(fp[0])};{LiveModel.Channel(fp[^1])};1","","*** FOLDER INFORMATION END ***");}
 public static string Language(string language="en")=>Lines(new[]{"*** FIELD LANGUAGE BEGIN ***"}.Concat(language switch{"fr"=>["Nom=Nom;Numero=Numéro;Categorie=Catégorie","TpsTour=Dernière manche;MeilleurTour=Meilleure manche;TpsCumule=Cumul","Inter1=Secteur 1;Inter2=Secteur 2;Inter3=Secteur 3","Statut=Statut","DNS=Non partant;DNF=Abandon;DSQ=Disqualifié"],"de"=>["Nom=Name;Numero=Startnummer;Categorie=Kategorie","TpsTour=Letzter Lauf;MeilleurTour=Bester Lauf;TpsCumule=Gesamtzeit","Inter1=Sektor 1;Inter2=Sektor 2;Inter3=Sektor 3","Statut=Status","DNS=Nicht gestartet;DNF=Ausgefallen;DSQ=Disqualifiziert"],_=>["Nom=Name;Numero=Bib;Categorie=Category","TpsTour=Last run;MeilleurTour=Best run;TpsCumule=Total time","Inter1=Sector 1;Inter2=Sector 2;Inter3=Sector 3","Statut=Status","DNS=Did not start;DNF=Did not finish;DSQ=Disqualified"]}).Append("*** FIELD LANGUAGE END ***").ToArray());
 /// <summary>
 /// Rows are read once so the count in the BEGIN line matches the lines written; a column missing
 /// from a row prints as an empty field.
 /// </summary>
 private static string Table(string kind,string[] columns,IEnumerable<Dictionary<string,string>> rows){var data=rows.ToArray();return Lines(new[]{"*** "+kind+" BEGIN *** ("+data.Length+")",string.Join(';',columns)}.Concat(data.Select(row=>string.Join(';',columns.Select(c=>Esc(row.GetValueOrDefault(c))))))
  .Append("*** "+kind+" END ***").ToArray());}
}
