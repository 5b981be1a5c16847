using System;
using System.Diagnostics;
using System.Threading;

namespace Calrelio.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls the condition for up to five seconds, then lets the data settle a moment.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                    return false;
                Thread.Sleep(10);
            }
            Thread.Sleep(100);
            return true;
        }
    }
}
