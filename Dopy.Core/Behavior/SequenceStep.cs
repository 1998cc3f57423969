namespace Dopy.Core.Behavior;

/// <summary>
/// One clip of a timed sequence. Persist holds the clip until cancelled; Pause waits after the
/// clip shows, Hold replaces the clip's own duration, PostPause waits after it.
/// </summary>
public sealed record SequenceStep(string Clip, bool Persist, double Pause, double PostPause, double Hold)
{
    /// <summary>An action's configured steps, as a fresh list the runner can own.</summary>
    public static List<SequenceStep> From(IEnumerable<SequenceStep> steps) => steps.ToList();

    /// <summary>
    /// Work variant strings; a trailing "*" marks the persisting (looping) step, e.g.
    /// ["writeenter", "writeloop*"].
    /// </summary>
    public static List<SequenceStep> Parse(IEnumerable<string> specs) => specs
        .Select(s => s.EndsWith("*") ? new SequenceStep(s[..^1], true, 0, 0, 0) : new SequenceStep(s, false, 0, 0, 0))
        .ToList();
}
