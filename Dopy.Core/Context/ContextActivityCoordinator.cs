/*
 * Turns periodic samples of system signals into pet activity sessions. ContextDetector.Sample
 * reads the foreground process name, audio state, running processes and input idle time, and
 * matches them against the configured name lists. From these it picks one primary SystemActivity
 * with a confidence, a reason and a media overlay. ContextActivityCoordinator.Tick samples on
 * every call and starts a session through PetController once the same primary has held for the
 * debounce period. After a session ends it plays a random number of break actions and then waits
 * out a cooldown. ContextConfig supplies thresholds and name lists with defaults for absent
 * values, and SystemActivityNames gives the lowercase strings used as variant keys and in log
 * lines.
 */
using System.Text.Json.Serialization;
using Dopy.Core.Behavior;
using Dopy.Core.Platform;

namespace Dopy.Core.Context;

/// Raw string names for system activities and media overlays.
public static class SystemActivityNames
{
    /// <summary>
    /// Unknown enum values map to "idle", the same string as Idle, so VariantList looks them up
    /// under the idle key.
    /// </summary>
    public static string Raw(this SystemActivity a) => a switch
    {
        SystemActivity.Idle => "idle",
        SystemActivity.Music => "music",
        SystemActivity.Video => "video",
        SystemActivity.Movie => "movie",
        SystemActivity.Office => "office",
        SystemActivity.Coding => "coding",
        SystemActivity.Terminal => "terminal",
        SystemActivity.Aircon => "aircon",
        _ => "idle",
    };
    /// <summary>
    /// Unknown overlay values collapse to "none".
    /// </summary>
    public static string Raw(this MediaOverlay o) => o switch
    {
        MediaOverlay.None => "none",
        MediaOverlay.Music => "music",
        MediaOverlay.Video => "video",
        _ => "none",
    };
}

/// <summary>
/// Output of one Sample call; Confidence is a fixed value per detection branch, from 0.50 for Idle
/// to 0.95 for Movie.
/// </summary>
public readonly struct ContextResult
{
    public readonly SystemActivity Primary;
    public readonly MediaOverlay Overlay;
    public readonly double Confidence;
    public readonly string Reason;
    public ContextResult(SystemActivity primary, MediaOverlay overlay, double confidence, string reason)
    {
        Primary = primary; Overlay = overlay; Confidence = confidence; Reason = reason;
    }
}

/// Every field optional -> an absent key adopts the hardcoded default. This is the
/// `context` block inside behavior.json.
public sealed class ContextConfig
{
    public double? AudioSustainSec { get; set; }
    /// <summary>
    /// Compared with a strict greater-than, so user idle must exceed this value rather than equal
    /// it.
    /// </summary>
    public double? MovieIdleSec { get; set; }
    public double? DebounceSec { get; set; }
    public double? CooldownSec { get; set; }
    public double? HoldSec { get; set; }
    /// <summary>
    /// Upper bound of the random break count; zero or a negative value disables breaks, because the
    /// coordinator only draws a count when it is positive.
    /// </summary>
    public int? BreakActionsMax { get; set; }

    /// App-bundle / process names per detected category. `null` or `[]` = no names.
    public List<string>? Music { get; set; }
    public List<string>? Video { get; set; }
    public List<string>? Browser { get; set; }
    public List<string>? Office { get; set; }
    public List<string>? Coding { get; set; }
    public List<string>? Terminal { get; set; }

    /// Activity-name -> candidate context-action list (near-duplicate pool).
    public Dictionary<string, List<string>>? Variants { get; set; }

    // Resolved with the hardcoded default on access.
    [JsonIgnore]
    public double AudioSustain => AudioSustainSec ?? 2.5;
    [JsonIgnore]
    public double MovieIdle => MovieIdleSec ?? 60;
    [JsonIgnore]
    public double Debounce => DebounceSec ?? 3;
    [JsonIgnore]
    public double Cooldown => CooldownSec ?? 5;
    [JsonIgnore]
    public double Hold => HoldSec ?? 15;
    [JsonIgnore]
    public int BreakCount => BreakActionsMax ?? 2;

    /// <summary>
    /// Builds a new lowercased set on every call, so matching the lowercased foreground name is
    /// case-insensitive; an unknown key or a null list gives an empty set. Sample calls this seven
    /// times per tick.
    /// </summary>
    public HashSet<string> Bundles(string key)
    {
        IReadOnlyList<string>? list = key switch
        {
            "music" => Music, "video" => Video, "browser" => Browser,
            "office" => Office, "coding" => Coding, "terminal" => Terminal, _ => null
        };
        return list is { } l ? new HashSet<string>(l.Select(s => s.ToLowerInvariant())) : new HashSet<string>();
    }

