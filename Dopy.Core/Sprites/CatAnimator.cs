/*
 * Picks the sprite clip for the current pet state or explicit action name, then turns elapsed time
 * into a frame index. Update sets the target clip and restarts timing only when the target
 * changes, while the mirror flag is refreshed on every call. GetOutput advances through the
 * playlist and computes the frame from clip metadata. TransitionScale gives a brief scale-in after
 * each switch.
 */
using System;
using System.Collections.Generic;

namespace Dopy.Core.Sprites;

/// <summary>
/// 状态 → 动作 的动画控制器。输出当前帧 = 动作名 + 帧号 + 镜像。
/// </summary>
public sealed class CatAnimator
{
    private List<string> _playlist = [SpriteLibrary.DefaultIdle];
    private int _index;
    private double _clipStart;
    private string _desiredTarget = SpriteLibrary.DefaultIdle;
    private bool _mirror;
    /// <summary>
    /// Starting far in the past makes TransitionScale return 1 before any switch.
    /// </summary>
    private double _lastSwitchAt = -1000;
    private const double SwitchTweenDuration = 0.2;
    private const double SwitchTweenMinScale = 0.96;

    public string ActiveClipId => _playlist[Math.Min(_index, Math.Max(0, _playlist.Count - 1))];

    public void Update(PetState state, Facing facing, string active, bool mirror, double now)
    {
        // An explicit action is lowercased and used only when the library has it; otherwise the
        // state's default action applies.
        var target = !string.IsNullOrEmpty(active) && SpriteLibrary.HasAction(active.ToLowerInvariant())
            ? active.ToLowerInvariant()
            : SpriteLibrary.StateAction(state);
        _mirror = mirror;
        // Repeating the same target returns early, so the clip keeps playing instead of
        // restarting.
        if (target == _desiredTarget) return;
        _desiredTarget = target;
        _playlist = [target];
        _index = 0;
        _clipStart = now;
        _lastSwitchAt = now;
    }

    public double TransitionScale(double now)
    {
        // Example: 0.1 s after a switch, t = 0.5, eased = 1 - 0.5³ = 0.875, and the scale is 0.96
        // + 0.04 * 0.875 = 0.995.
        var t = (now - _lastSwitchAt) / SwitchTweenDuration;
        if (t < 0 || t >= 1) return 1;
        // easeOutCubic: scale over 200ms so idle micro actions do not pop.
        var eased = 1 - Math.Pow(1 - t, 3);
        return SwitchTweenMinScale + (1 - SwitchTweenMinScale) * eased;
    }

    private void Advance(double now)
    {
        // The last playlist entry is held. An earlier non-looping clip moves on once its duration
        // has elapsed.
        if (_index >= _playlist.Count - 1) return;
        var id = _playlist[_index];
        var m = SpriteLibrary.Meta(id);
        if (!m.Loop && now - _clipStart >= SpriteLibrary.Duration(id))
        {
            _index++;
            _clipStart = now;
        }
    }

    public readonly struct Output(string action, int index, bool mirror)
    {
        public readonly string Action = action;
        public readonly int Index = index;
        public readonly bool Mirror = mirror;
    }

    public Output GetOutput(double now)
    {
        Advance(now);
        var id = _playlist[Math.Min(_index, _playlist.Count - 1)];
        var m = SpriteLibrary.Meta(id);
        // At least one frame and a duration floor of 0.001 s keep the modulo and the division
        // below defined.
        var frames = Math.Max(1, SpriteLibrary.FrameCount(id));
        var elapsed = now - _clipStart;
        var duration = Math.Max(0.001, SpriteLibrary.Duration(id));
        int idx;
        if (frames <= 1) idx = 0;
        else if (m.Loop) idx = ((int)Math.Floor(elapsed * m.Fps) % frames + frames) % frames;
        else
        {
            // Non-looping clips map the elapsed fraction to a frame and hold the last one.
            // Example: 5 frames over 1 s at 0.5 s gives frame 2; at 2 s, t clamps to 1 and the
            // frame is min(4, 5) = 4.
            var t = Math.Min(1.0, elapsed / duration);
            idx = Math.Min(frames - 1, (int)Math.Floor(t * frames));
        }
        return new Output(id, idx, _mirror);
    }
}
