/*
 * Checks that ScopedStopwatch.Start runs a stopwatch for the using block and only on Dispose hands
 * the stopped watch to the callback.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Calbevia.DotNet.Timers;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class TimersScopedStopwatchTests
    {
        [Fact]
        public void Dispose_HandsTheStoppedStopwatchWithTheElapsedTime()
        {
            Stopwatch stopped = null;

            using (ScopedStopwatch.Start(sw => stopped = sw))
            {
                Thread.Sleep(50);
                Assert.Null(stopped);
            }

            Assert.NotNull(stopped);
            Assert.False(stopped.IsRunning);
            // The bound of 45 ms rather than 50 leaves slack for the resolution of Thread.Sleep
            // and the timer.
            Assert.True(stopped.Elapsed >= TimeSpan.FromMilliseconds(45), stopped.Elapsed.ToString());
        }
    }
}
