/*
 * Hands out increasing sequence numbers under a lock, either one at a time or as a reserved block.
 * For example, from 10, GetNextBatch(3) returns 11 and leaves 13 as current.
 */
namespace SelroLix.Core.Services;

public sealed class SequenceGenerator
{
    private long _currentSequence;
    private readonly object _lock = new();

    public SequenceGenerator(long startSequence = 0)
    {
        _currentSequence = startSequence;
    }

    public long GetNext()
    {
        lock (_lock)
        {
            return ++_currentSequence;
        }
    }

    public long GetNextBatch(int count)
    {
        lock (_lock)
        {
            var start = _currentSequence + 1;
            _currentSequence += count;
            return start;
        }
    }
}
