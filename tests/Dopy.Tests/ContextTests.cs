using Dopy.Core;
using Dopy.Core.Behavior;
using Dopy.Core.Context;
using Dopy.Core.Platform;
using Xunit;

namespace Dopy.Tests;

/// <summary>What the machine is doing, as the detector and the coordinator read it.</summary>
public class ContextTests
{
    /// <summary>
    /// Fixed signals the test sets field by field; each member returns its field as it stands.
    /// </summary>
    sealed class Signals : ISystemSignals
    {
        public string? Front;
        public bool Audio, Covers;
        public HashSet<string> Running = new();
        public string? ForegroundProcessName() => Front;
        public ISet<string> RunningProcessNames() => Running;
        public bool IsAudioPlaying() => Audio;
        public bool ForegroundCoversScreen() => Covers;
    }

    static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Two samples three seconds apart, because audio counts only once sustained, so the first
    /// sample alone would read Idle.
    /// </summary>
    static ContextResult Sample(Signals s, double userIdle = 0)
    {
        var d = new ContextDetector(BehaviorConfigLoader.Load("cat").Profile.Context!, s, new NullInputActivity { Seconds = userIdle });
        d.Sample(T0);
        return d.Sample(T0.AddSeconds(3));
    }

    [Fact]
    public void DetectorPriorities()
    {
        // With no foreground process the result is Idle, even while audio plays.
        Assert.Equal(SystemActivity.Idle, Sample(new Signals { Front = null, Audio = true }).Primary);
        // Lower-case "spotify" here and "Spotify" below both count as music.
        var coding = Sample(new Signals { Front = "Code", Audio = true, Running = ["spotify"] });
        Assert.Equal((SystemActivity.Coding, MediaOverlay.Music), (coding.Primary, coding.Overlay));
        Assert.Equal(SystemActivity.Terminal, Sample(new Signals { Front = "pwsh" }).Primary);
        Assert.Equal(SystemActivity.Music, Sample(new Signals { Front = "explorer", Audio = true, Running = ["Spotify"] }).Primary);
        var video = Sample(new Signals { Front = "chrome", Audio = true });
        Assert.Equal((SystemActivity.Video, MediaOverlay.Video), (video.Primary, video.Overlay));
        // Movie needs a foreground covering the screen plus 120 seconds without input; the same
        // chrome case without them reads as Video.
        Assert.Equal(SystemActivity.Movie, Sample(new Signals { Front = "chrome", Audio = true, Covers = true }, userIdle: 120).Primary);
    }

    [Fact]
    public void AudioCountsOnlyOnceSustained()
    {
        var d = new ContextDetector(BehaviorConfigLoader.Load("cat").Profile.Context!, new Signals { Front = "chrome", Audio = true }, new NullInputActivity());
        Assert.Equal(SystemActivity.Idle, d.Sample(T0).Primary);
        Assert.Equal(SystemActivity.Idle, d.Sample(T0.AddSeconds(2)).Primary);
        // Audio seen at 0 and 2 seconds still reads Idle; at 2.5 it becomes Video, so audio must
        // have held more than 2 seconds.
        Assert.Equal(SystemActivity.Video, d.Sample(T0.AddSeconds(2.5)).Primary);
    }

    [Fact]
    public void CoordinatorStartsAfterDebounceAndStopsUnderDoNotDisturb()
    {
        using var h = new PetHarness();
        var ctx = h.Loop.Invoke(() => ContextActivityCoordinator.TryCreate(h.Pet, new Signals { Front = "devenv" }, h.Input))!;
        h.Loop.Invoke(ctx.Tick);
        Assert.Equal(BehaviorEngine.ActivityState.None, h.Get(c => c.ActivityState));
        // The debounce runs on real time, so the test sleeps just past three seconds before the
        // next tick.
        Thread.Sleep(3100);
        h.Loop.Invoke(ctx.Tick);
        Assert.Equal((BehaviorEngine.ActivityState.Activity, "codingenter"), h.Get(c => (c.ActivityState, c.Snapshot.ActiveAnimation)));
        // DoNotDisturb makes the next tick end the activity and play its done clip.
        h.Do(c => c.SetMode(BehaviorMode.DoNotDisturb));
        h.Loop.Invoke(ctx.Tick);
        Assert.Equal((BehaviorEngine.ActivityState.None, "codingdone"), h.Get(c => (c.ActivityState, c.Snapshot.ActiveAnimation)));
    }
}