    /// <summary>
    /// Uses the activity's own list only if it is non-empty; otherwise Movie borrows the video
    /// list, Terminal borrows the coding list, and every other activity gets a new empty list.
    /// Example: with only "video" -&gt; ["a"] configured, Movie returns ["a"]. The returned list is
    /// the config's own instance.
    /// </summary>
    public List<string> VariantList(SystemActivity state)
    {
        if (Variants != null && Variants.TryGetValue(state.Raw(), out var own) && own.Count > 0) return own;
        return state switch
        {
            SystemActivity.Movie => Variants != null && Variants.TryGetValue("video", out var v) ? v : new List<string>(),
            SystemActivity.Terminal => Variants != null && Variants.TryGetValue("coding", out var c) ? c : new List<string>(),
            _ => new List<string>()
        };
    }
}

/// <summary>
/// The only state kept between samples is when audio was first heard, so audio becomes sustained
/// only across repeated calls with advancing times.
/// </summary>
public sealed class ContextDetector
{
    readonly ISystemSignals _signals;
    readonly IInputActivity _input;
    DateTime? _audioOnSince;

    public ContextConfig Config { get; set; }

    public ContextDetector(ContextConfig config, ISystemSignals signals, IInputActivity input)
    {
        Config = config;
        _signals = signals;
        _input = input;
    }

    public ContextResult Sample(DateTime now)
    {
        // Lowercased so it compares equal to the lowercased entries returned by Bundles.
        var front = (_signals.ForegroundProcessName() ?? "").ToLowerInvariant();

        // The start time is set on the first playing sample and cleared by any silent one, so a
        // single silent sample restarts the sustain timer.
        if (_signals.IsAudioPlaying())
            _audioOnSince ??= now;
        else
            _audioOnSince = null;
        // Example with the 2.5 s default: audio first heard at t=10 s is not sustained at t=12 s
        // but is at t=12.5 s.
        var audioSustained = _audioOnSince is { } at && (now - at).TotalSeconds >= Config.AudioSustain;

        var runningProcs = _signals.RunningProcessNames();
        var userIdle = _input.IdleSeconds();

        var musicApp = Config.Bundles("music").Contains(front);
        var videoApp = Config.Bundles("video").Contains(front);
        var browserApp = Config.Bundles("browser").Contains(front);
        var officeApp = Config.Bundles("office").Contains(front);
        var codingApp = Config.Bundles("coding").Contains(front);
        var terminalApp = Config.Bundles("terminal").Contains(front);

        // A dedicated video app counts as video front on its own, while a browser counts only with
        // sustained audio.
        var videoFront = videoApp || (browserApp && audioSustained);
        // Checks every running process rather than only the foreground one, so a background music
        // player can qualify.
        var musicPlaying = Config.Bundles("music").Overlaps(runningProcs.Select(p => p.ToLowerInvariant()));

        var primary = SystemActivity.Idle;
        var conf = 0.50;
        var why = "no salient activity";

        // Branch order sets priority (Movie, Video, Terminal, Coding, Office, Music) and the first
        // match wins, so a name listed as both terminal and coding resolves to Terminal. Movie
        // additionally needs the foreground to cover the screen and user idle above MovieIdle, 60
        // s by default.
        if (audioSustained && videoFront && _signals.ForegroundCoversScreen() && userIdle > Config.MovieIdle)
        {
            primary = SystemActivity.Movie; conf = 0.95;
            why = $"fullscreen video app + sustained audio + user idle {(int)userIdle}s";
        }
        else if (audioSustained && videoFront)
        {
            primary = SystemActivity.Video; conf = 0.90; why = "video app/browser front + sustained audio";
        }
        else if (terminalApp)
        {
            primary = SystemActivity.Terminal; conf = 0.85; why = "terminal app front (" + front + ")";
        }
        else if (codingApp)
        {
            primary = SystemActivity.Coding; conf = 0.85; why = "coding app front (" + front + ")";
        }
        else if (officeApp)
        {
            primary = SystemActivity.Office; conf = 0.80; why = "office app front (" + front + ")";
        }
        else if (audioSustained && (musicApp || musicPlaying))
        {
            primary = SystemActivity.Music; conf = 0.75;
            why = musicApp ? "music app front + audio" : "music app running + audio";
        }

        // Music overlays work activities; video/movie carry a video overlay.
        var overlay = MediaOverlay.None;
        // The music overlay applies only to Coding, Office and Terminal with sustained audio and a
        // running music app; a Music primary carries no overlay.
        if (audioSustained && musicPlaying && (primary == SystemActivity.Coding || primary == SystemActivity.Office || primary == SystemActivity.Terminal))
        {
            overlay = MediaOverlay.Music;
        }
        else if (primary == SystemActivity.Video || primary == SystemActivity.Movie)
        {
            overlay = MediaOverlay.Video;
        }
        return new ContextResult(primary, overlay, conf, why);
    }
}

/// Starts system activity sessions once a sensed context is stable, plays break
/// actions after a session ends, and stops sessions under do-not-disturb.
public sealed class ContextActivityCoordinator
{
    readonly PetController _controller;
    readonly ContextDetector _detector;

    readonly double _debounce;
    readonly double _cooldown;
    readonly int _breakCount;
    /// <summary>
    /// Static, so every coordinator instance draws from the same generator.
    /// </summary>
    static readonly Random Rng = new();

