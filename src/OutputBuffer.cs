using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Thread-safe ring buffer that stores parsed output lines.
/// </summary>
public class OutputBuffer
{
    /// <summary>
    /// ConcurrentQueue lets one thread add lines while another takes a snapshot; the trimming below
    /// is not atomic with the enqueue.
    /// </summary>
    private readonly ConcurrentQueue<OutputLine> _lines = new();

    /// <summary>
    /// Maximum lines to keep in memory. Defaults to 50,000.
    /// </summary>
    public int MaxLines { get; set; } = 50_000;

    public event Action<OutputLine>? OnLineAdded;

    public void AddLine(OutputLine line)
    {
        // Trimming comes after the enqueue, so Count is at most MaxLines once the loop ends. With
        // MaxLines at zero or less, each line is dropped at once but still raised to OnLineAdded.
        _lines.Enqueue(line);
        // Trim to max
        while (_lines.Count > MaxLines)
        {
            _lines.TryDequeue(out _);
        }
        OnLineAdded?.Invoke(line);
    }

    /// <summary>Empties the buffer (#buffer clear).</summary>
    public void Clear() => _lines.Clear();

    public IReadOnlyList<OutputLine> GetAllLines()
    {
        return _lines.ToList();
    }

    public IReadOnlyList<OutputLine> GetLines(int maxCount)
    {
        var all = _lines.ToList();
        // A negative maxCount makes GetRange throw; a maxCount at or above the count returns the
        // whole snapshot.
        if (maxCount < all.Count)
            return all.GetRange(all.Count - maxCount, maxCount);
        return all;
    }
}
