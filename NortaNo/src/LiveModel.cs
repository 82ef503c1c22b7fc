using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
namespace NortaNo;
public static class LiveModel{
 static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
 /// <summary>
 /// Elite column sets of 234 names each: the named fields, sectors Inter4 to Inter20, lap times
 /// Tour1 to Tour99 (results only), then free Info columns up to the fixed width.
 /// </summary>
 public static readonly Dictionary<string,string[]>Columns=new(){["BestLap"]=Names(true),["TotalLap"]=Names(true),["Passing"]=Names(false)};
 static string[]Names(bool laps)=>new[]{"Id","Numero","Nom","Categorie","TpsTour","MeilleurTour","TpsCumule","Inter1","Inter2","Inter3","Statut","Nationalite","Equipe","Nom2","Nationalite2","IndexChronometre","Canal","Classement","NbTours","Vehicule","Club"}
  .Concat(Enumerable.Range(4,17).Select(i=>"Inter"+i)).Concat(Enumerable.Range(1,laps?99:0).Select(i=>"Tour"+i)).Concat(Enumerable.Range(1,234).Select(i=>"Info"+i)).Take(234).ToArray();
 /// <summary>
 /// Non-ASCII text is written as UTF-8 rather than escaped.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,Encoder=JavaScriptEncoder.Create(UnicodeRanges.All)};
 /// <summary>
 /// Whole milliseconds, truncated like the results.
 /// </summary>
 public static string Ms(decimal seconds)=>decimal.Truncate(seconds*1000).ToString("0",Inv);
 /// <summary>
 /// T1 is 0, T2 is 1 and MT1 is 2; any other clock, such as SIM, counts as the main clock 0.
 /// </summary>
 public static string Chrono(string clock)=>Math.Max(0,Array.IndexOf(new[]{"T1","T2","MT1"},(clock??"").Trim().ToUpperInvariant())).ToString(Inv);
 /// <summary>
 /// Device channel plus one (c0 is 1, C8 is 9); 0 when the text names no channel.
 /// </summary>
 public static string Channel(string channel)=>(channel??"").Trim() is {Length:>1}c&&c[0]is'c'or'C'&&int.TryParse(c.Substring(1),NumberStyles.None,Inv,out int n)?(n+1).ToString(Inv):"0";
 static string? Text(decimal? seconds){if(seconds is not decimal s)return null;long ms=(long)decimal.Truncate(s*1000);return string.Format(Inv,"{0}:{1:00}.{2:000}",ms/60000,ms/1000%60,ms%1000);}
 static decimal Time(Race race,Heat h)=>Engine.Quantize(h.Raw!.Value,race.Profile)+Engine.Penalty(h,race.Profile);
 /// <summary>
 /// The person's imported live fields under their Elite column names (matched ignoring case).
 /// </summary>
 static Dictionary<string,string>Fields(Person? p){var fields=new Dictionary<string,string>();
  foreach(var f in p?.LiveFields??[])if(Columns["TotalLap"].FirstOrDefault(c=>string.Equals(c,f.Key,StringComparison.OrdinalIgnoreCase))is string name)fields[name]=f.Value;
  fields["Id"]=p?.Id??"";fields["Numero"]=p?.Number??"";fields["Nom"]=p?.Name??"";fields["Categorie"]=p?.Category??"";fields["Vehicule"]=p?.Vehicle??"";fields["Club"]=p?.Club??"";return fields;}
 /// <summary>
 /// Rows follow the live ranking (best lap or total), unranked people after it, and are keyed by
 /// person Id. Movement is the position in race.LivePositions minus the new one, 0 without both.
 /// The remaining time counts down from RemainingSyncedAt only under the green flag.
 /// </summary>
 public static LiveSnapshot Build(Race race,DateTimeOffset at,string startInput="",string finishInput=""){
  LiveOptions o=race.Live;string cat=o.Category??"";var people=race.People.Where(p=>cat==""||p.Category==cat).ToList();
  var best=ResultViews.Calculate(race,cat,best:true);var total=Engine.Results(race,cat);var ranking=o.BestLap?best:total;
  var ranks=ranking.ToDictionary(r=>r.Person.Id,r=>r.Rank);var bestLaps=best.Where(r=>r.State.StartsWith("provisoire")).ToDictionary(r=>r.Person.Id,r=>r.Total);var totals=total.Where(r=>r.Completed>0).ToDictionary(r=>r.Person.Id,r=>r.Total);
  List<Dictionary<string,object?>>rows=[];List<Dictionary<string,string>>wire=[];
  foreach(Person p in ranking.Select(r=>r.Person).Union(people)){
   var heats=race.Heats.Where(h=>h.PersonId==p.Id&&h.Status!="void").ToList();var laps=heats.Where(h=>h.Lap>0&&h.Status=="finished"&&h.Raw.HasValue).ToList();Heat? last=heats.LastOrDefault();
   string status=heats.Any(h=>h.Status=="running")?"ON TRACK":last?.Status switch{"finished"=>"FINISHED",string x and("DNF" or "DSQ" or "DNS")=>x,_=>""};
   int rank=ranks.GetValueOrDefault(p.Id);int movement=rank>0&&race.LivePositions.TryGetValue(p.Id,out int before)&&before>0?before-rank:0;
   decimal? lastLap=laps.Count>0?Time(race,laps[^1]):null,bestLap=bestLaps.TryGetValue(p.Id,out decimal b)?b:null,sum=totals.TryGetValue(p.Id,out decimal t)?t:null;
   var sectors=(last?.Sectors??[]).ToDictionary(s=>s.Key,s=>Engine.Quantize(s.Value,race.Profile));
   var w=Fields(p);w["Statut"]=status;w["Classement"]=rank>0?rank.ToString(Inv):"";w["NbTours"]=laps.Count.ToString(Inv);
   if(lastLap is decimal l)w["TpsTour"]=Ms(l);if(bestLap is decimal m)w["MeilleurTour"]=Ms(m);if(sum is decimal s)w["TpsCumule"]=Ms(s);
   foreach(var sector in sectors)w["Inter"+sector.Key]=Ms(sector.Value);foreach(Heat h in laps)w["Tour"+h.Lap]=Ms(Time(race,h));wire.Add(w);
   var row=new Dictionary<string,object?>{["key"]=p.Id,["id"]=p.Id,["position"]=rank>0?rank:null,["movement"]=movement,["number"]=p.Number,["name"]=p.Name,["category"]=p.Category,["vehicle"]=p.Vehicle,["club"]=p.Club,["status"]=status,["laps"]=laps.Count,
    ["lastLap"]=Text(lastLap),["bestLap"]=Text(bestLap),["total"]=Text(sum),["pilot2"]=w.GetValueOrDefault("Nom2"),["nationality"]=w.GetValueOrDefault("Nationalite"),["nationality2"]=w.GetValueOrDefault("Nationalite2"),["team"]=w.GetValueOrDefault("Equipe")};
   foreach(int k in new[]{1,2,3}.Union(sectors.Keys.OrderBy(x=>x)))row["sector"+k]=sectors.TryGetValue(k,out decimal v)?Text(v):null;rows.Add(row);}
  var ids=people.Select(p=>p.Id).ToHashSet();long? remaining=o.RemainingMs is long r&&o.RaceFlag=="GREEN FLAG"?Math.Max(0,r-Math.Max(0,(long)(at-o.RemainingSyncedAt).TotalMilliseconds)):o.RemainingMs;
  string Named(string name)=>name.Length>0?name:race.Title;
  return new(o.RaceId,o.EventId,Named(o.EventName),o.VenueName,Named(o.FolderName),Named(o.RaceName),o.RaceFlag,o.BestLap?"0":"1",o.StartedAt is DateTimeOffset started?Math.Max(0,(long)(at-started).TotalMilliseconds):0,remaining,o.RemainingLaps,at,startInput,finishInput,
   race.LivePassings.Where(e=>cat==""||ids.Contains(e.PersonId)).ToArray(),rows,wire);}
 /// <summary>
 /// The signature hashes the run, kind, device, clock, channel, time and bib, so distinct passings
 /// never share one; a passing identical to a recorded one is not added again. A START keeps the
 /// positions as they stand before its run in race.LivePositions, the base of each row's movement.
 /// </summary>
 public static void Record(Race race,Heat heat,TimingSignal signal,string kind,DateTimeOffset at){
  string signature;using(SHA256 sha=SHA256.Create())signature=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|",heat.Id,kind,signal.DeviceId,signal.Clock,signal.Channel,signal.Time.ToString(Inv),signal.Number))),0,12).Replace("-","");
  if(race.LivePassings.Any(p=>p.Signature==signature))return;
  if(kind=="START"){string cat=race.Live.Category??"";race.LivePositions=(race.Live.BestLap?ResultViews.Calculate(race,cat,best:true):Engine.Results(race,cat)).Where(r=>r.Rank>0).ToDictionary(r=>r.Person.Id,r=>r.Rank);}
  long sequence=++race.LiveSequence;var fields=Fields(race.People.FirstOrDefault(p=>p.Id==heat.PersonId));fields["Id"]=heat.PersonId;
  fields["IndexChronometre"]=Chrono(signal.Clock);fields["Canal"]=Channel(signal.Channel);if(kind=="FINISH"&&heat.Raw.HasValue)fields["TpsTour"]=Ms(Time(race,heat));
  fields["PassingId"]=signature;fields["Sequence"]=sequence.ToString(Inv);fields["Timestamp"]=Ms(signal.Time);fields["Point"]=kind=="START"?"0":"1";fields["Clock"]=signal.Clock;fields["RawChannel"]=signal.Channel;fields["RunId"]=heat.Id;
  race.LivePassings.Add(new(sequence,signature,heat.PersonId,heat.Id,kind,at,signal,heat.Lap,fields));}
}
