/*
 * Serves live timing to TCP clients and, optionally, to a JSON file. Publish only swaps the latest
 * snapshot and bumps a revision. Each client's Serve loop and the file writer poll that shared
 * snapshot on their own timers. Dispose cancels the shared token, closes the sockets and waits
 * briefly for every task.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
namespace NortaNo;
public sealed class LiveBroadcast:IDisposable{
 readonly CancellationTokenSource stop=new();readonly ConcurrentDictionary<int,TcpClient>clients=new();TcpListener? listener;
 LiveSnapshot? latest;readonly List<Task>workers=[];readonly object gate=new();int nextClient,disposed;long revision;public string Status{get;private set;}="STOP";
 readonly Queue<string>log=new();public int Port=>listener is null?0:((IPEndPoint)listener.LocalEndpoint).Port;public int ClientCount=>clients.Count;public long Revision=>Interlocked.Read(ref revision);
 public string[]Log{get{lock(gate)return log.ToArray();}}
 /// <summary>
 /// Keeps the newest 200 entries. Status is set outside the lock and holds only the last message.
 /// </summary>
 private void Note(string message){lock(gate){log.Enqueue(DateTimeOffset.UtcNow.ToString("O")+" "+message);while(log.Count>200)log.Dequeue();}Status=message;}
 string? jsonPath;Task? accepting,fileWorker;
 /// <summary>
 /// A second Start throws. A negative port skips TCP so only the file is written, and port 0 lets
 /// the system choose one, which Port then reports.
 /// </summary>
 public void Start(string address,int port,string? file){if(listener is not null||fileWorker is not null)throw new InvalidOperationException("Live already started");
  if(!string.IsNullOrWhiteSpace(file)){jsonPath=Path.GetFullPath(file);Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);}
  if(port>=0){listener=new(IPAddress.Parse(address),port);listener.Start(8);accepting=Accept(stop.Token);}
  if(jsonPath is not null)fileWorker=WriteFiles(stop.Token);Note("LIVE READY");}
 public void Publish(LiveSnapshot snapshot){
  Volatile.Write(ref latest,snapshot);Interlocked.Increment(ref revision);}
 async Task Accept(CancellationToken ct){try{while(!ct.IsCancellationRequested){TcpClient client=await listener!.AcceptTcpClientAsync(ct);
  if(clients.Count>=8){client.Dispose();continue;}client.NoDelay=true;int id=Interlocked.Increment(ref nextClient);clients[id]=client;
  // Finished client tasks are pruned here, so the list Dispose waits on stays bounded. Past eight
  // clients, a new connection is closed at once.
  lock(gate){workers.RemoveAll(t=>t.IsCompleted);workers.Add(Serve(id,client,ct));}}}catch(OperationCanceledException){}catch(ObjectDisposedException){}
  catch(SocketException){if(!ct.IsCancellationRequested)Note("TCP LISTENER ERROR");}}
 /// <summary>
 /// The linked source lets this client's finally stop its own command reader without cancelling the
 /// others.
 /// </summary>
 async Task Serve(int id,TcpClient client,CancellationToken outer){using var cts=CancellationTokenSource.CreateLinkedTokenSource(outer);var ct=cts.Token;var stream=client.GetStream();
  try{var commands=Channel.CreateBounded<string>(64);var reading=ReadCommands(stream,commands.Writer,ct);bool subscribed=false,legacy=false,wantResults=false;string raceId="",lastSent="",pendingReplay="";long cursor=0;
   LiveSnapshot? lastResultSnapshot=null;DateTimeOffset nextResults=DateTimeOffset.MinValue,nextInfo=DateTimeOffset.MinValue;
   // Each write gives up after five seconds. Only broadcast text is kept for a $6 replay; replies
   // to single requests are not.
   async Task sendText(string text,bool broadcast=true){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(5));
    await stream.WriteAsync(Encoding.UTF8.GetBytes(text),timeout.Token);if(broadcast)lastSent=text;}
   try{while(!ct.IsCancellationRequested&&!reading.IsCompleted){LiveSnapshot? s=Volatile.Read(ref latest);
    if(s is null){await Task.Delay(25,ct);continue;}
    // A new race restarts the passing cursor, drops any queued replay, and forces results and race
    // info on this pass.
    if(raceId!=s.RaceId){raceId=s.RaceId;cursor=0;pendingReplay="";wantResults=true;nextInfo=DateTimeOffset.MinValue;}
    while(commands.Reader.TryRead(out string? text)){string[]words=text!.Trim().Split(';',2);
     switch(words[0]){case "$3":subscribed=true;cursor=0;wantResults=true;await sendText(EliteWire.Race(s,legacy));await sendText(EliteWire.Folder(s,legacy:legacy),false);
      nextInfo=DateTimeOffset.UtcNow.AddSeconds(5);break;
      // The cursor resets only on the first switch to legacy, so passings are resent once in that
      // form and not on every repeated $1.
      case "$1":if(!legacy)cursor=0;legacy=true;subscribed=true;wantResults=true;await sendText(EliteWire.Race(s,true));break;
      case "$6":subscribed=true;if(lastSent.Length>0)pendingReplay=lastSent;else wantResults=true;break;
      case "$7":subscribed=true;wantResults=true;break;
      case "$8":await sendText(EliteWire.Folder(s,words.Length>1?words[1]:"",legacy),false);break;
      case "$9":await sendText(EliteWire.Language(words.Length>1?words[1]:"en"),false);break;}}
    if(subscribed){
     // A replayed results block still keeps the one-second results spacing; other replays go out
     // at once.
     if(pendingReplay.Length>0&&(!pendingReplay.Contains("RESULTS BEGIN")||DateTimeOffset.UtcNow>=nextResults)){await sendText(pendingReplay,false);
      if(pendingReplay.Contains("RESULTS BEGIN"))nextResults=DateTimeOffset.UtcNow.AddSeconds(1);pendingReplay="";}
     // The cursor takes each sent sequence. With cursor 4 and events 5 and 6, both are sent and
     // the cursor ends at 6.
     foreach(LivePassing passing in s.Events.Where(p=>p.Sequence>cursor)){await sendText(EliteWire.Passing(passing)+EliteWire.Instant(passing));cursor=passing.Sequence;}
     DateTimeOffset now=DateTimeOffset.UtcNow;
     if(now>=nextInfo){await sendText(EliteWire.Race(s,legacy));nextInfo=now.AddSeconds(5);}
     // Results are sent when forced or when a new snapshot object arrives, at most once a second.
     if(now>=nextResults){if(wantResults||!ReferenceEquals(lastResultSnapshot,s)){await sendText(EliteWire.Results(s));nextResults=now.AddSeconds(1);lastResultSnapshot=s;wantResults=false;}}}
    // The loop polls every 20 ms and ends when the reader completes. A failed write logs a
    // disconnect only when the whole broadcast is not stopping. The finally then stops the reader,
    // drops the client and awaits the reader, ignoring its faults.
    await Task.Delay(20,ct);}}
   catch(Exception ex)when(ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException){if(!outer.IsCancellationRequested)Note("TCP CLIENT DISCONNECTED");}
   finally{cts.Cancel();client.Dispose();clients.TryRemove(id,out _);try{await reading;}catch{}}}finally{stream?.Dispose();}}
 /// <summary>
 /// Splits input on LF, trims a trailing CR and queues each line. Decoding is strict, so invalid
 /// UTF-8 throws, and the stream stays open for Serve to dispose.
 /// </summary>
 static async Task ReadCommands(NetworkStream stream,ChannelWriter<string>writer,CancellationToken ct){using var reader=new StreamReader(stream,new UTF8Encoding(false,true),false,512,true);char[]chars=new char[256];
  // A line longer than 128 characters throws and ends the reader. The writer is completed on every
  // exit.
  StringBuilder line=new();try{while(true){int count=await reader.ReadAsync(chars.AsMemory(),ct);if(count==0)return;foreach(var ch in chars.Take(count)){if(ch=='\n'){await writer.WriteAsync(line.ToString().TrimEnd('\r'),ct);line.Clear();}
   else{line.Append(ch);if(line.Length>128)throw new IOException("Command too long");}}}}finally{writer.TryComplete();}}
 /// <summary>
 /// Writes a new snapshot as soon as it is published, but refreshes Rows at most once a second and
 /// keeps the previous rows in between. Rows are taken at once on the first write or a race change.
 /// </summary>
 async Task WriteFiles(CancellationToken ct){LiveSnapshot? written=null,rowSnapshot=null;DateTimeOffset nextRows=DateTimeOffset.MinValue;try{while(!ct.IsCancellationRequested){LiveSnapshot? s=Volatile.Read(ref latest);
  DateTimeOffset now=DateTimeOffset.UtcNow;bool writeRows=s is not null&&(rowSnapshot is null||s.RaceId!=rowSnapshot.RaceId||!ReferenceEquals(rowSnapshot,s)&&now>=nextRows);
  // A failed write leaves written unchanged, so the same snapshot is retried on the next 50 ms
  // pass.
  if(s is not null&&(!ReferenceEquals(written,s)||writeRows)){var source=writeRows?s:rowSnapshot!;var file=s with{Rows=source.Rows};try{AtomicWrite(jsonPath!,JsonSerializer.SerializeToUtf8Bytes(file,LiveModel.Json));written=s;if(writeRows){rowSnapshot=s;nextRows=now.AddSeconds(1);}}catch(IOException){Note("JSON WRITE RETRY");}
   catch(UnauthorizedAccessException){Note("JSON ACCESS DENIED");}}
  await Task.Delay(50,ct);}}catch(OperationCanceledException){}}
 /// <summary>
 /// The unique temp file is flushed to disk and then moved over the target, so readers never see a
 /// partial file; a target held open by a reader fails the write, as a replace does on Windows.
 /// Any leftover temp file is deleted.
 /// </summary>
 public static void AtomicWrite(string path,byte[]bytes){string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
   {stream.Write(bytes);stream.Flush(true);}using(new FileStream(path,FileMode.OpenOrCreate,FileAccess.Write,FileShare.None)){}File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 /// <summary>
 /// Only the first call runs. Disposing client sockets ends their pending I/O, and the wait is
 /// capped at six seconds with faults swallowed.
 /// </summary>
 public void Dispose(){if(Interlocked.Exchange(ref disposed,1)!=0)return;stop.Cancel();
  listener?.Stop();foreach(TcpClient client in clients.Values)client.Dispose();Task[] observed;lock(gate)observed=workers.Concat(new[]{accepting,fileWorker}.OfType<Task>()).ToArray();
  try{Task.WaitAll(observed,TimeSpan.FromSeconds(6));}catch(AggregateException){}stop.Dispose();}
}
