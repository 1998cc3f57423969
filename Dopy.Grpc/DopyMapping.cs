/*
 * Converts pet values between the core model and the API message types for the gRPC layer. Each
 * enum mapper is a switch over named cases that sends any other value to a default instead of
 * throwing. ToProtoSnapshot builds a whole outgoing message from a core snapshot using these
 * mappers.
 */
using Dopy.Api;
using CoreState = Dopy.Core.PetState;
using CoreMode = Dopy.Core.BehaviorMode;
using CoreFacing = Dopy.Core.Facing;
using CoreSnapshot = Dopy.Core.PetSnapshot;

namespace Dopy.Grpc;

public static class DopyMapping
{
    /// <summary>
    /// A core value outside the listed cases, such as an integer cast to the enum, maps to Idle
    /// rather than throwing.
    /// </summary>
    public static State ToProtoState(CoreState s) => s switch
    {
        CoreState.Idle => State.Idle,
        CoreState.LookingAtCursor => State.LookingAtCursor,
        CoreState.Walking => State.Walking,
        CoreState.Sleeping => State.Sleeping,
        CoreState.Busy => State.Busy,
        CoreState.Emoting => State.Emoting,
        CoreState.Dragging => State.Dragging,
        _ => State.Idle
    };

    public static Mode ToProtoMode(CoreMode m) => m switch
    {
        CoreMode.Autonomous => Mode.Autonomous,
        CoreMode.Focused => Mode.Focused,
        CoreMode.DoNotDisturb => Mode.DoNotDisturb,
        _ => Mode.Autonomous
    };

    /// <summary>
    /// Used for incoming requests: an unrecognized mode value becomes Autonomous, so
    /// SetBehaviorMode never fails on the mode.
    /// </summary>
    public static CoreMode FromProtoMode(Mode m) => m switch
    {
        Mode.Autonomous => CoreMode.Autonomous,
        Mode.Focused => CoreMode.Focused,
        Mode.DoNotDisturb => CoreMode.DoNotDisturb,
        _ => CoreMode.Autonomous
    };

    public static Facing ToProtoFacing(CoreFacing f) => f switch
    {
        CoreFacing.Center => Facing.Center,
        CoreFacing.Left => Facing.Left,
        CoreFacing.Right => Facing.Right,
        CoreFacing.Up => Facing.Up,
        CoreFacing.Down => Facing.Down,
        _ => Facing.Center
    };

    /// <summary>
    /// Copies the scalar fields directly and converts the three enums through the mappers above.
    /// </summary>
    public static Snapshot ToProtoSnapshot(CoreSnapshot s)
    {
        var snap = new Snapshot
        {
            State = ToProtoState(s.State),
            Mode = ToProtoMode(s.Mode),
            Facing = ToProtoFacing(s.Facing),
            Appearance = s.Appearance,
            Visible = s.Visible,
            BubbleText = s.BubbleText,
            X = s.X,
            Y = s.Y
        };
        // Task is read once into a local. When it is null, the message's Task field is left unset,
        // so clients see no task rather than an empty one.
        var t = s.Task;
        if (t is not null)
        {
            snap.Task = new Dopy.Api.Task
            {
                Name = t.Name,
                Progress = t.Progress
            };
        }
        return snap;
    }
}
