/*
 * Pins down two recorder time rules with a clock the test sets by hand: a consent grant that its
 * own session can spend once within ten minutes, and a silence watch that reports one-minute and
 * five-minute gaps. SetClock derives both wall time and monotonic time from one millisecond
 * counter, so the tests move time by assigning Ms.
 */
using System;
using Solrivel.Recorder.Core;
using Xunit;

namespace EvleDor.Core.Tests.Recorder
{
    /// <summary>The recorder's time rules, which take minutes of real time through the exe.</summary>
    public class RecorderRuleTests
    {
        private sealed class SetClock : IClock
        {
            public long Ms;
            /// <summary>
            /// Wall time is a fixed UTC base plus Ms, so UtcNow and MonotonicMs always advance by
            /// the same amount.
            /// </summary>
            public DateTime UtcNow => new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Ms);
            public long MonotonicMs => Ms;
        }

        [Fact]
        public void ConsentHoldsForTenMinutesForItsOwnSessionOnce()
        {
            var clock = new SetClock();
            var gate = new ConsentGate(clock);

            Assert.True(gate.Grant("a", true, true, "cloud"));
            // A grant belongs to the session it was given for, so session "b" cannot spend the
            // grant made for "a".
            Assert.False(gate.TryConsume("b", out _));
            // 600000 ms is exactly ten minutes; the grant is still spent at that boundary, so the
            // window includes its last millisecond.
            clock.Ms = 600000;
            Assert.True(gate.TryConsume("a", out string sentence));
            Assert.Equal("cloud", sentence);
            // A grant is spent once: the second consume fails although time has not moved.
            Assert.False(gate.TryConsume("a", out _));

            gate.Grant("a", true, true, "local");
            // The new grant was made at 600000, so this is 600001 ms after it, one past the
            // window, and the consume fails.
            clock.Ms += 600001;
            Assert.False(gate.TryConsume("a", out _));
        }

        [Fact]
        public void SilenceIsNamedAfterOneAndFiveMinutesOnceEachUntilSoundReturns()
        {
            var watch = new SilenceWatch(0);

            Assert.Null(watch.Check(59999));
            // Exactly 60000 ms of silence returns the one-minute name; the check at 120000 returns
            // null, so each name is reported once.
            Assert.Equal("no-audio-1min", watch.Check(60000));
            Assert.Null(watch.Check(120000));
            Assert.Equal("no-audio-5min", watch.Check(300000));
            Assert.Null(watch.Check(400000));

            // Sound at 400500 restarts the count, so the one-minute name comes back at 400500 +
            // 60000 = 460500 and not one millisecond earlier.
            watch.Heard(400500);
            Assert.Null(watch.Check(460499));
            Assert.Equal("no-audio-1min", watch.Check(460500));
        }
    }
}
