/*
 * Drives every registered player from one background thread, each at its own period in
 * milliseconds. Add, Remove and SetInterval change a shared dictionary under its lock. Run
 * collects the due players under the same lock and calls their OnUpdateEvent after releasing it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace RoQLib
{
    /// <summary>
    /// The background thread that updates each added player at the interval set for it.
    /// </summary>
    internal static class VideoThread
    {
        private class Entry
        {
            public int Interval = 33;
            public long NextUpdate;
        }

        private static readonly Dictionary<IVideoThreadUpdatable, Entry> players = new Dictionary<IVideoThreadUpdatable, Entry>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static Thread thread;

        public static void Add(IVideoThreadUpdatable player)
        {
            lock (players)
            {
                // Adding a player again replaces its entry, resetting it to 33 ms and due at once.
                players[player] = new Entry();
                if (thread == null)
                {
                    // Created once, on the first Add; as a background thread it does not keep the
                    // process alive.
                    thread = new Thread(Run) { IsBackground = true, Name = "RoQ video" };
                    thread.Start();
                }
            }
        }

        public static void Remove(IVideoThreadUpdatable player)
        {
            lock (players)
                players.Remove(player);
        }

        public static void SetInterval(IVideoThreadUpdatable player, int interval)
        {
            lock (players)
                if (players.TryGetValue(player, out var entry))
                {
                    entry.Interval = interval;
                    // Makes the player due at the next loop, rather than waiting out the old
                    // period.
                    entry.NextUpdate = clock.ElapsedMilliseconds;
                }
        }

        private static void Run()
        {
            var due = new List<IVideoThreadUpdatable>();
            while (true)
            {
                var now = clock.ElapsedMilliseconds;
                due.Clear();
                lock (players)
                    foreach (var pair in players)
                        if (pair.Value.NextUpdate <= now)
                        {
                            due.Add(pair.Key);
                            pair.Value.NextUpdate += pair.Value.Interval;
                            // Keeps the cadence when slightly late: with an interval of 33, a
                            // NextUpdate of 100 and now at 110, the next update is at 133. When
                            // far behind, missed ticks are dropped instead of run in a burst: with
                            // now at 200, the sum 133 is past, so 233 is used.
                            if (pair.Value.NextUpdate < now) pair.Value.NextUpdate = now + pair.Value.Interval;
                        }

                // Calling outside the lock lets a player call Remove or SetInterval from its own
                // update without blocking.
                foreach (var player in due)
                {
                    try
                    {
                        player.OnUpdateEvent();
                    }
                    catch (System.Exception e)
                    {
                        // A failing player is logged and stays registered, so it is called again
                        // at its next tick.
                        Debug.WriteLine(e);
                    }
                }

                // Sleeping 1 ms keeps the loop from spinning while bounding how late an update can
                // start.
                Thread.Sleep(1);
            }
        }
    }
}
