/*
 * Manages the lifecycle of a farm session: it checkpoints the running session, completes it by
 * draining queued log events into it, and hands the finished session to history, plus a smoke-only
 * self-test of the stop path. _session, _paused, _countingSince, _goal, the _incoming queue and
 * _history are shared by these methods. Completion must drain events and force a checkpoint before
 * setting EndedAt, because CheckpointFarm ignores ended sessions. Event keys are also mapped to
 * alert groups that read and write the matching alert flags in _config.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using Microsoft.Win32;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    private bool _eventsLoading;
    private List<FrameworkElement> _hiddenCards;
    private GatheringCatalog _gatherCatalog;
    private GatheringSettings _gatherSettings;
    private GatheringRadar _gatherRadar;
    private ResourceRadarWindow _gatherCard;
    private ResourceSelectionWindow _gatherMenu;
    private readonly AionDropTracker.Services.DiscordWebhookClient _discord;
    private readonly AionDropTracker.Services.FieldBossShareClient _bossShare;
    private bool _gatherBusy;
    private bool _gatherClosed;
    private int _gatherPid;
    private int _gatherServer;
    private uint _gatherOwnId;
    private long _gatherLastSound;
    private CubeNativePosition.Position? _gatherPrevious;
    private DateTime _gatherPreviousAt;
    private bool _gatherLostPosition;
    private const bool LegacyFeaturesAvailable = false;
    internal const bool ShowPing = false;
    private MapPage _mapPage;
    private MapOverlayWindow _mapOverlay;
    private BlackMarketWindow _blackMarketList;
    private BlackMarketCardsWindow _blackMarketCards;
    private bool _mapBusy;
    private bool _mapClosed;
    private MapSelf? _mapSelf;
    private DateTime _mapSelfAt;
    private int _mapVotedWorld;
    private MapWorld _mapWorldNow;
    private DateTimeOffset? _blackMarketListClosedFor;
    private bool _blackMarketShown;
    private bool _mapNear;
    private bool _mapAltCursor;
    private bool _mapCursorWas;
    private (MapFocus point, DateTime at)? _mapFocus;
    private bool _mapArrowBusy;
    private readonly AchievementStore _achievements;
    private AchievementWindow _achievementPage;
    private PetCollectionPage _petPage;
    private bool _navigationClosed;
    private int _achievementPassExperience;
    private DispatcherTimer _achievementToastTimer;
    private DateTime _cubeOpenedUntil;
    private uint _cubeOpenedEntity;
    private PacketDecoder.Cube? _arrowCube;
    private bool _arrowBusy;
    private CubeMinimap.Reading? _lastArrow;
    private CubeNativePosition.NetworkFix _nativeFix;
    private string _cubeArrowProblem;
    private DateTime _cubeLogAt;
    private readonly Pvp _pvp;
    private DpsService _dps;
    private DpsSnapshotCoordinator _dpsSnapshots;
    private FarmGoal _duelGoal;
    private long? _duelBaseline;
    private long? _duelStart;
    private bool _duelBusy;
    private bool _duelSoundPlayed;
    private DpsState _lastDiscordFight;
    private DateTime _nextDpsAttempt;

    private static bool _licensed;

    private readonly DropWindow _chest;
    private ItemCardWindow _card;
    private bool _pageShown;
    private bool _replaying;
    internal static Func<bool> NewFightDetailsSelected;

    // The running battle (null when none).
    private FarmSession _session;
    /// <summary>
    /// While true, CompleteFarmSession discards queued events and adds no seconds.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Start of the current counted stretch; completion adds the rounded seconds since it to the
    /// session and then resets it to now.
    /// </summary>
    private DateTime _countingSince;
    // just finished and shown on the Live page until the next battle starts
    private FarmSession _showing;

    private int _licenseRequestVersion;
    private bool _licenseChecking;
    private DispatcherTimer _licenceTimer;
    private DispatcherTimer _expiryTimer;
    private bool _expiryClosed;

    private static SoundPlayer _chime;

    private Canvas _arcLayer;
    private Storyboard _arcMotion;
    private const double ArcW = 690, ArcH = 515;
    private const double ArcTop = -242;
    private const double ArcTilt = -16;
    private const double HeroTop = 0, SideW = 144;

    // ---------- Updates ----------

    private bool _serverChecking;
    private bool _updating;
    private bool _updateInstalling;
    private UpdateWindow _updateWindow;
    private CancellationTokenSource _updateCancel;
    private bool _cancelRename;
    private string _pendingName;
    private bool _lootExpanded;
    private bool _settingUp;
    private readonly Icons _icons;
    private int _chosen;

    private bool _world;
    private bool _pinned;
    private bool _peeking;
    private int _craft;
    private int _smartItem;
    private int _smartNpc;
    private Resource _resource;
    private OverlayWindow _overlay;
    private PvpWindow _pvpWindow;
    private Dictionary<string, int> _online;
    private static MsqCatalog _msqCatalog;
    private static MsqRoute _msqRoute;
    private int? _questsBrowse;
    private string _questsEditKey;
    private bool _questsRouteFilled;
    private static List<(int id, string name)> _named;

    /// <summary>
    /// Runs only under App.Smoke. It swaps in a one-minute fixture session, queues a pickup of 2
    /// and 5000 kinah, and stops twice. Exactly one new history entry with those totals must
    /// result.
    /// </summary>
    internal void CleanupFarmHistorySelfTest()
    {
        if (!App.Smoke) throw new InvalidOperationException("Farm lifecycle fixture requires Smoke");
        // The live farm state is saved here so the finally block can restore it whether or not a
        // check throws.
        var originalSession = _session;
        var originalShowing = _showing;
        var originalGoal = _goal;
        var originalPaused = _paused;
        var originalReplaying = _replaying;
        var originalCounting = _countingSince;
        var fixture = new FarmSession
        {
            StartedAt = DateTime.Now.AddMinutes(-1),
            Seconds = 60,
            Name = "Cleanup history fixture"
        };
        var oldCount = _history.All.Count;
        try
        {
            _session = fixture;
            _goal = null;
            _paused = false;
            // With _replaying set, CheckpointFarm returns early, so the fixture is never written
            // as a checkpoint.
            _replaying = true;
            _countingSince = DateTime.Now;
            _incoming.Enqueue(new LogEvent(
                LogEventKind.PickedUp, DateTime.Now, "", 0, 210660021, 2));
            _incoming.Enqueue(new LogEvent(
                LogEventKind.Kinah, DateTime.Now, "", 5000, 0, 1));
            // The first stop must drain both queued events into the fixture, clear _session and
            // add one history entry even though no goal is set.
            Stop_Click(this, null);
            if (_session != null || _history.All.Count != oldCount + 1
                || _history.All.Last().DropCount != 2
                || _history.All.Last().Kinah != 5000)
                throw new InvalidOperationException(
                    "Goal-less farm stop lost queued events or the history entry");
            // A second stop finds no session, so the history count must stay at oldCount + 1.
            Stop_Click(this, null);
            if (_history.All.Count != oldCount + 1)
                throw new InvalidOperationException(
                    "Repeated stop duplicated the final farm entry");
        }
        finally
        {
            // The fixture is removed from history before the saved fields are put back.
            _history.Forget(fixture);
            _session = originalSession;
            _showing = originalShowing;
            _goal = originalGoal;
            _paused = originalPaused;
            _replaying = originalReplaying;
            _countingSince = originalCounting;
        }
    }

    /// <summary>
    /// Nothing is saved with no session, during replay, or once the session has ended. Otherwise
    /// saves are throttled to every 15 seconds unless forced: a save at 10:00:00 skips a call at
    /// 10:00:10 and saves again at 10:00:15.
    /// </summary>
    private void CheckpointFarm(bool force = false)
    {
        if (_session == null || _replaying || _session.EndedAt.HasValue) return;
        var now = DateTime.Now;
        if (!force && now - _farmCheckpointAt < TimeSpan.FromSeconds(15)) return;
        if (_history.SaveCheckpoint(_session, now))
        {
            // The timestamp moves only on success, so after a failed save the next call tries
            // again without waiting.
            _farmCheckpointAt = now;
            return;
        }
        SettingsSaid.Text = Lang.L("farmHistorySaveFailed");
    }

    /// <summary>
    /// Returns true when there is no session or history kept it. Returns false when Keep refused
    /// it, leaving the session open and paused.
    /// </summary>
    private bool CompleteFarmSession(bool notify)
    {
        var s = _session;
        if (s == null) return true;
        if (!_paused)
        {
            // Each queued event goes to Discord (drops only), the pet soul tracker, PvP, the
            // session totals, the remembered list and the overlay, in that order.
            while (_incoming.TryDequeue(out var e))
            {
                if (e.Kind == LogEventKind.Drop) NotifyDiscordDrop(e);
                TrackPetSoul(e);
                _pvp.Apply(e, s);
                s.Apply(e, _names, _prices);
                Remember(e);
                NotifyOverlay(e);
            }
            // Elapsed time is rounded to whole seconds: 12.4 s adds 12 and 12.6 s adds 13.
            s.Seconds += (int)Math.Round((DateTime.Now - _countingSince).TotalSeconds);
            _countingSince = DateTime.Now;
        }
        else
        {
            // Events that arrived while paused are dropped so they never count toward the session.
            while (_incoming.TryDequeue(out _)) { }
        }
        if (_goal != null)
        {
            var progress = Goals.Progress(_goal, s, _names);
            // The challenge line reads as the goal title, then progress / target, then a done or
            // failed suffix when either flag is set.
            s.Challenge = _goal.Title + ": " + Count(progress) + " / " + Count(_goal.Target)
                + (_goal.Done ? Lang.L("cs196") : _goal.Failed ? Lang.L("cs197") : "");
        }
        // The forced checkpoint has to come before EndedAt is set, or CheckpointFarm would return
        // without saving.
        CheckpointFarm(true);
        s.EndedAt = DateTime.Now;
        if (!_history.Keep(s))
        {
            // On a failed save, EndedAt is cleared and the session paused so a later stop can
            // retry. That retry takes the paused branch and drops any new events.
            s.EndedAt = null;
            _paused = true;
            SettingsSaid.Text = Lang.L("farmHistorySaveFailed");
            ShowCaptureStatus();
            Buttons();
            return false;
        }
        // The checkpoint is cleared only after Keep succeeded, so the saved progress is not lost
        // when the session is not kept.
        _history.ClearCheckpoint();
        ArchiveGoal();
        _goal = null;
        Goals.Save(null);
        // The page shows that one battle's drops until the next starts
        if (!s.Empty)
        {
            // The copy stored in history with the same SessionKey is preferred, falling back to
            // the in-memory session.
            _showing = _history.All.FirstOrDefault(x => x.SessionKey == s.SessionKey) ?? s;
            if (notify) _overlay?.ShowFarmSummary(s);
        }
        _session = null;
        _paused = false;
        // Resetting the timestamp lets the next session's first checkpoint save without waiting 15
        // seconds.
        _farmCheckpointAt = DateTime.MinValue;
        return true;
    }

    /// <summary>
    /// Matches "shugo" and "artifact-war" exactly and the others by prefix, so "rift-…" gives
    /// "rift" and "worldboss-…" gives "worldboss". Any unmatched key becomes "other".
    /// </summary>
    private static string EventGroup(string key)
    {
        if (key == "shugo") return "shugo";
        if (key.StartsWith("rift-")) return "rift";
        if (key.StartsWith("raid-")) return "raid";
        if (key.StartsWith("worldboss-")) return "worldboss";
        if (key == "artifact-war") return "artifact";
        if (key.StartsWith("shop-")) return "shop";
        if (key.StartsWith("reset-")) return "reset";
        return "other";
    }
    /// <summary>
    /// "shop" maps to the BlackCloud flag. "reset", "other" and any unknown group always read as
    /// off.
    /// </summary>
    private bool GroupOn(string group) => group switch
    {
        "shugo" => _config.Alerts.Shugo,
        "rift" => _config.Alerts.Rift,
        "raid" => _config.Alerts.Raid,
        "worldboss" => _config.Alerts.WorldBoss,
        "artifact" => _config.Alerts.Artifact,
        "shop" => _config.Alerts.BlackCloud,
        _ => false,
    };
    /// <summary>
    /// Mirrors GroupOn's mapping. Groups with no flag, such as "reset" and "other", leave the
    /// settings unchanged.
    /// </summary>
    private void SetGroup(string group, bool on)
    {
        if (group == "shugo") _config.Alerts.Shugo = on;
        else if (group == "rift") _config.Alerts.Rift = on;
        else if (group == "raid") _config.Alerts.Raid = on;
        else if (group == "worldboss") _config.Alerts.WorldBoss = on;
        else if (group == "artifact") _config.Alerts.Artifact = on;
        else if (group == "shop") _config.Alerts.BlackCloud = on;
    }
}
