/*
 * Runs each pet job on a fresh PetHarness per test. Actions are fired by id with Trigger, or
 * controller methods are called through Do, and state is read back with Get, all on the harness's
 * loop thread. Each test first asserts the effect that holds as soon as the call returns. It then
 * uses WaitUntil, which polls every 20 ms and fails after six seconds, for the state that the
 * timed continuations reach. Every test builds and disposes its own harness, so no pet state
 * carries over between tests.
 */
using Dopy.Core;
using Dopy.Core.Platform;
using Xunit;
using Activity = Dopy.Core.Behavior.BehaviorEngine.ActivityState;

namespace Dopy.Tests;

/// <summary>Each job of the pet, driven through its registered actions as the menus drive it.</summary>
public class PetJobsTests
{
    [Fact]
    public void OneShotAnimationPlaysThenReturnsToIdle()
    {
        // Right after the trigger the one-shot clip is active and the state is Emoting; an empty
        // ActiveAnimation together with Idle is what marks the clip as finished.
        using var h = new PetHarness();
        h.Trigger("groom");
        Assert.Equal("groom", h.Get(c => c.Snapshot.ActiveAnimation));
        Assert.Equal(PetState.Emoting, h.Get(c => c.Snapshot.State));
        h.WaitUntil(c => c.Snapshot.ActiveAnimation == "" && c.Snapshot.State == PetState.Idle, "idle after groom");
    }

    [Fact]
    public void SleepThenWakeUp()
    {
        using var h = new PetHarness();
        h.Trigger("sleep");
        Assert.Equal(Posture.Sleeping, h.Get(c => c.Posture));
        Assert.Equal(PetState.Sleeping, h.Get(c => c.Snapshot.State));
        // Posture Sleeping holds as soon as the trigger returns, but the looping clip takes over
        // only after a timed step, so it is waited for rather than asserted.
        h.WaitUntil(c => c.Snapshot.ActiveAnimation == "sleeploop", "sleep loop");
        h.Trigger("wakeup");
        // Waking plays sleepdone first; Standing posture and Idle state come only once that clip
        // ends, hence the wait.
        Assert.Equal("sleepdone", h.Get(c => c.Snapshot.ActiveAnimation));
        h.WaitUntil(c => c.Posture == Posture.Standing && c.Snapshot.State == PetState.Idle, "standing after wake");
    }

    [Fact]
    public void WorkThenFinishWork()
    {
        using var h = new PetHarness();
        h.Trigger("phone");
        Assert.Equal(Posture.Working, h.Get(c => c.Posture));
        Assert.Equal(Activity.Phone, h.Get(c => c.ActivityState));
        // The phone trigger sets Working posture and the Phone activity at once, while phoneloop
        // starts later; workdone then plays phonedone before the activity clears.
        h.WaitUntil(c => c.Snapshot.ActiveAnimation == "phoneloop", "phone loop");
        h.Trigger("workdone");
        Assert.Equal("phonedone", h.Get(c => c.Snapshot.ActiveAnimation));
        h.WaitUntil(c => c.ActivityState == Activity.None && c.Posture == Posture.Standing, "standing after work");
    }

    [Fact]
    public void TaskStartUpdateComplete()
    {
        using var h = new PetHarness();
        h.Do(c => c.StartTask("build", 0.1));
        Assert.Equal(PetState.Busy, h.Get(c => c.Snapshot.State));
        Assert.Equal(Posture.Working, h.Get(c => c.Posture));
        // The busy variant is picked from the cat's three, so any of them is accepted.
        Assert.Contains(h.Get(c => c.BusyVariant), new[] { "write", "phone", "knit" });
        // A profile without busy variants of its own works with the default two, not the cat's.
        Assert.Equal(["write", "phone"], new PetController("no-busy-variants").BusyVariants);
        h.Do(c => c.UpdateTask(0.6));
        // The 0.6 passed to UpdateTask is read back unchanged, and the task must still exist for
        // the null-forgiving read to succeed.
        Assert.Equal(0.6, h.Get(c => c.Snapshot.Task!.Progress));
        h.Do(c => c.CompleteTask());
        // CompleteTask clears the task from the snapshot at once; the return to Standing and Idle
        // follows later.
        Assert.Null(h.Get(c => c.Snapshot.Task));
        h.WaitUntil(c => c.Posture == Posture.Standing && c.Snapshot.State == PetState.Idle, "idle after task");
    }

