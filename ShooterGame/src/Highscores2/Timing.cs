/*
 * Keeps a game clock in DateTime ticks (100 ns each) that can run faster or slower, or jump. Init
 * anchors the clock to the wall clock and starts a Stopwatch, and NowTicks scales the Stopwatch's
 * elapsed ticks and adds them to that anchor. Init must run first.
 */
using System;
using System.Diagnostics;

namespace Highscores2
{
    public class Timing
    {
        static Stopwatch timer;

        static long baseTicks;
        static double tickScale;

        public static void Init()
        {
            baseTicks = DateTime.Now.Ticks;
            timer = Stopwatch.StartNew();
            // Converts Stopwatch ticks to 100 ns ticks, since 1e7 is the number of DateTime ticks
            // per second.
            tickScale = 1e7 / Stopwatch.Frequency;
        }

        public static long NowTicks
        {
            get
            {
                return baseTicks +
                    (long)(timer.ElapsedTicks * tickScale);
            }
        }

        /// <summary>
        /// Increase rate by mul, e.g. 1.1 is 10% faster time.
        /// </summary>
        public static void AdjustRate(double mul)
        {
            // Stores the time so far before changing the scale, so NowTicks stays continuous and
            // the new rate applies only from now on.
            baseTicks = NowTicks;
            timer.Restart();
            tickScale *= mul;
        }

        public static void JumpTime(long ticks)
        {
            baseTicks += ticks;
        }
    }
}
