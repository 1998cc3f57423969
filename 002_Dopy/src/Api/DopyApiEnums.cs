using Google.Protobuf.Reflection;

namespace Dopy.Api;

/// <summary>
/// The numbers are wire values; changing them breaks clients already built against them.
/// OriginalName keeps the proto names for reflection and JSON.
/// </summary>
public enum Facing
{
    [OriginalName("FACING_CENTER")] Center = 0,
    [OriginalName("FACING_LEFT")] Left = 1,
    [OriginalName("FACING_RIGHT")] Right = 2,
    [OriginalName("FACING_UP")] Up = 3,
    [OriginalName("FACING_DOWN")] Down = 4,
}

public enum Mode
{
    /// <summary>
    /// Zero is the proto3 default, so an unset mode reads as Autonomous.
    /// </summary>
    [OriginalName("MODE_AUTONOMOUS")] Autonomous = 0,
    [OriginalName("MODE_FOCUSED")] Focused = 1,
    [OriginalName("MODE_DO_NOT_DISTURB")] DoNotDisturb = 2,
}

public enum State
{
    /// <summary>
    /// Zero is the proto3 default, so an unset state reads as Idle.
    /// </summary>
    [OriginalName("STATE_IDLE")] Idle = 0,
    [OriginalName("STATE_LOOKING_AT_CURSOR")] LookingAtCursor = 1,
    [OriginalName("STATE_WALKING")] Walking = 2,
    [OriginalName("STATE_SLEEPING")] Sleeping = 3,
    [OriginalName("STATE_BUSY")] Busy = 4,
    [OriginalName("STATE_EMOTING")] Emoting = 5,
    [OriginalName("STATE_DRAGGING")] Dragging = 6,
}
