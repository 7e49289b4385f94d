/*
 * Tracks whether speech started for one subtitle output is still running; an output of zero means
 * nothing is tracked.
 */
namespace BunnyEShopAccess;

internal sealed class SubtitleSpeechPolicy
{
    internal enum State
    {
        Busy,
        Idle,
        Unsupported,
        Failed,
        Superseded
    }

    private long _output;

    internal void Start(long output) => _output = output;
    internal void Reset() => _output = 0;

    internal bool IsCurrent(long latestOutput, bool sameSubtitle)
        => _output != 0 && _output == latestOutput && sameSubtitle;

    internal bool Observe(long latestOutput, bool sameSubtitle, State state)
    {
        // Output that is not current, or an Idle state, ends tracking. Only Busy reports speaking;
        // other states keep tracking but return false.
        if (!IsCurrent(latestOutput, sameSubtitle) || state == State.Idle)
        {
            Reset();
            return false;
        }
        return state == State.Busy;
    }
}