    /// <summary>
    /// Reset only when the detected primary changes, so _candidateSince marks how long the current
    /// candidate has held.
    /// </summary>
    SystemActivity _candidate = SystemActivity.Idle;
    DateTime _candidateSince = DateTime.MinValue;
    string _lastReason = "";
    MediaOverlay _lastOverlay = MediaOverlay.None;
    /// <summary>
    /// Records that a session was running on an earlier tick, so the first tick after it ends can
    /// schedule breaks and a cooldown.
    /// </summary>
    bool _inActivity;
    DateTime _cooldownUntil = DateTime.MinValue;
    /// <summary>
    /// The candidate whose commit was last logged; StartSystemActivity runs on every eligible tick,
    /// but the log line is written once per commit.
    /// </summary>
    SystemActivity _commitLoggedFor = SystemActivity.Idle;

    /// Returns null when the profile has no `context` block.
    public static ContextActivityCoordinator? TryCreate(PetController controller, ISystemSignals signals, IInputActivity input)
    {
        var cfg = controller.ContextConfig;
        if (cfg == null)
        {
            Log.Info("context awareness disabled (no profile.context)");
            return null;
        }
        return new ContextActivityCoordinator(controller, cfg, signals, input);
    }

    ContextActivityCoordinator(PetController controller, ContextConfig cfg, ISystemSignals signals, IInputActivity input)
    {
        _controller = controller;
        _detector = new ContextDetector(cfg, signals, input);
        // Timing values are copied once here, so replacing the detector's Config later does not
        // change debounce, cooldown or break count.
        _debounce = cfg.Debounce;
        _cooldown = cfg.Cooldown;
        _breakCount = cfg.BreakCount;
        Log.Info($"context awareness ready (debounce={(int)_debounce}s cooldown={(int)_cooldown}s breakMax={_breakCount})");
    }

    /// <summary>
    /// Sampling runs on every tick, even under do-not-disturb or during a session, so the candidate
    /// and its debounce timer stay current.
    /// </summary>
    public void Tick()
    {
        var now = DateTime.UtcNow;
        var r = _detector.Sample(now);

        if (r.Primary != _candidate)
        {
            _candidate = r.Primary;
            _candidateSince = now;
        }
        _lastReason = r.Reason;
        _lastOverlay = r.Overlay;

        // Example with debounce 3: a candidate first seen at t=10.0 s is stable from the first
        // tick at or after t=13.0 s.
        var candidateStable = (now - _candidateSince).TotalSeconds >= _debounce;
        var state = _controller.ActivityState;

        if (_controller.Snapshot.Mode == BehaviorMode.DoNotDisturb)
        {
            if (state == BehaviorEngine.ActivityState.Activity) _controller.StopSystemActivity();
            return;
        }

        if (state == BehaviorEngine.ActivityState.Activity)
        {
            _inActivity = true;
            // Cleared while a session runs so the next commit logs again, even for the same
            // activity.
            _commitLoggedFor = SystemActivity.Idle;
            return;
        }

        if (_inActivity)
        {
            _inActivity = false;
            // Next's upper bound is exclusive, so the count is 1 through _breakCount; with a max
            // of 2 it is 1 or 2.
            var breaks = _breakCount > 0 ? Rng.Next(1, _breakCount + 1) : 0;
            if (breaks > 0)
            {
                _controller.PlayBreakActions(breaks);
                // Each break action adds 3 s to the cooldown; with the 5 s default and 2 breaks,
                // no session starts for 11 s.
                _cooldownUntil = now.AddSeconds(_cooldown + breaks * 3.0);
                Log.Info($"system activity ended -> play {breaks} break action(s) then cooldown {(int)_cooldown}s");
            }
            else
            {
                _cooldownUntil = now.AddSeconds(_cooldown);
                Log.Info($"system activity ended -> cooldown {(int)_cooldown}s (let autonomy play)");
            }
            // Returning here keeps a new session from starting on the same tick the previous one
            // ended.
            return;
        }

        // Decide whether to start a session.
        if (now < _cooldownUntil) return;
        // Sessions start only from no activity, outside walking or dragging states and in Autonomous mode.
        if (state != BehaviorEngine.ActivityState.None) return;

        var st = _controller.Snapshot.State;
        if (st == PetState.Walking || st == PetState.Dragging) return;
        if (_controller.Snapshot.Mode != BehaviorMode.Autonomous) return;
        // A stable Idle candidate also clears the log marker, so returning to any activity logs a
        // new commit.
        if (!candidateStable || _candidate == SystemActivity.Idle)
        {
            _commitLoggedFor = SystemActivity.Idle;
            return;
        }

        if (_candidate != _commitLoggedFor)
        {
            Log.Info($"context committed: {_candidate.Raw()} (overlay={_lastOverlay.Raw()}, {_lastReason}) -> start session");
            _commitLoggedFor = _candidate;
        }
        // Called again on every eligible tick while the candidate stays stable and no session is
        // running.
        _controller.StartSystemActivity(_candidate, false);
    }
}
