/*
 * Subclasses Random so that Next and NextDouble each run inside a lock on a private object, which
 * keeps concurrent callers from using the base generator's state at the same time.
 */
using System;

namespace ShooterGame
{ 
    public class ThreadSafeRandom : Random
    {
        private object lockObject = new object();
        public override int Next()
        {
            lock (lockObject) return base.Next();
        }

        public override int Next(int maxValue)
        {
            lock (lockObject) return base.Next(maxValue);
        }

        public override int Next(int minValue, int maxValue)
        {
            lock (lockObject) return base.Next(minValue, maxValue);
        }

        public override double NextDouble()
        {
            lock (lockObject) return base.NextDouble();
        }
    }
}
