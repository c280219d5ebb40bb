/*
 * Pauses the calling thread, either for a fixed time or for a random time between two bounds.
 */
using System;
using System.Globalization;
using System.Threading;

namespace nicorank
{
    public class CancelObject
    {
        private Random random_ = new Random();

        public void Wait(int ms)
        {
            Thread.Sleep(ms);
        }

        public void Wait(int min_ms, int max_ms)
        {
            // The + 1 makes max_ms reachable, as Random.Next excludes its upper bound.
            Wait(random_.Next(min_ms, max_ms + 1));
        }

        // "a-b": a random wait between a and b seconds.
        public void Wait(string interval)
        {
            string[] bounds = interval.Split('-');
            // Parsed with the invariant culture, so "1.5-3" waits 1500 to 3000 ms whatever the
            // system's decimal mark.
            Wait((int)(double.Parse(bounds[0], CultureInfo.InvariantCulture) * 1000),
                (int)(double.Parse(bounds[1], CultureInfo.InvariantCulture) * 1000));
        }
    }
}
