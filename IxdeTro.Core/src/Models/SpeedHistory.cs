/*
 * Holds a download's last 60 speed samples in a ring buffer: Add overwrites the oldest slot once
 * full, Snapshot copies them out oldest first, and one lock guards every method.
 */
namespace IxdeTro.Core.Models;

/// <summary>The most recent speed samples of one download.</summary>
public sealed class SpeedHistory
{
    public const int Capacity = 60;

    private readonly double[] _samples = new double[Capacity];
    private readonly object _lock = new();
    private int _count;
    private int _head;

    public void Add(double v)
    {
        lock (_lock)
        {
            _samples[_head] = v;
            _head = (_head + 1) % Capacity;
            if (_count < Capacity)
                _count++;
        }
    }

    /// <summary>Samples oldest to newest.</summary>
    public double[] Snapshot()
    {
        lock (_lock)
        {
            var result = new double[_count];
            // The oldest sample sits _count slots behind _head, and adding Capacity keeps the
            // index non-negative: _head 2 with _count 5 starts at slot 57.
            for (var i = 0; i < _count; i++)
                result[i] = _samples[(_head - _count + i + Capacity) % Capacity];
            return result;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _count = 0;
            _head = 0;
        }
    }
}