    [Fact]
    public void FishThenStop()
    {
        using var h = new PetHarness();
        h.Trigger("fish");
        Assert.Equal(Activity.Fish, h.Get(c => c.ActivityState));
        // Only the fish prefix is checked on start; on stop the clip must begin with fish and end
        // with done, with at least one character between them.
        Assert.StartsWith("fish", h.Get(c => c.Snapshot.ActiveAnimation));
        h.Trigger("fishstop");
        Assert.Matches("^fish.+done$", h.Get(c => c.Snapshot.ActiveAnimation));
        h.WaitUntil(c => c.ActivityState == Activity.None && c.Snapshot.ActiveAnimation == "", "idle after fishing");
    }

    [Fact]
    public void PlayThenStop()
    {
        using var h = new PetHarness();
        h.Trigger("play");
        Assert.Equal(Activity.Play, h.Get(c => c.ActivityState));
        Assert.Contains(h.Get(c => c.Snapshot.ActiveAnimation), new[] { "ballplay", "batball", "chasetail", "pounce", "spin", "butterflyplay1" });
        h.Trigger("playstop");
        Assert.Equal(Activity.None, h.Get(c => c.ActivityState));
        // Stopping play is checked without any wait: the activity and clip are already cleared
        // when the trigger returns, unlike the stop actions that play a closing clip.
        Assert.Equal("", h.Get(c => c.Snapshot.ActiveAnimation));
    }

    [Fact]
    public void HideToLeftWallMirroredThenComeOut()
    {
        using var h = new PetHarness();
        var slid = new List<(WallSide, bool)>();
        var restored = 0;
        // The slide and restore handlers are replaced with recorders, so the test sees each
        // request the controller makes without moving a window.
        h.Do(c => { c.WallSlideHandler = (s, w) => slid.Add((s, w)); c.WallRestoreHandler = () => restored++; });
        h.Trigger("hideleft");
        // hideleft makes exactly one slide request, to the left wall with true as its second
        // argument, and leaves the snapshot mirrored.
        Assert.Equal([(WallSide.Left, true)], slid);
        Assert.True(h.Get(c => c.IsWallHidden && c.Snapshot.Mirrored));
        Assert.Equal("walkoutright", h.Get(c => c.Snapshot.ActiveAnimation));
        // The walk-out clip is followed by the peekright pose after a timed step.
        h.WaitUntil(c => c.Snapshot.ActiveAnimation == "peekright", "peek pose");
        h.Trigger("comeout");
        // comeout calls the restore handler exactly once and plays peekout; mirroring and the
        // activity end only after that clip, so they are waited for.
        Assert.Equal(1, restored);
        Assert.Equal("peekout", h.Get(c => c.Snapshot.ActiveAnimation));
        h.WaitUntil(c => !c.Snapshot.Mirrored && c.ActivityState == Activity.None, "out of hiding");
    }

    [Fact]
    public void ContextStateStartsAndStops()
    {
        using var h = new PetHarness();
        h.Trigger("ctx-music");
        // ctx-music sets the activity state named Activity and starts with musicenter; ctx-stop
        // plays musicdone before returning to no activity.
        Assert.Equal(Activity.Activity, h.Get(c => c.ActivityState));
        Assert.Equal("musicenter", h.Get(c => c.Snapshot.ActiveAnimation));
        h.Trigger("ctx-stop");
        Assert.Equal("musicdone", h.Get(c => c.Snapshot.ActiveAnimation));
        h.WaitUntil(c => c.ActivityState == Activity.None && c.Snapshot.ActiveAnimation == "", "idle after context state");
    }

    [Fact]
    public void KeepAwakeToggles()
    {
        using var h = new PetHarness();
        h.Trigger("keepawake");
        // Each keepawake trigger flips the NullKeepAwake handed in by the harness, and the
        // controller's own flag reports it; the second trigger turns it off again.
        Assert.True(h.KeepAwake.Active);
        Assert.True(h.Get(c => c.KeepAwakeActive));
        h.Trigger("keepawake");
        Assert.False(h.KeepAwake.Active);
    }

    [Fact]
    public void SayShowsBubbleThenClears()
    {
        using var h = new PetHarness();
        // The text and the Emoting state hold at once; the wait expects both to clear on their own
        // after the 0.5 given here.
        h.Do(c => c.Say("hello", 0.5));
        Assert.Equal("hello", h.Get(c => c.Snapshot.BubbleText));
        Assert.Equal(PetState.Emoting, h.Get(c => c.Snapshot.State));
        h.WaitUntil(c => c.Snapshot.BubbleText == "" && c.Snapshot.State == PetState.Idle, "bubble cleared");
    }

