using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTo.App.Dashboard;

/// <summary>
/// File writes taken off the UI thread. Writes are keyed: a newer write for a key replaces one
/// still waiting, so only the latest snapshot lands. They run one at a time, oldest key first;
/// <see cref="Flush"/> waits for them at shutdown.
/// </summary>
public static class BackgroundSave
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Action> Pending = new(StringComparer.Ordinal);
    private static readonly List<string> Order = new();
    private static Task _worker = Task.CompletedTask;
    private static bool _running;

    /// <summary>Queue a write under its key, replacing any write for the same key not yet started.</summary>
    public static void Queue(string key, Action write)
    {
        lock (Gate)
        {
            if (!Pending.ContainsKey(key)) Order.Add(key);
            Pending[key] = write;
            if (!_running) { _running = true; _worker = Task.Run(Drain); }
        }
    }

    /// <summary>Wait up to <paramref name="timeout"/> for the queued writes to finish. True when they did.</summary>
    public static bool Flush(TimeSpan timeout)
    {
        Task worker;
        lock (Gate) worker = _worker;
        try { return worker.Wait(timeout); }
        catch (AggregateException) { return true; }
    }

    private static void Drain()
    {
        while (true)
        {
            Action write;
            lock (Gate)
            {
                if (Order.Count == 0) { _running = false; return; }
                var key = Order[0];
                Order.RemoveAt(0);
                write = Pending[key];
                Pending.Remove(key);
            }
            // A failed write is dropped (the caller's next save writes a newer snapshot anyway),
            // and it must not stop the writes queued behind it.
            try { write(); }
            catch (Exception) { }
        }
    }
}
