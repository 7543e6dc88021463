/*
 * Builds the main window by connecting the packet decoder's events to queues, services and UI
 * updates. It then starts the capture, a set of repeating timers, the first page draws and the
 * licence check. Decoder handlers either enqueue data (`_incoming`, `_incomingCubes`), hand work
 * to the thread pool, or marshal window changes through `Dispatcher.BeginInvoke`. Every repeating
 * timer is also added to `_lifetimeTimers`. `_licenceTimer` is created last, so
 * `ScheduleLicenseCheck` does nothing before the constructor ends.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    readonly HashSet<string> _alerted = [];
    string _eventsTab = "all";
    string _settingsSection = "pro";
    readonly HashSet<long> _gatherNotified = [];
    string _gatherSelection = "";

    string _gatherCharacter = "";
    readonly MapAssets _mapAssets = new();
    readonly MapLive _mapLive = new();
    readonly NativeNavigationSampler _navigation = new(null, null, null);
    /// <summary>
    /// Its `Decoder` raises every game event that the constructor subscribes to below.
    /// </summary>
    readonly AionDropTracker.Services.Packets.PacketCapture _capture = new(false, 60, "tracker-ping.log");
    readonly DropCatalog _drops = new();
    readonly KnowledgeBase _knowledge = new();
    readonly ClientNames _names = new();
    readonly Spawns _spawns = new();
    readonly AppearanceConfig _config = AppearanceConfig.Load();
    readonly PetKnowledge _pets = new(null, true, false);
    /// <summary>
    /// In smoke mode the store gets a null path; otherwise it uses skins.json under
    /// LocalApplicationData\AlroDor.
    /// </summary>
    readonly BlackMarket _blackMarket = new(App.Smoke ? null : System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "skins.json"));
    string _blackMarketDrawn = "";
    readonly AchievementCatalog _achievementCatalog = new();
    readonly List<AchievementNotice> _achievementNotices = [];
    string _achievementPassName = "";
    readonly AetherPlanner _aether = new(null);
    readonly ProgressHistory _progress = new();
    /// <summary>
    /// Filled by the decoder's `Event` handler without a lock; a `ConcurrentQueue` lets the
    /// producer and the reader run on different threads.
    /// </summary>
    readonly ConcurrentQueue<LogEvent> _incoming = new();
    readonly ConcurrentQueue<AionDropTracker.Services.Packets.PacketDecoder.Cube> _incomingCubes = new();
    /// <summary>
    /// Lock object guarding `_pendingResourceUpdates`.
    /// </summary>
    readonly object _pendingResourceGate = new();
    /// <summary>
    /// Resource observations that arrived before the server id was known, each tagged with the
    /// character name and OwnId seen at that moment.
    /// </summary>
    readonly List<(string Character, uint OwnId, ContentsResourceReader.Update Update)> _pendingResourceUpdates = [];
    readonly HashSet<Window> _navWindows = [];
    int _lastPage = -1;
    readonly Prices _prices = new();
    readonly List<DispatcherTimer> _lifetimeTimers = [];
    readonly List<AionDropTracker.Services.Packets.PacketDecoder.Cube> _cubes = [];
    readonly CubeTarget _cubeTarget = new();
    readonly CubePlaces _cubePlaces = new();
    readonly Dictionary<uint, string> _cubeNotes = [];
    readonly SessionStore _history = new(null, null);
    readonly DuelClient _duels = new();
    /// <summary>
    /// Seeded in the constructor from the overlay's saved `BestBossDps` records.
    /// </summary>
    readonly Dictionary<int, double> _discordKnownRecords = [];
    FarmGoal _goal = Goals.Load();
    string _replayName = "";
    readonly Storyboard _skyMotion = new();
    readonly List<Happening> _events = [];
    readonly LicenseRetrySchedule _licenseRetry = new();
    DateTime _farmCheckpointAt = DateTime.MinValue;

    bool CachedLicence() => ProAccessSession.Current.Allowed;

    /// <summary>
    /// Stopping before starting restarts the countdown from now, using the interval
    /// `_licenseRetry.Next(transient)` returns. Before the constructor creates `_licenceTimer`, the
    /// call returns without doing anything.
    /// </summary>
    void ScheduleLicenseCheck(bool transient)
    {
        if (_licenceTimer is null) return;
        _licenceTimer.Stop();
        _licenceTimer.Interval = _licenseRetry.Next(transient);
        _licenceTimer.Start();
    }

    List<NewsEntry> _news = LoadNews();
    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any shutdown has begun returns at
    /// once.
    /// </summary>
    Task _dpsShutdown = Task.CompletedTask;
    readonly Dictionary<uint, DateTime> _cubeLeft = [];
    string _lootDrawn = "";
    readonly ObsOverlay _obs = new();
    readonly Recipes _recipes = new();
    readonly Market _market = new();
    string _quality = "";
    string _craftName = "";
    long _craftCount = 1;
    readonly List<(int, string)> _craftTrail = [];
    readonly HashSet<int> _folded = [];
    string _smartItemName = "";
    readonly Marks _marks = new();
    List<string> _zoneFolders = [];
    int _questsHistoryShown = -1;

    public MainWindow()
    {
        // Field initializers have already run, so `_achievementCatalog` exists here; the store is
        // built before `InitializeComponent`.
        _achievements = new AchievementStore(_achievementCatalog, null, false);
        InitializeComponent();
        // Static valuation hook: the market price when `_market` knows the item, otherwise the
        // vendor price. For example, `Of(id)` returning null falls back to `_prices.Vendor(id)`.
        FarmSession.ValueOf = id => _market.Of(id)?.Price ?? _prices.Vendor(id);
        // One-shot batching timer: the 3-second wait collects notices and pass experience into a
        // single overlay display.
        _achievementToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _achievementToastTimer.Tick += (_, _) =>
        {
            _achievementToastTimer!.Stop();
            // With nothing queued, or without entitlement, the batch is kept as it is for a later
            // start.
            if ((_achievementNotices.Count == 0 && _achievementPassExperience <= 0) || !FarmEntitled)
                return;
            // With overlay achievements turned off, the batch is discarded so it cannot build up.
            if (!_config.Overlay.ShowAchievementsInOverlay)
            {
                _achievementNotices.Clear();
                _achievementPassExperience = 0;
                _achievementPassName = "";
                return;
            }
            // A summary line appears only when both experience and a pass name were gathered;
            // otherwise null is passed.
            var pass = _achievementPassExperience > 0 && _achievementPassName.Length > 0
                ? Lang.L("achPassSummaryLine", _achievementPassName, AchievementGoalText.Number(_achievementPassExperience))
                : null;
            // The spread makes a new collection, so clearing `_achievementNotices` afterwards does
            // not empty what the overlay received.
            _overlay?.ShowAchievementNotifications([.. _achievementNotices], pass);
            _achievementNotices.Clear();
            _achievementPassExperience = 0;
            _achievementPassName = "";
        };
        // Keeps the toast time between 3 and 30 seconds; a saved 60 becomes 30 and a saved 1
        // becomes 3.
        AlertToast.DurationSeconds = Math.Clamp(_config.Alerts.NotificationSeconds, 3, 30);
        // Dragging works on the window content, or on the window itself when `Content` is not a
        // `UIElement`.
        WindowDrag.Attach(this, Content as UIElement ?? this);
        // The error callback may run off the UI thread, so the toast is marshalled through the
        // dispatcher.
        _discord = new DiscordWebhookClient(_config.Discord, () =>
        {
            Dispatcher.BeginInvoke(() => AlertToast.Show(Lang.L("discordNetworkError"), "aether"));
        });
        _bossShare = new FieldBossShareClient(_config.CommunityBosses);
        foreach (var record in _config.Overlay.BestBossDps) _discordKnownRecords[record.Key] = record.Value;
        BuildSky();
        FarmOverlaySwitch.IsEnabled = FarmEntitled;         // locked until Pro

        DpsView.NpcName = _names.NpcName;                   // the client names the mobs; the parser doesn't
        NewFightDetailsSelected = () => _config.Overlay.Meter.DetailsView == "new";
        DpsView.DetailsView = () => _config.Overlay.Meter.DetailsView;
        // Only the id known at construction; the 250 ms feed timer updates it later.
        DpsView.FightLogServer = _capture.Decoder.ServerId;
        DpsView.FightLogShowNames = _config.Overlay.FightLogShowNames;
        DpsView.FightLogConfirm = _config.Overlay.FightLogConfirmUpload;
        // A delegate rather than a value, so each call reads the capture's current state.
        DpsView.IsGlobalClient = () => _capture.IsGlobalClient;
        DpsView.ProRequested += () =>
        {
            Show();
            Activate();
            OpenSettingsSection("pro");
        };                                                  // from the fight page's own buttons
        ChestButton.Visibility = Visibility.Collapsed;          // shown while a drop is open
        _pvp = new Pvp(_names, _drops);

        _icons = new Icons(_names);
        DpsRecords.ShowName = _config.RankingShowName;
        DpsRecords.Upload = _config.RankingUpload;          // an opt-out made at first run holds after a restart
        DpsRecords.Placed += Rank_Placed;
        RankShowName.IsChecked = _config.RankingShowName;
        // Detaches `RankCard` from its parent panel when it is in one.
        if (RankCard.Parent is Panel empty) empty.Children.Remove(RankCard);
        AppStats.Hello();
        // Only when the black-market list is visible is `_blackMarketDrawn` emptied and the list
        // updated, so newly arrived icons can appear in it.
        _icons.Arrived += _ =>
        {
            if (_blackMarketList is { IsVisible: true })
            {
                _blackMarketDrawn = "";
                UpdateBlackMarket();
            }
        };
        // A second handler on the same event; both run when icons arrive.
        _icons.Arrived += NotifyLootChanged;
        _icons.ClassArrived += () =>
        {
            DpsView.RefreshClasses();
            _overlay?.Refresh();
        };
        DpsView.ClassIcons = _icons;

        // The drop window shares the catalog, knowledge, names and config instances with this
        // window.
        _chest = new DropWindow(_drops, _knowledge, _names, _config)
        {
            Pictures = _icons,
        };

        _capture.Decoder.Event += w => _incoming.Enqueue(w);

        // Pushes the decoder's current name, server and currencies into `Characters`. The aether
        // summary reaches the overlay only when the energy value is known.
        _capture.Decoder.CurrencyChanged += () =>
        {
            Characters.Update(_capture.Decoder.OwnName, _capture.Decoder.ServerId, _capture.Decoder.Kinah,
                _capture.Decoder.Engraved, _capture.Decoder.AetherEnergy);
            if (_capture.Decoder.AetherEnergy is { } energy)
                Dispatcher.BeginInvoke(() => _overlay?.SetAetherSummary(_aether.Summary(energy)));
        };

        _capture.Decoder.ContentsResourcesUpdated += observation =>
        {
            var observedName = _capture.Decoder.OwnName;
            var observedOwnId = _capture.Decoder.OwnId;
            var observedServer = _capture.Decoder.ServerId;
            // Observations without an own id or character name are dropped.
            if (observedOwnId == 0 || string.IsNullOrWhiteSpace(observedName)) return;
            // With no server id yet, the observation is parked. Before adding, entries older than
            // 15 seconds or belonging to another id or name are pruned. At 32 entries the oldest
            // is removed first, so the list never grows past 32.
            if (observedServer <= 0)
            {
                lock (_pendingResourceGate)
                {
                    _pendingResourceUpdates.RemoveAll(x =>
                        DateTimeOffset.UtcNow - x.Update.ObservedAt > TimeSpan.FromSeconds(15) ||
                        x.OwnId != observedOwnId ||
                        !string.Equals(x.Character, observedName, StringComparison.OrdinalIgnoreCase));
                    if (_pendingResourceUpdates.Count == 32) _pendingResourceUpdates.RemoveAt(0);
                    _pendingResourceUpdates.Add((observedName, observedOwnId, observation));
                }
                return;
            }
            // Runs off the event thread. The identity is checked again first, so a character or
            // server switch between the event and the work item drops the update.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (_capture.Decoder.OwnId != observedOwnId ||
                    !string.Equals(_capture.Decoder.OwnName, observedName, StringComparison.OrdinalIgnoreCase) ||
                    _capture.Decoder.ServerId != observedServer) return;
                Characters.ObserveResources(observedName, observedServer, observation);
            });
        };

        // The timestamp is taken when the event fires, so dispatcher delay does not shift the
        // observed time. The planner sees it only while farming is entitled.
        _capture.Decoder.AetherChanged += (energy, refillItem) =>
        {
            var at = DateTimeOffset.UtcNow;
            Dispatcher.BeginInvoke(() =>
            {
                if (FarmEntitled) _aether.Observe(energy, at, refillItem);
            });
        };
        _aether.EnergySpent += amount => Dispatcher.BeginInvoke(() =>
        {
            // Spent energy is added only while a session exists; otherwise it is not counted.
            if (_session is not null) _session.AetherUsed += amount;
        });
        // A threshold never saved (0) leaves the planner's own 90.
        if (_config.Alerts.AetherThresholdPercent > 0) _aether.ThresholdPercent = _config.Alerts.AetherThresholdPercent;
        _aether.Alert += kind =>
        {
            var a = _config.Alerts;
            if (!a.AetherAlerts) return;
            // Kind "full" gives the full message; any other kind gives the near message with the
            // threshold percent.
            AlertToast.Show(kind == "full" ? Lang.L("aetherAlertFull") : Lang.L("aetherAlertNear", _aether.ThresholdPercent), "aether");
            // The volume setting is a percent; 80 becomes 0.8.
            AlertSound.Play(a.SoundFor("aether"), a.VolumeFor("aether") / 100.0);
        };

        // One processor is shared by identity changes and pet observations, so both reach the same
        // `_pets` state.
        var petProcessor = new PetObservationProcessor(_pets);
        _capture.Decoder.CharacterIdentityChanged += (name, server) =>
        {
            var ownId = _capture.Decoder.OwnId;
            var identityEpoch = _capture.Decoder.PetIdentityEpoch;
            petProcessor.IdentityChanged(name, ownId, server, identityEpoch);
        };
        _capture.Decoder.AchievementProgressed += packet => Dispatcher.BeginInvoke(() =>
        {
            RenderDiagnostics.Mark("achievement");
            var definition = _achievementCatalog.Find(packet.Id);
            var step = definition is null ? null : AchievementCatalog.Current(definition, packet.StepIndex);
            if (definition is null || step is null) return;

            // The previous progress is read before `Apply`, so the deltas below compare against
            // the old state.
            _achievements.Progress.TryGetValue(packet.Id, out var previous);
            // Stops when `Apply` reports no change or the user is not entitled.
            if (!_achievements.Apply(packet with { TimeUtc = DateTime.UtcNow }) || !FarmEntitled) return;
            _overlay?.RefreshAchievements();
            _achievementPage?.RefreshProgress();
            if (AchievementCatalog.IsPass(definition))
            {
                // Pass experience needs every related switch on, a level-track pass and an earlier
                // record.
                if (!_config.Overlay.ShowAchievementsInOverlay || !_config.Alerts.ShowBattlePasses ||
                    !_config.Alerts.BattlePassAlerts || !AchievementCatalog.IsLevelTrack(definition) || previous == null)
                    return;
                // Same step: the count difference. New step: the whole new count. Example: step 3
                // at 40 moving to step 3 at 55 gives 15; moving to step 4 at 10 gives 10.
                var delta = (int)(packet.StepIndex == previous.StepIndex ? packet.Count - previous.Count : packet.Count);
                if (delta <= 0) return;
                // Takes the digits between "_S" and "_" in the set name; an empty or "1" season
                // adds no suffix.
                var season = Regex.Match(definition.Set, @"_S(\d+)_").Groups[1].Value;
                var baseName = Lang.L(definition.Set.Contains("EventPass", StringComparison.OrdinalIgnoreCase)
                    ? "achEventPassBaseName" : "achDaevaPassBaseName");
                var passName = baseName + (season is "" or "1" ? "" : " · " + Lang.L("achPassSeason", season));
                // The sum is done in long and capped at `int.MaxValue`, so it cannot overflow.
                _achievementPassExperience = (int)Math.Min(int.MaxValue, (long)_achievementPassExperience + delta);
                _achievementPassName = passName;
                // Starts only when not running, so the 3-second batch counts from the first event.
                if (_achievementToastTimer is { IsEnabled: false }) _achievementToastTimer.Start();
                return;
            }
            if (!AchievementCatalog.IsAchievement(definition) ||
                !_config.Overlay.ShowAchievementsInOverlay || !_config.Alerts.AchievementAlerts)
                return;
            var mode = _config.Alerts.AchievementNotifyMode;
            var pinned = _achievements.Progress.TryGetValue(packet.Id, out var saved) && saved.Pinned;
            // A completion means the step's count is reached now and was not before, or the step
            // index changed. Example: a goal of 10 with 8 before and 10 now is a completion.
            var completion = packet.Count >= step.Count && (previous is null || previous.Count < step.Count ||
                previous.StepIndex != packet.StepIndex);
            var old = previous?.Count ?? 0;
            if (!AchievementNotificationPolicy.ShouldNotify(mode, old, packet.Count, step.Count, pinned, completion))
                return;
            // Keeps rewards that have text in the current language (En for "en", Ru otherwise) and
            // appends "×N" when the count is above 1.
            var visibleRewards = step.Rewards.Where(r => !string.IsNullOrWhiteSpace(Lang.Language == "en" ? r.En : r.Ru))
                .Select(r => (Lang.Language == "en" ? r.En : r.Ru) + (r.Count > 1 ? $" ×{r.Count}" : "")).ToArray();
            if (completion)
            {
                // A completion's notice shows the gain since the last count, at least 1.
                AddAchievementNotice(new AchievementNotice(AchievementCatalog.Local(step.Title), Roman(step.Step),
                    AchievementGoalText.WithoutCount(AchievementCatalog.Local(step.Desc), step.Count),
                    packet.Count, step.Count, (int)Math.Max(1, packet.Count - old), packet.TimeUtc,
                    AchievementVisuals.Icon(definition), true, packet.Id, visibleRewards,
                    step.Rewards.Select(r => AchievementVisuals.RewardIcon(r.Id) ?? "").ToArray()));
            }
            else AddAchievementNotice(new AchievementNotice(AchievementCatalog.Local(step.Title), Roman(step.Step),
                AchievementGoalText.WithoutCount(AchievementCatalog.Local(step.Desc), step.Count),
                packet.Count, step.Count, (int)Math.Max(1, Math.Abs((long)packet.Count - old)), packet.TimeUtc,
                AchievementVisuals.Icon(definition), false, packet.Id, visibleRewards,
                step.Rewards.Select(r => AchievementVisuals.RewardIcon(r.Id) ?? "").ToArray()));
        });
        _capture.Decoder.AchievementSynchronized += snapshot => Dispatcher.BeginInvoke(() =>
        {
            string character; int server; uint ownId; long epoch;
            // Identity fields are read together under the decoder lock, so the four values come
            // from one moment.
            lock (_capture.Decoder) { character = _capture.Decoder.OwnName; server = _capture.Decoder.ServerId; ownId = _capture.Decoder.OwnId; epoch = _capture.Decoder.PetIdentityEpoch; }
            // A snapshot is dropped when its epoch, id, server or case-insensitive name differs
            // from the current identity.
            if (snapshot.IdentityEpoch != epoch || snapshot.OwnId != ownId || !string.Equals(snapshot.Character, character, StringComparison.OrdinalIgnoreCase) || snapshot.Server != server) return;
            _achievements.UseCharacter(snapshot.Character, Characters.ResolveServer(snapshot.Character, snapshot.Server));
            RenderDiagnostics.Mark("achievement-sync");
            // The pages refresh only when the snapshot changed something.
            if (_achievements.ApplySnapshot(snapshot))
            {
                _achievementPage?.RefreshProgress();
                _overlay?.RefreshAchievements();
            }
        });

        // Deaths go straight to the overlay without the dispatcher.
        _capture.Decoder.EntityDied += id => _overlay?.ObserveDeath(id);
        _capture.Decoder.PetObserved += o =>
        {
            // Soul counts are saved before applying the observation, so levels can be compared
            // before and after.
            var before = _pets.States.ToDictionary(p => p.Key, p => p.Value.Souls);
            // A character's first sync finds pets it already had: nothing rose, so nothing is posted.
            bool known = _pets.LastObservation.HasValue;
            petProcessor.Apply(o, _capture.Decoder.OwnName, _capture.Decoder.OwnId,
                _capture.Decoder.ServerId, _capture.Decoder.PetIdentityEpoch);
            if (!known) return;
            // One post per pet whose level rose; the client keeps it only with Pro and the "pet" switch on.
            int After(int id) => _pets.States.GetValueOrDefault(id)?.Souls ?? 0;
            // One Discord post per pet whose level rose, naming the level computed from the new
            // soul count.
            foreach (var leveled in PetValue.NewlyLeveled(_pets.Catalog.Pets, id => before.GetValueOrDefault(id), After))
            {
                var pet = _pets.Catalog.Pets.First(p => p.Id == leveled);
                _discord.Enqueue("pet", Lang.L("discordPetTitle"), Lang.L("discordPetLevel",
                    Lang.Language == "en" ? pet.En : pet.Ru, PetKnowledge.Progress(After(leveled)).Level));
            }
        };
        _capture.Decoder.BlackMarketTab += tab => _blackMarket.Observe(tab, DateTimeOffset.UtcNow);
        _capture.Decoder.BlackMarketPurchase += (tab, slot) => _blackMarket.Purchased(tab, slot);
        _capture.Decoder.SkinsObserved += skins => _blackMarket.SkinsSeen(skins);
        _capture.Decoder.ControlModeSeen += mode => Dispatcher.BeginInvoke(() =>
        {
            // The config is saved only when the seen mode differs from the stored one.
            if (_config.GameControlMode != mode)
            {
                _config.GameControlMode = mode;
                _config.Save();
            }
        });
        // The list updates after each change and also on a 100 ms timer.
        _blackMarket.Changed += () => Dispatcher.BeginInvoke(UpdateBlackMarket);
        {
            var blackMarketTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            blackMarketTimer.Tick += (_, _) => UpdateBlackMarket();
            _lifetimeTimers.Add(blackMarketTimer);
            blackMarketTimer.Start();
        }

        _capture.Decoder.CubeEvent += cube =>
        {
            // Cubes are queued only while entitled and accepted; the post is sent only for a cube
            // we opened whose state is "opened".
            if (FarmEntitled && _config.CubesAccepted) _incomingCubes.Enqueue(cube);
            if (FarmEntitled && cube.OpenedByUs && cube.State == "opened")
                _discord.Enqueue("cube", Lang.L("discordCubeTitle"), Lang.L("discordCubeFound"));
        };
        _capture.Decoder.OwnArrived += (x, y, _) =>
        {
            CubeLog($"arrived {x:0} {y:0}", true);
        };
        // `Volatile.Write` publishes the new fix so a reader on another thread sees the whole new
        // object. The time is stored as UTC.
        _capture.Decoder.OwnPositionObserved += (x, y, z, when, id, name, server) =>
            Volatile.Write(ref _nativeFix, new CubeNativePosition.NetworkFix(x, y, z, when.ToUniversalTime(),
                new CubeNativePosition.Identity(id, name, server)));
        InitializeGathering();
        InitializeMap();

        DiscordIconHost.Content = SupportPage.DiscordIcon(14);
        // Smoke mode never starts capture. A start failure shows its message in `StatusText` and
        // the constructor continues.
        if (!App.Smoke)
            try
            {
                _capture.Start();
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }

        // Main one-second tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Tick();
        _lifetimeTimers.Add(timer);
        timer.Start();

        var dpsFeedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        dpsFeedTimer.Tick += async (_, _) =>
        {
            // Starts the sidecar again whenever it is missing or has exited.
            if (_dps is null || _dps.Exited) StartDps();
            // The server is known only once the capture has seen the character, not at construction.
            DpsView.FightLogServer = _capture.Decoder.ServerId;
            if (_dpsSnapshots is not null)
            {
                _dpsSnapshots.SetIdentity(_capture.Decoder.OwnName, _capture.Decoder.ServerId);
                await _dpsSnapshots.PollAsync();
            }
            // A hidden overlay in low-load mode still draws while OBS is fed.
            if (_overlay is not null) _overlay.ObsFeeding = _obs.Running;
            FeedOverlay();
            // The meter is free: OBS gets the one the overlay drew, or none without an overlay.
            if (_obs.Running) _obs.ShowMeter(_overlay?.ObsMeter);
        };                                                  // the sidecar's fight snapshot, ~4 a second
        _lifetimeTimers.Add(dpsFeedTimer);
        dpsFeedTimer.Start();

        // Server status every 5 seconds.
        var serverStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        serverStatusTimer.Tick += async (_, _) => await UpdateServer();
        _lifetimeTimers.Add(serverStatusTimer);
        serverStatusTimer.Start();

        // Duel polling every second.
        var duelPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        duelPollTimer.Tick += async (_, _) => await PollDuel();
        _lifetimeTimers.Add(duelPollTimer);
        duelPollTimer.Start();

        // Cube status refresh every 100 ms.
        var cubeArrowTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        cubeArrowTimer.Tick += async (_, _) => await RefreshCubeStatusAsync();
        _lifetimeTimers.Add(cubeArrowTimer);
        cubeArrowTimer.Start();

        StartEvents();
        DrawOnline();
        // Online census every minute, with one immediate fire-and-forget refresh so the first
        // figures do not wait 60 seconds.
        var census = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        census.Tick += async (_, _) => await RefreshOnline();
        _lifetimeTimers.Add(census);
        census.Start();
        _ = RefreshOnline();

        _knowledge.Arrived += () => Dispatcher.BeginInvoke(() =>
        {
            if (_chosen != 0) ShowDrops();               // a drop window open reveals more as knowledge lands
        });

        // Smoke mode keeps the default theme.
        if (!App.Smoke) Themes.Apply(_config.Theme);
        ShowBlocks();
        // The window opens on page 1 after the blocks are built.
        Page(1);
        Attach();
        Buttons();
        ShowTiles();
        ShowHistory();
        ShowGoalHistory();
        ShowSettings();
        // A blank path shows the localized placeholder instead.
        DpsExePath.Text = string.IsNullOrWhiteSpace(_config.DpsExe) ? Lang.L("cs131") : _config.DpsExe;
        ShowPins();
        Named_Click(this, null);
        // Starts the sidecar now; the feed timer starts it again whenever it has exited.
        StartDps();
        _ = UpdateServer();       // for the settings panel
        RefreshNews();
        // Idle priority delays this until pending layout and rendering have run.
        Dispatcher.BeginInvoke(ShowFinishedUpdate, DispatcherPriority.ApplicationIdle);
        // The first-run welcome opens once the window is up (an owner must have been shown);
        // closing it marks it seen.
        if (_config.OnboardingVersion < 1)
            Dispatcher.BeginInvoke(() => OnboardingWindow.Open(_config,
                () => new(_capture.NoDevices, _capture.StreamActive, _capture.Decoder.OwnName), this), DispatcherPriority.ApplicationIdle);
        // News is refreshed every 10 minutes after the first refresh above.
        var newsTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        newsTimer.Tick += (_, _) => RefreshNews();
        _lifetimeTimers.Add(newsTimer);
        newsTimer.Start();
        ShowPro();                      // the Pro pages, locked or full

        // The licence re-checks on its own: a subscription lapsing (or being
        // renewed) shows up without the user reopening anything.
        _licenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // `ScheduleLicenseCheck` can later replace this 15-second interval with the retry
        // schedule.
        _licenceTimer.Tick += (_, _) => RefreshLicense();
        _lifetimeTimers.Add(_licenceTimer);
        _licenceTimer.Start();
        // An immediate check, so the first result does not wait for the first tick.
        RefreshLicense();
    }
}
