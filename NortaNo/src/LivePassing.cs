/*
 * One passing as a positional record; Fields maps column names to values.
 */
namespace NortaNo;
public sealed record LivePassing(long Sequence,string Signature,string PersonId,string RunId,string Kind,DateTimeOffset At,TimingSignal Signal,int Lap,Dictionary<string,string>Fields);
