/*
 * Watches a replay folder, waits until each replay file stops changing, then copies and hashes it
 * and stores the parsed match through the database, optionally keeping a hash-named copy in an
 * archive folder. A single background loop started by Start does all scanning. Watcher events,
 * Scan and ScanArchive only queue work and release a one-slot semaphore, so bursts of signals
 * collapse into one pass; the loop also wakes every five seconds. Its progress counters are shared
 * fields that Report publishes as ScanProgress events. A helper checks hex player ids, and
 * ReplayClock maps world time to replay time by piecewise-linear interpolation.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace FNReplayStats;
public sealed record ListEncounter(long ListId,string ListName,IReadOnlyList<string> Players);
/// <summary>
/// Trims the input and accepts only exactly 32 hex digits, which it returns lower-cased; null,
/// blanks or any other length yield null.
/// </summary>
public static class PlayerIdentity{public static string? Normalize(string? id){var n=id?.Trim();return n is not null&&n.Length==32&&n.All(Uri.IsHexDigit)?n.ToLowerInvariant():null;}}
/// <summary>Maps world clock to replay time.</summary>
public sealed class ReplayClock
{
 /// <summary>
 /// Sorted by world time with distinct world values; a later sample with the same world time
 /// replaces an earlier one.
 /// </summary>
 private readonly(double world,double replay)[]points;
 public ReplayClock(IEnumerable<(double world,double replay)>samples)=>points=[..samples.Where(s=>s.world>0&&s.replay>=0&&double.IsFinite(s.world)&&double.IsFinite(s.replay)).GroupBy(s=>s.world).Select(g=>g.Last()).OrderBy(s=>s.world)];
 public double FromWorld(double world)
 {
  // Non-positive or non-finite input maps to 0; with no usable samples the world time is returned
  // unchanged.
  if(world<=0||!double.IsFinite(world))return 0;if(points.Length==0)return world;
  // Lower-bound search: lo ends at the first point whose world time is not below the query, or at
  // Length if there is none.
  int lo=0,hi=points.Length-1;while(lo<=hi){var m=(lo+hi)/2;if(points[m].world<world)lo=m+1;else hi=m-1;}
  // Outside the sampled range the nearest point is extrapolated with slope 1 and clamped at 0;
  // with first point (10, 2), world 5 gives 2+5-10 = -3, returned as 0.
  if(lo==0)return Math.Max(0,points[0].replay+world-points[0].world);if(lo==points.Length)return Math.Max(0,points[^1].replay+world-points[^1].world);
  // With neighbours (10, 2) and (20, 7), world 15 gives 2 + 0.5*5 = 4.5. The divisor is never zero
  // because world values are distinct.
  var a=points[lo-1];var b=points[lo];return Math.Max(0,a.replay+(world-a.world)/(b.world-a.world)*(b.replay-a.replay));
 }
}
public sealed record ScanProgress(string Phase,string File,int Completed,int Total,int Imported,int Skipped,int Waiting,bool Busy){public int Stopped{get;init;}}
public sealed class ReplayMonitor(Database db,Settings settings) : IAsyncDisposable
{
 FileSystemWatcher watcher;readonly CancellationTokenSource stop=new();
 /// <summary>
 /// Case-insensitive queue of paths; concurrent because watcher handlers add to it while the loop
 /// reads and removes entries.
 /// </summary>
 readonly System.Collections.Concurrent.ConcurrentDictionary<string,byte>pending=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Per path: last seen length and write time, next allowed try (MaxValue once handled) and failed
 /// attempts; only the worker loop touches it.
 /// </summary>
 readonly Dictionary<string,(long,DateTime write,DateTime due,int attempts)>observations=new(StringComparer.OrdinalIgnoreCase);
 readonly SemaphoreSlim wake=new(0,1);
 Task worker;int scanRequested;int archiveScanRequested;int completed,total,imported,skipped,waiting,stopped;
 public event Action<string> Changed;public event Action<ScanProgress> Progress;public event Action LibraryChanged;public event Action<Match> Imported;
 public void Start()=>worker=Task.Run(Run);public void Scan(){Interlocked.Exchange(ref scanRequested,1);Signal();}public void ScanArchive(){Interlocked.Exchange(ref archiveScanRequested,1);Signal();}
 /// <summary>
 /// A full semaphore means a wake-up is already pending, so the exception is ignored.
 /// </summary>
 void Signal(){try{wake.Release();}catch(SemaphoreFullException){}}
 void Report(string phase,string file="",bool busy=true)=>Progress?.Invoke(new(phase,file,completed,total,imported,skipped,waiting,busy){Stopped=stopped});
 /// <summary>
 /// Measured from the file's last write, not from the first failure.
 /// </summary>
 public static bool ShouldStopRetry(DateTime lastWriteUtc,DateTime nowUtc)=>nowUtc-lastWriteUtc>TimeSpan.FromMinutes(60);
 void Notify(string text)=>Changed?.Invoke(text);

 void ArchiveReplay(string snapshot,string hash,string fileName)
 {
  if(!settings.ArchiveEnabled)return;
  // Archive copies are named by content hash, so identical replays are stored once.
  var folder=Settings.Expand(settings.ArchiveFolder);var final=Path.Combine(folder,hash+".replay");
  if(File.Exists(final))return;
  Report("Archiving replay",fileName);Directory.CreateDirectory(folder);
  // The unique temp file sits in the target folder, so a partial copy never appears under the
  // final name.
  var temp=Path.Combine(folder,hash+"."+Guid.NewGuid()+".tmp");
  // If the final file appeared before the move, the existing copy wins; the temp is deleted either
  // way.
  try{File.Copy(snapshot,temp);try{File.Move(temp,final);}catch(IOException)when(File.Exists(final)){}}
  finally{File.Delete(temp);}
 }
 async Task Run()
 {
  while(!stop.IsCancellationRequested)
  {
   try{
    if(Interlocked.Exchange(ref archiveScanRequested,0)==1)await ScanArchiveFiles();
    var folder=Settings.Expand(settings.ReplayFolder);
    if(!Directory.Exists(folder)){
     // A manual scan against a missing folder still resets counters and reports a non-busy state.
     if(Interlocked.Exchange(ref scanRequested,0)==1){completed=total=imported=skipped=waiting=stopped=0;Report("Replay folder unavailable",folder,false);}
     Notify("Waiting for replay folder: "+folder);
    }
    else
    {
    // Created once; every pass also enumerates the folder, so missed events are caught later.
    if(watcher is null)
    {
     watcher=new FileSystemWatcher(folder,"*.replay"){NotifyFilter=NotifyFilters.FileName|NotifyFilters.Size|NotifyFilters.LastWrite};
     watcher.Created+=(_,e)=>{pending[e.FullPath]=0;Signal();};watcher.Changed+=(_,e)=>{pending[e.FullPath]=0;Signal();};watcher.Renamed+=(_,e)=>{pending[e.FullPath]=0;Signal();};watcher.Error+=(_,_)=>Signal();
     watcher.EnableRaisingEvents=true;Notify("Watching "+folder);
    }
    var force=Interlocked.Exchange(ref scanRequested,0)==1;
    if(force){completed=total=imported=skipped=waiting=stopped=0;Report("Finding replay files");}
    // Unforced passes drop files stopped at this exact length and write time, and queue only new
    // or changed files. A forced scan queues everything and makes handled or stopped files due
    // now.
    foreach(var path in Directory.EnumerateFiles(folder,"*.replay")){var info=new FileInfo(path);if(!force&&db.IsStopped(path,info.Length,info.LastWriteTimeUtc)){pending.TryRemove(path,out _);continue;}if(force||!observations.TryGetValue(path,out var e)||e.Item1!=info.Length||e.Item2!=info.LastWriteTimeUtc)pending[path]=0;if(force&&observations.TryGetValue(path,out e)&&e.due==DateTime.MaxValue)observations[path]=(e.Item1,e.Item2,DateTime.UtcNow,e.attempts);}
    var files=pending.Keys.ToList();completed=imported=skipped=waiting=stopped=0;total=files.Count;
    foreach(var path in files)
    {
     stop.Token.ThrowIfCancellationRequested();
     if(!File.Exists(path)){pending.TryRemove(path,out _);observations.Remove(path);completed++;continue;}
     var info=new FileInfo(path);var now=DateTime.UtcNow;
     // Stability check: a new or changed file gets a 10-second due time and counts as waiting; it
     // is read only on a later pass where length and write time still match.
     if(!observations.TryGetValue(path,out var seen)||seen.Item1!=info.Length||seen.Item2!=info.LastWriteTimeUtc){observations[path]=(info.Length,info.LastWriteTimeUtc,now.AddSeconds(10),0);waiting++;completed++;continue;}
     if(seen.due>now){waiting++;completed++;continue;}
     var parsed=false;
     try
     {
      var copy=Path.Combine(Path.GetTempPath(),"fnstats-"+Guid.NewGuid()+".replay");
      try
      {
       Report("Copying stable replay",info.Name);
       // FileShare.None fails while another process holds the file open, sending it to the retry
       // path; parsing uses only the temp copy.
       await using(var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None))await using(var dest=File.Create(copy))await source.CopyToAsync(dest,stop.Token);
       Report("Checking replay fingerprint",info.Name);
       string hash;await using(var read=File.OpenRead(copy))hash=Convert.ToHexString(await SHA256.HashDataAsync(read,stop.Token));
       // Checked before saving so Imported fires only for replays new to the database, not
       // reparses under a new parser version.
       var existed=db.Contains(hash);
       // Already stored by the current parser: archive it, clear any stop mark and mark the path
       // handled.
       if(db.IsCurrent(hash,ReplayParser.Version))
       {
        parsed=true;
        ArchiveReplay(copy,hash,info.Name);
        db.ResumeAutomatic(path);observations[path]=(seen.Item1,seen.Item2,DateTime.MaxValue,0);pending.TryRemove(path,out _);skipped++;continue;
       }
       db.Status(path,"Parsing","Reading replay network data");Notify("Parsing "+info.Name);Report("Decoding replay",info.Name);
       // parsed is set right after parsing, so archive or save failures take the backoff path,
       // never the stop path.
       var match=new ReplayParser().Parse(copy,hash);parsed=true;match.FileName=info.Name;ArchiveReplay(copy,hash,info.Name);Report("Saving match statistics",info.Name);var inserted=db.Save(match,false);if(inserted)imported++;
       db.ResumeAutomatic(path);
       db.Status(path,"Imported",settings.ArchiveEnabled?"Parsed, stored and archived":"Parsed and stored");observations[path]=(seen.Item1,seen.Item2,DateTime.MaxValue,0);pending.TryRemove(path,out _);Notify("Imported "+info.Name);if(inserted)LibraryChanged?.Invoke();if(inserted&&!existed)Imported?.Invoke(match);
      }
      finally{if(File.Exists(copy))File.Delete(copy);}
     }
     catch(OperationCanceledException){throw;}
     catch(Exception ex)
     {
      // The stop is tied to this length and write time, so a later change to the file re-enables
      // automatic processing.
      if(!parsed&&ShouldStopRetry(info.LastWriteTimeUtc,DateTime.UtcNow))
      {
       db.StopAutomatic(path,info.Length,info.LastWriteTimeUtc);
       db.Status(path,"Stopped / over 60 minutes old",ex.Message+" Automatic retries stopped. Scan Replays can retry manually.");
       observations[path]=(info.Length,info.LastWriteTimeUtc,DateTime.MaxValue,seen.attempts+1);pending.TryRemove(path,out _);stopped++;Notify("Automatic retries stopped: "+info.Name);continue;
      }
      // Waits 10*2^attempts seconds with the exponent capped at 5 and the delay at 300: attempts 1
      // to 4 wait 20, 40, 80, 160 s, later ones 300 s. The seen length and time are kept, so
      // stabilising is not repeated.
      var attempts=seen.attempts+1;observations[path]=(seen.Item1,seen.Item2,now.AddSeconds(Math.Min(300,10*Math.Pow(2,Math.Min(attempts,5)))),attempts);db.Status(path,"Waiting / retry",ex.Message);Notify("Replay pending: "+info.Name+" — "+ex.Message);waiting++;continue;
     }
     finally{completed++;}
    }
    if(total>0||force)Report(waiting>0?"Scan checked · waiting for stable or readable files":"Scan complete",waiting>0?Path.GetFileName(pending.Keys.FirstOrDefault()??""):"" ,false);
    }
   }catch(OperationCanceledException){break;}catch(Exception ex){Notify("Monitor: "+ex.Message);Report("Scan interrupted · "+ex.Message,"",false);}
   // Wakes on a signal or after 5 seconds, which drives both stability and retry timers.
   try{await wake.WaitAsync(TimeSpan.FromSeconds(5),stop.Token);}catch(OperationCanceledException){break;}
  }
 }
 async Task ScanArchiveFiles()
 {
  completed=total=imported=skipped=waiting=stopped=0;var folder=Settings.Expand(settings.ArchiveFolder);
  if(!Directory.Exists(folder)){Report("Archive folder unavailable",folder,false);return;}
  Report("Finding archived replays");var files=Directory.GetFiles(folder,"*.replay");total=files.Length;
  foreach(var path in files)
  {
   stop.Token.ThrowIfCancellationRequested();var name=Path.GetFileName(path);
   // Failures other than cancellation are counted in stopped and recorded against the archive
   // path.
   try
   {
    Report("Checking archived replay",name);
    // Archive files are hashed and parsed in place, not copied.
    await using var read=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);var hash=Convert.ToHexString(await SHA256.HashDataAsync(read,stop.Token));
    if(db.IsCurrent(hash,ReplayParser.Version)){skipped++;continue;}
    Report("Decoding archived replay",name);var match=new ReplayParser().Parse(path,hash);
    // A false return from Save counts as skipped.
    if(db.Save(match,true)){imported++;db.Status(path,"Archive imported","Parsed and stored from archive");}else skipped++;
   }catch(OperationCanceledException){throw;}catch(Exception ex){stopped++;db.Status(path,"Archive scan failed",ex.Message);}
   finally{completed++;}
  }
  if(imported>0)LibraryChanged?.Invoke();
  Report(total==0?"No archived replays found":"Archive scan complete","",false);
 }
 /// <summary>
 /// Cancel first so the loop exits at its next cancellation point; the token source is disposed
 /// only after the worker finishes.
 /// </summary>
 public async ValueTask DisposeAsync(){stop.Cancel();watcher?.Dispose();if(worker!=null)await worker;stop.Dispose();}
}
