/*
 * Keeps achievement and pass progress per character under a "name|server" key, loads it from a
 * JSON cache at construction and persists it through Save. Live packets in Apply and whole
 * snapshots in ApplySnapshot update _current, which is the dictionary held in _all for _key, and
 * UseCharacter switches that pair. Save raises Changed, then either writes synchronously for
 * fixture stores or debounces through a two-second dispatcher timer that serializes on the UI
 * thread and writes on a pool thread. The Race property, derived from current records, gates the
 * totals, counts and Entries.
 */
using System.Text.Json;
using AionDropTracker.Services.Packets;
namespace AionDropTracker.Services;
internal sealed class AchievementStore
{
    private readonly AchievementCatalog _catalog;
    private readonly string _file;
    private readonly bool _fixture;
    private System.Windows.Threading.DispatcherTimer? _saveTimer;
    internal bool SnapshotReceived => _snapshotTimes.ContainsKey(_key);
    /// <summary>
    /// True once a snapshot was accepted for this character, or once at least 150 records are held.
    /// </summary>
    internal bool ProgressLoaded => SnapshotReceived || _current.Count >= 150;
    internal int TotalRaceSteps => Race.Length == 0 ? 0 : _catalog.ById.Values.Where(d => AchievementCatalog.IsAchievement(d) && d.Race == Race).Sum(d => d.Steps.Length);
    internal int CompletedRaceSteps => Race.Length == 0 ? 0 : _catalog.ById.Values.Where(IsRaceAchievement).Sum(CompletedSteps);
    internal event Action? Changed;
    internal IReadOnlyDictionary<uint, AchievementProgress> Progress => _current;
    internal int TrackedCount => Race.Length == 0 ? 0 : _catalog.ById.Values.Count(d => d.Race == Race && AchievementCatalog.IsAchievement(d));
    /// <summary>
    /// Counts records not yet on their last step whose count has reached the current step's target.
    /// </summary>
    internal int ClaimableCount => _current.Count(x => _catalog.Find(x.Key) is {} d && AchievementCatalog.IsAchievement(d) && x.Value.StepIndex < d.Steps.Length - 1 && AchievementCatalog.Current(d, x.Value.StepIndex) is {} s && x.Value.Count >= s.Count);
    private readonly Dictionary<string, Dictionary<uint, AchievementProgress>> _all = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<uint, AchievementProgress> _current = new();
    private string _key = "unknown|0";
    private readonly Dictionary<string, DateTime> _snapshotTimes = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _writeGate = new();
    internal AchievementStore(AchievementCatalog catalog, string? file = null, bool fixture = false)
    { _catalog = catalog; _fixture = fixture; if (fixture && string.IsNullOrWhiteSpace(file)) throw new ArgumentException("Fixture store requires isolated path");
        _file = file ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AlroDor","achievements.json");
        if (App.Smoke && !fixture) return;
        // The cache is used only when its Version is 1, and any read or parse failure leaves the
        // store empty.
        try { var cache = JsonSerializer.Deserialize<AchievementCache>(File.ReadAllText(_file)); if (cache?.Version == 1) { foreach (var c in cache.Characters) _all[c.Key] = c.Value; foreach (var s in cache.Snapshots ?? new()) _snapshotTimes[s.Key] = s.Value; } } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } catch { }
        // A failed TryGetValue leaves _current null, so ??= supplies an empty dictionary that is
        // not added to _all until Save.
        _all.TryGetValue(_key, out _current!); _current ??= new(); }
    /// <summary>
    /// Rejected names leave the current character unchanged, and a negative server becomes 0, so
    /// server -3 yields "name|0". Changed fires even when the key is unchanged.
    /// </summary>
    internal void UseCharacter(string name,int server){ if (!Packets.PacketDecoder.CleanName(name)) return; _key=$"{name}|{Math.Max(0,server)}"; if(!_all.TryGetValue(_key,out _current!))_all[_key]=_current=new(); Changed?.Invoke(); }
    internal bool Apply(AchievementPacket packet)
    {
        if(_catalog.Find(packet.Id) is not {} d || (!AchievementCatalog.IsAchievement(d) && !AchievementCatalog.IsPass(d)) || AchievementCatalog.Current(d,packet.StepIndex)==null) return false;
        if(_current.TryGetValue(packet.Id,out var old))
        {
            // Rejects older packets, same-time packets with an unchanged count, and count drops on
            // the same step. Non-level passes are exempt from the last rule, so their counts may
            // fall: an achievement at step 2 going from count 5 to 3 is rejected.
            if(packet.TimeUtc<old.PacketTimeUtc || (packet.TimeUtc==old.PacketTimeUtc && packet.Count==old.Count) || (packet.StepIndex==old.StepIndex && packet.Count<old.Count && (!AchievementCatalog.IsPass(d) || AchievementCatalog.IsLevelTrack(d)))) return false;
        } var mission=old?.MissionCompletedAtUtc; var step=AchievementCatalog.Current(d,packet.StepIndex)!;
        // For non-level passes, reaching the target stamps the current time. A drop from at least
        // 1 to 0 keeps the existing stamp or falls back to the old packet time, and any other
        // positive count clears it.
        if(AchievementCatalog.IsPass(d) && !AchievementCatalog.IsLevelTrack(d)) { if(packet.Count>=step.Count) mission=DateTime.UtcNow; else if(old!=null && old.Count>=1 && packet.Count==0) mission??=old.PacketTimeUtc; else if(old!=null && packet.Count>0) mission=null; }
        // The pin flag carries over from the previous record.
        _current[packet.Id]=new AchievementProgress{Count=packet.Count,StepIndex=packet.StepIndex,PacketTimeUtc=packet.TimeUtc,Pinned=old?.Pinned??false,MissionCompletedAtUtc=mission}; Save(); return true;
    }
    internal bool ApplySnapshot(AchievementSnapshot snapshot)
    {
        // Snapshots no newer than the last one accepted for this character are ignored.
        if(_snapshotTimes.TryGetValue(_key,out var old) && snapshot.ReceivedUtc<=old) return false;
        var next=new Dictionary<uint,AchievementProgress>();
        foreach(var r in snapshot.Records)
        {
            if(_catalog.Find(r.Id) is not {} d || (!AchievementCatalog.IsAchievement(d) && !AchievementCatalog.IsPass(d)) || AchievementCatalog.Current(d,r.StepIndex)==null) continue;
            bool pinned=_current.TryGetValue(r.Id,out var oldProgress)&&oldProgress.Pinned;
            // Avoid stomping a close-but-still-newer live packet with an old snapshot.
            if(oldProgress!=null && oldProgress.PacketTimeUtc>r.TimeUtc) next[r.Id]=oldProgress;
            else
            next[r.Id]=new AchievementProgress{Count=r.Count,StepIndex=r.StepIndex,PacketTimeUtc=r.TimeUtc,Pinned=pinned};
        }
        // The snapshot replaces the whole set, so records absent from it are dropped, pinned ones
        // included.
        _current=next; _all[_key]=_current; _snapshotTimes[_key]=snapshot.ReceivedUtc; Save(); return true;
    }
    /// <summary>
    /// Picks whichever of "Light" or "Dark" occurs most among current achievement records. On a tie
    /// the stable sort keeps the race seen first, and the result is empty when neither appears.
    /// </summary>
    internal string Race=>_current.Keys.Select(_catalog.Find).Where(d=>d!=null && AchievementCatalog.IsAchievement(d)).Select(d=>d!.Race).Where(r=>r=="Light" || r=="Dark").GroupBy(r=>r).OrderByDescending(g=>g.Count()).Select(g=>g.Key).FirstOrDefault() ?? "";
    private bool IsRaceAchievement(AchievementDefinition d)=>AchievementCatalog.IsAchievement(d) && d.Race==Race;
    /// <summary>
    /// Step index plus one if the current target is met, capped at the step count: three steps,
    /// index 2, target met gives min(3, 3) = 3. An unresolved step compares against int.MaxValue,
    /// so it adds nothing.
    /// </summary>
    private int CompletedSteps(AchievementDefinition d)=>_current.TryGetValue((uint)d.Id,out var p) ? Math.Min(d.Steps.Length,p.StepIndex + (p.Count>= (AchievementCatalog.Current(d,p.StepIndex)?.Count??int.MaxValue)?1:0)) : 0;
    internal IEnumerable<(AchievementDefinition Definition,AchievementProgress Progress,AchievementStep Step)> Entries(bool passes=false)
    {
        var race=Race; if(race.Length==0) yield break;
        foreach(var d in _catalog.ById.Values.Where(d=>(passes?AchievementCatalog.IsPass(d):AchievementCatalog.IsAchievement(d)) && d.Race==race))
        {
            var progress=_current.GetValueOrDefault((uint)d.Id) ?? new();
            // Falls back to the first step when the index does not resolve, and skips definitions
            // with no steps.
            var step=AchievementCatalog.Current(d,progress.StepIndex) ?? d.Steps.FirstOrDefault(); if(step!=null) yield return(d,progress,step);
        }
    }
    /// <summary>
    /// Returns the new pin state, and false for unknown ids.
    /// </summary>
    internal bool TogglePin(uint id){ if(!_current.TryGetValue(id,out var p))return false; p.Pinned=!p.Pinned; Save(); return p.Pinned; }
    internal IReadOnlyList<(AchievementDefinition Definition,AchievementProgress Progress,AchievementStep Step)> Pinned()
    {
        // Only pinned achievements whose step resolves are returned, at most 10, in dictionary
        // order.
        return _current.Where(x=>x.Value.Pinned && _catalog.Find(x.Key) is {} d && AchievementCatalog.IsAchievement(d)).Select(x=>{var d=_catalog.Find(x.Key); var s=AchievementCatalog.Current(d,x.Value.StepIndex); return s==null?default:(d,x.Value,s);}).Where(x=>x.d!=null).Select(x=>(x.d,x.Value,x.s)).Take(10).ToArray();
    }
    private void Save()
    {
        Changed?.Invoke();
        // Smoke runs without a fixture still notify listeners but never write.
        if(App.Smoke && !_fixture) return; _all[_key]=_current;
        if(_fixture) { Write(JsonSerializer.Serialize(new AchievementCache{Characters=_all,Snapshots=new(_snapshotTimes)})); return; }
        // Created once. The exit handler flushes only if a debounced save is still pending, and
        // _writeGate keeps it from overlapping a background write.
        if(_saveTimer==null){_saveTimer=new(){Interval=TimeSpan.FromSeconds(2)};_saveTimer.Tick+=(_,_)=>{_saveTimer!.Stop();var json=JsonSerializer.Serialize(new AchievementCache{Characters=_all,Snapshots=new(_snapshotTimes)});_=Task.Run(()=>{lock(_writeGate)Write(json);});};AppDomain.CurrentDomain.ProcessExit+=(_,_)=>{if(_saveTimer?.IsEnabled==true){try{lock(_writeGate)Write(JsonSerializer.Serialize(new AchievementCache{Characters=_all,Snapshots=new(_snapshotTimes)}));}catch{}}};}
        // An already running timer is not restarted, so a burst of changes is written two seconds
        // after its first change.
        if(!_saveTimer.IsEnabled) _saveTimer.Start();
    }
    private void Write(string json)
    { try { Directory.CreateDirectory(Path.GetDirectoryName(_file)!); var tmp=_file+".tmp"; File.WriteAllText(tmp,json); if(File.Exists(_file))File.Replace(tmp,_file,null); else File.Move(tmp,_file); } catch {} }
}