    [Fact]
    public void ModeVisibilityAndAppearance()
    {
        using var h = new PetHarness();
        var seen = new List<PetSnapshot>();
        // Every published snapshot is collected in seen, which is later read through Get so the
        // read also happens on the loop thread.
        h.Do(c => c.Subscribe(seen.Add));
        h.Do(c => c.SetMode(BehaviorMode.DoNotDisturb));
        h.Trigger("hide");
        Assert.False(h.Get(c => c.Snapshot.Visible));
        h.Trigger("show");
        h.Do(c => c.SetAppearance("orange"));
        Assert.Equal("orange", h.Get(c => c.Snapshot.Appearance));
        h.Do(c => c.SetAppearance("plaid"));
        var last = h.Get(_ => seen[^1]);
        // After plaid, the last published snapshot shows gray rather than orange or plaid, while
        // the visibility restored by show and the DoNotDisturb mode stay as set.
        Assert.Equal(("gray", true, BehaviorMode.DoNotDisturb), (last.Appearance, last.Visible, last.Mode));
    }

    [Fact]
    public void CursorTrackingTurnsTheGaze()
    {
        using var h = new PetHarness();
        // (100, -30) gives Right and LookingAtCursor, (20, 300) gives Down, and (-2000, 0) gives
        // Left but with the state back at Idle.
        h.Do(c => c.UpdateMouse(new PointD(100, -30)));
        Assert.Equal((Facing.Right, PetState.LookingAtCursor), h.Get(c => (c.Snapshot.Facing, c.Snapshot.State)));
        h.Do(c => c.UpdateMouse(new PointD(20, 300)));
        Assert.Equal(Facing.Down, h.Get(c => c.Snapshot.Facing));
        h.Do(c => c.UpdateMouse(new PointD(-2000, 0)));
        Assert.Equal((Facing.Left, PetState.Idle), h.Get(c => (c.Snapshot.Facing, c.Snapshot.State)));
        h.Do(c => c.SetMode(BehaviorMode.DoNotDisturb));
        // In DoNotDisturb the same kind of update leaves the gaze at Center and the state at Idle.
        h.Do(c => c.UpdateMouse(new PointD(100, 0)));
        Assert.Equal((Facing.Center, PetState.Idle), h.Get(c => (c.Snapshot.Facing, c.Snapshot.State)));
    }

    [Fact]
    public void MoveThenSettleAndDrag()
    {
        using var h = new PetHarness();
        (double, double)? moved = null;
        h.Do(c => c.MoveHandler = (x, y) => moved = (x, y));
        // MoveTo passes the target to MoveHandler straight away and puts the position and Walking
        // state into the snapshot; Idle follows after a timed settle.
        h.Do(c => c.MoveTo(40, 60));
        Assert.Equal((40.0, 60.0), moved);
        Assert.Equal((40.0, 60.0, PetState.Walking), h.Get(c => (c.Snapshot.X, c.Snapshot.Y, c.Snapshot.State)));
        h.WaitUntil(c => c.Snapshot.State == PetState.Idle, "settled after move");
        h.Do(c => c.BeginDragging());
        Assert.Equal(PetState.Dragging, h.Get(c => c.Snapshot.State));
        // EndDragging returns to Idle immediately, with no wait needed.
        h.Do(c => c.EndDragging());
        Assert.Equal(PetState.Idle, h.Get(c => c.Snapshot.State));
    }

    [Fact]
    public void IntroThenFarewell()
    {
        using var h = new PetHarness();
        h.Do(c => c.PlayIntro());
        Assert.Equal("portalin", h.Get(c => c.Snapshot.ActiveAnimation));
        h.WaitUntil(c => c.Snapshot.ActiveAnimation == "" && c.Snapshot.State == PetState.Idle, "idle after intro");
        // PlayFarewell returns 1.0 here, and afterwards IsExiting is set and portalout is the
        // active clip.
        Assert.Equal(1.0, h.Get(c => c.PlayFarewell()));
        Assert.True(h.Get(c => c.IsExiting));
        Assert.Equal("portalout", h.Get(c => c.Snapshot.ActiveAnimation));
    }
}
