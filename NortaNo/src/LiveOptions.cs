/*
 * Mutable settings for a live race. Each instance gets fresh random event and race ids, the READY
 * flag, and RemainingSyncedAt set to its creation time.
 */
namespace NortaNo;
public sealed class LiveOptions{
 public string EventId{get;set;}=Guid.NewGuid().ToString();public string RaceId{get;set;}=Guid.NewGuid().ToString();public string EventName{get;set;}="";public string VenueName{get;set;}="";
 public string FolderName{get;set;}="";public string RaceName{get;set;}="";public string RaceFlag{get;set;}="READY";public bool BestLap{get;set;}public bool Concurrent{get;set;}public long? RemainingMs{get;set;}
 public int? RemainingLaps{get;set;}public string Category{get;set;}="";public DateTimeOffset RemainingSyncedAt{get;set;}=DateTimeOffset.UtcNow;public DateTimeOffset? StartedAt{get;set;}
}
