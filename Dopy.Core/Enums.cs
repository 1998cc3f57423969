namespace Dopy.Core;

/// <summary>What the pet is currently doing (one at a time).</summary>
public enum PetState
{
    /// <summary>
    /// Exactly one state holds at a time.
    /// </summary>
    Idle,
    LookingAtCursor,
    Walking,
    Sleeping,
    Busy,
    Emoting,
    Dragging
}

/// <summary>The body position the pet holds.</summary>
public enum Posture
{
    /// <summary>
    /// Posture is separate from PetState; Sleeping appears in both.
    /// </summary>
    Standing,
    Sitting,
    Sleeping,
    Working
}

/// <summary>Direction the pet is walking / facing.</summary>
public enum Facing
{
    Center,
    Left,
    Right,
    Up,
    Down
}

/// <summary>Behavior mode of the pet.</summary>
public enum BehaviorMode
{
    Autonomous,
    Focused,
    DoNotDisturb
}

public enum WallSide { Left, Right }
