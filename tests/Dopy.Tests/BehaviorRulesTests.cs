using Dopy.Core;
using Dopy.Core.Behavior;
using Xunit;

namespace Dopy.Tests;

/// <summary>The engine's away branch and the behavior.json loader it decides from.</summary>
public class BehaviorRulesTests
{
    [Fact]
    public void ShortAbsenceTakesATimedRest()
    {
        using var h = new PetHarness();
        h.Input.Seconds = 200;
        h.Do(c => c.TickOnce());
        Assert.Equal(Posture.Sleeping, h.Get(c => c.Posture));
        Assert.Matches("^(sleep|tuck)enter$", h.Get(c => c.Snapshot.ActiveAnimation));
    }

    [Fact]
    public void LongAbsenceSleepsUntilInputReturns()
    {
        using var h = new PetHarness();
        // With the harness's default input idle time, the first tick goes straight into sleep.
        h.Do(c => c.TickOnce());
        Assert.Equal((Posture.Sleeping, "sleepenter"), h.Get(c => (c.Posture, c.Snapshot.ActiveAnimation)));
        // A sleep younger than 2 s is not cut off by input.
        h.Input.Seconds = 0;
        h.Do(c => c.TickOnce());
        Assert.Equal(Posture.Sleeping, h.Get(c => c.Posture));
        // 2100 ms passes the 2 s minimum sleep with 100 ms to spare.
        Thread.Sleep(2100);
        h.Do(c => c.TickOnce());
        Assert.Equal("sleepdone", h.Get(c => c.Snapshot.ActiveAnimation));
        h.WaitUntil(c => c.Posture == Posture.Standing, "awake after input");
    }

    [Fact]
    public void InputDoesNotEndASleepTheUserAskedFor()
    {
        using var h = new PetHarness();
        h.Trigger("sleep");
        // This waits past the same 2 s window, so only the fact that the user asked for the sleep
        // keeps the pet asleep.
        Thread.Sleep(2100);
        h.Input.Seconds = 0;
        h.Do(c => c.TickOnce());
        Assert.Equal(Posture.Sleeping, h.Get(c => c.Posture));
    }

    [Fact]
    public void ReloadEndsRunningSessionsSoNewOnesStart()
    {
        using var h = new PetHarness();
        h.Trigger("fish");
        h.Do(c => c.Engine.Reload());
        Assert.Equal(BehaviorEngine.ActivityState.None, h.Get(c => c.ActivityState));
        h.Trigger("play");
        Assert.Equal(BehaviorEngine.ActivityState.Play, h.Get(c => c.ActivityState));
    }

    [Fact]
    public void ZeroActivityFactorStillSchedulesTheCadence()
    {
        // This changes the cached config, which the engine constructor then loads under the same
        // name.
        BehaviorConfigLoader.Load("zero-factor").Profile.ActivityFactor = 0;
        Assert.Null(Record.Exception(() => new BehaviorEngine("zero-factor")));
    }

    [Fact]
    public void LoaderReadsProfileActionsAndWindowsContext()
    {
        var cfg = BehaviorConfigLoader.Load("cat");
        Assert.Same(cfg, BehaviorConfigLoader.Load("cat"));
        Assert.Equal(["write", "phone", "knit"], cfg.Profile.BusyVariants);
        Assert.Equal("sitting", cfg.IdleState("sit")!.Posture);
        Assert.Equal([new SequenceStep("sleepenter", false, 0, 0, 0), new SequenceStep("sleeploop", true, 0, 0, 0)], cfg.Action("sleep")!.Sequence);
        Assert.Contains("code", cfg.Profile.Context!.Bundles("coding"));

        var dir = Directory.CreateTempSubdirectory("dopy-ctx").FullName;
        var good = Path.Combine(dir, "good.json");
        File.WriteAllText(good, """{ "debounceSec": 7, "music": ["Foo"] }""");
        var broken = Path.Combine(dir, "broken.json");
        File.WriteAllText(broken, "{ not json");
        try
        {
            // The variable is process-wide; finally clears it so other tests see no override.
            Environment.SetEnvironmentVariable("DOPY_WIN_CONTEXT", good);
            var over = BehaviorConfigLoader.Load("override-test");
            Assert.Equal(7, over.Profile.Context!.Debounce);
            // Bundle entries are lower-cased: "Foo" comes back as "foo".
            Assert.Equal(["foo"], over.Profile.Context.Bundles("music"));
            // A profile absent from behavior.json keeps the hard-coded defaults.
            Assert.Equal(("stand", 600.0), (over.Profile.DefaultIdle, over.Profile.AwaySleepAfterSec));
            Environment.SetEnvironmentVariable("DOPY_WIN_CONTEXT", broken);
            // Reload rereads the file; a broken context file gives a null Context instead of
            // throwing.
            Assert.Null(BehaviorConfigLoader.Reload("override-test").Profile.Context);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DOPY_WIN_CONTEXT", null);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RhythmPaceFollowsTheDayPeriodAcrossMidnight()
    {
        var rhythm = BehaviorConfigLoader.Load("cat").Profile.ActivityRhythm!;
        Assert.Equal(6, rhythm.Pace(new DateTime(2026, 1, 1, 8, 0, 0))!.Apm);
        // 23:30 and 03:00 both fall in a period that wraps past midnight.
        Assert.Equal(2, rhythm.Pace(new DateTime(2026, 1, 1, 23, 30, 0))!.Apm);
        Assert.Equal(2, rhythm.Pace(new DateTime(2026, 1, 1, 3, 0, 0))!.Apm);
        // 18:00 is past the end of the only period (9 to 17), so there is no pace.
        Assert.Null(new ActivityRhythm { Periods = [new RhythmPace { StartHour = 9, EndHour = 17 }] }.Pace(new DateTime(2026, 1, 1, 18, 0, 0)));
    }
}
