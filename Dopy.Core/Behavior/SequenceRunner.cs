/*
 * Plays animation clips in timed order, reporting each clip name through a callback and waiting
 * with cancellable Task.Delay calls. Only one run is live at a time: each start cancels the
 * previous run and gives the new one its own token source. A replaced run stops at its next check
 * and leaves the newer run's source in place.
 */
using Dopy.Core.Sprites;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dopy.Core.Behavior;

/// <summary>Timed multi-clip sequences with Task-based cancellation (no platform timers).</summary>
public sealed class SequenceRunner
{
    /// <summary>
    /// Token source of the live run; null when idle, cancelled or finished.
    /// </summary>
    private CancellationTokenSource? _cts;

    public bool IsRunning => _cts is not null;

    public void Start(IReadOnlyList<SequenceStep> steps, Action<string> onClip, Action onComplete)
    {
        Cancel();
        // An empty list completes at once without a token source, so IsRunning stays false.
        if (steps.Count == 0) { onComplete(); return; }
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = RunAsync(steps, onClip, onComplete, cts);
    }

    private async Task RunAsync(IReadOnlyList<SequenceStep> steps, Action<string> onClip, Action onComplete,
        CancellationTokenSource cts)
    {
        var token = cts.Token;
        foreach (var step in steps)
        {
            if (token.IsCancellationRequested) return;
            onClip(step.Clip);
            if (step.Pause > 0) { if (!await DelaySec(step.Pause, token)) return; }

            // A persistent step keeps its clip until Cancel; later steps never run and onComplete
            // is not called.
            if (step.Persist) { await WaitUntilCancelled(token); return; }

            // Hold replaces the clip's own duration, e.g. Pause 1, Hold 2, PostPause 0.5 gives 3.5
            // s before the next step.
            if (step.Hold > 0)
            {
                if (!await DelaySec(step.Hold, token)) return;
                if (step.PostPause > 0 && !await DelaySec(step.PostPause, token)) return;
                continue;
            }

            // A clip of zero length still shows for 0.2 s.
            if (!await DelaySec(Math.Max(0.2, SpriteLibrary.Duration(step.Clip)), token)) return;

            if (step.PostPause > 0)
                if (!await DelaySec(step.PostPause, token)) return;
        }

        if (token.IsCancellationRequested) return;
        // Clear the field only if no newer run has replaced this one.
        if (ReferenceEquals(_cts, cts)) _cts = null;
        onComplete();
    }

    /// <summary>Run a single named clip; if it's sticky, hold until cancelled.</summary>
    public void StartSingle(string clip, Action<string>? onClip, Action onComplete)
    {
        Cancel();
        // The clip is reported synchronously, before any delay.
        onClip?.Invoke(clip);
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = RunSingleAsync(clip, onClip, onComplete, cts);
    }

    private async Task RunSingleAsync(string clip, Action<string>? onClip, Action onComplete,
        CancellationTokenSource cts)
    {
        var token = cts.Token;
        // Sticky clips hold until Cancel and never call onComplete.
        if (SpriteLibrary.Meta(clip).Sticky) { await WaitUntilCancelled(token); return; }
        if (!await DelaySec(Math.Max(0.2, SpriteLibrary.Duration(clip)), token)) return;
        if (ReferenceEquals(_cts, cts)) _cts = null;
        onComplete();
    }

    public void Cancel()
    {
        var cts = _cts;
        // The field is cleared first so IsRunning reads false at once.
        _cts = null;
        if (cts is null) return;
        try { cts.Cancel(); } catch { }
        cts.Dispose();
    }

    private static async Task<bool> DelaySec(double seconds, CancellationToken token)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the callbacks run there.
            await Task.Delay(TimeSpan.FromSeconds(seconds), token).ConfigureAwait(true);
            // True only when the full delay elapsed uncancelled.
            return !token.IsCancellationRequested;
        }
        catch (OperationCanceledException) { return false; }
    }

    private static async Task WaitUntilCancelled(CancellationToken token)
    {
        // Ends only on cancellation, which is swallowed so the caller simply returns.
        try { await Task.Delay(Timeout.Infinite, token).ConfigureAwait(true); }
        catch (OperationCanceledException) { }
    }
}
