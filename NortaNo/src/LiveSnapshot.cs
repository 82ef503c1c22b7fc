using System.Text.Json.Serialization;
namespace NortaNo;
/// <summary>
/// One published state of the live feed. Events are the passings (JSON "passings"), Rows the JSON
/// leaderboard rows and WireRows the Elite result rows by column name, which stay out of the JSON.
/// </summary>
public sealed record LiveSnapshot(string RaceId,string EventId,string EventName,string VenueName,string FolderName,string RaceName,string RaceFlag,string RaceType,long ElapsedMs,long? RemainingMs,int? RemainingLaps,DateTimeOffset UpdatedAt,string StartInput,string FinishInput,
 [property:JsonPropertyName("passings")]IReadOnlyList<LivePassing>Events,IReadOnlyList<Dictionary<string,object?>>Rows,[property:JsonIgnore]IReadOnlyList<Dictionary<string,string>>WireRows);
