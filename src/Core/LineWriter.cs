/*
 * Lets any thread log lines without touching the disk: Add queues under _gate, and the single
 * background worker, started by the first Add, takes the whole queue, writes it outside the lock
 * and flushes. _gate also carries the signals: Add pulses to wake the worker, and the worker
 * pulses as it goes idle so WaitIdle can return. A failed write loses that batch and closes the
 * file, which the next batch reopens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UnpackAll.Core;

/* Serial, nonblocking file writing. Lines are written on a background thread; the caller's
   thread only queues. */
public sealed class LineWriter
{
    private readonly Func<TextWriter> _open;
    private readonly object _gate = new();
    private readonly Queue<(DateTime At, string Text)> _waiting = new();
    /* The drained chunk is written while the gate is free: a write that stalls holds
       no lock. */
    private readonly List<(DateTime At, string Text)> _batch = new();
    private Thread? _worker;
    private TextWriter? _file;
    /// <summary>
    /// True while a taken batch is being written outside the lock, so WaitIdle does not return
    /// while the queue is empty but lines are still unwritten.
    /// </summary>
    private bool _isWriting;

    public LineWriter(Func<TextWriter> open) => _open = open;

    public void Add(DateTime at, string text)
    {
        lock (_gate)
        {
            _waiting.Enqueue((at, text));
            _worker ??= StartWorker();
            Monitor.PulseAll(_gate);
        }
    }

    /* Blocks until the queue is empty and the last chunk is written, or timeout passes. */
    public bool WaitIdle(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        lock (_gate)
        {
            while (_waiting.Count > 0 || _isWriting)
            {
                var left = deadline - DateTime.UtcNow;
                // Monitor.Wait returns false on timeout; a true return only means a pulse came,
                // possibly from Add, so the loop checks again.
                if (left <= TimeSpan.Zero || !Monitor.Wait(_gate, left))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /* The timestamp is the one taken when the line was queued, shown in local time. */
    public static string Format(DateTime atUtc, string text) =>
        $"{atUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff} {text}";

    // Started by the first write; the file is opened on this thread, never the caller's.
    private Thread StartWorker()
    {
        var thread = new Thread(WriteForever)
        {
            IsBackground = true,
            Name = "UnpackAll log",
        };
        thread.Start();
        return thread;
    }

    private void WriteForever()
    {
        while (true)
        {
            TakeBatch();
            WriteBatch();
        }
    }

    // Takes the queue as it stands; waits only while it is empty.
    private void TakeBatch()
    {
        lock (_gate)
        {
            // Each pass starts by marking the previous batch done and pulsing, which is what wakes
            // WaitIdle.
            _isWriting = false;
            Monitor.PulseAll(_gate);
            while (_waiting.Count == 0)
            {
                Monitor.Wait(_gate);
            }
            _batch.Clear();
            _batch.AddRange(_waiting);
            _waiting.Clear();
            _isWriting = true;
        }
    }

    private void WriteBatch()
    {
        try
        {
            _file ??= _open();
            foreach (var (at, text) in _batch)
            {
                _file.WriteLine(Format(at, text));
            }
            _file.Flush();
        }
        catch (Exception)
        {
            // A failure here loses this batch's lines, but the worker keeps running.
            DropFile();
        }
    }

    // The next batch reopens the file rather than trusting this one.
    private void DropFile()
    {
        try
        {
            _file?.Dispose();
        }
        catch (Exception)
        {
        }
        _file = null;
    }
}
