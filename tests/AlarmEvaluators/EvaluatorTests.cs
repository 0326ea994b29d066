/*
 * Drives alarm evaluators through a host started once in the static constructor. Add builds an
 * evaluator from a kind and space-separated key=value settings and returns a list that its
 * OnStateChanged event fills; Set writes one tag value with a quality and a type. Tests index that
 * list right after each Set, so they rely on events being raised during the Set call. Each test
 * uses tags of its own because the one host lives across all tests, and one test reads an
 * evaluator's times through a native entry point.
 */
namespace Tests.AlarmEvaluators
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using global::AlarmEvaluators;
    using Torleren.PelnoVik.Alarm.Server;
    using Xunit;

    /// <summary>
    /// 001's alarm evaluators from the factory, as the native alarm process drives them through
    /// the example host: each alarm on tags of its own, values written in order.
    /// </summary>
    [Collection("AlarmEvaluators")]
    public class EvaluatorTests
    {
        static EvaluatorTests()
        {
            Program.Start();
        }

        /// <summary>
        /// Settings are split on spaces and each pair at its first '='. A pair without '=' throws,
        /// a repeated key keeps its last value, and any text after a second '=' is dropped. The
        /// handler is attached before any value is written.
        /// </summary>
        private static List<IAlarmEvaluator.StateChangedArgs> Add(string name, string kind, string settings)
        {
            var map = new Dictionary<string, string>();
            foreach (string pair in settings.Split(' '))
                map[pair.Split('=')[0]] = pair.Split('=')[1];
            var changes = new List<IAlarmEvaluator.StateChangedArgs>();
            Program.Add(name, kind, map).OnStateChanged += (sender, e) => changes.Add(e);
            return changes;
        }

        /// <summary>
        /// The defaults are good quality and type 2; the digital tests pass type 1 and the
        /// high-resolution test passes type 0.
        /// </summary>
        private static void Set(int tag, double value, ulong quality = Program.Good, int type = 2)
        {
            Program.Set(tag, value, quality, type);
        }

        [Fact]
        public void AnAnalogAlarmReportsItsHighestConditionHeldByTheDeadBandAndItsDelay()
        {
            // A setpoint of 50 with deviation 30 puts the deviation limits at 80 and 20, so the
            // writes of 95 and 15 also raise deviation conditions.
            var changes = Add("Tank", "analog", "var=100 setpoint=101 high=80 highhigh=90 low=20 deviation=30 deadband=2 highhighdelay=500");
            Set(101, 50);
            Set(100, 95);                                     // from normal: high and deviation high
            Assert.Equal(12, changes[0].State);               // high outranks deviation high (8)
            Assert.Single(changes);                           // high-high waits for its delay
            Program.Run("wait 600");                          // its delay, not twice it
            Assert.Equal(14, changes[1].State);
            // With dead band 2 the high condition holds until the value falls below 78, and 79 is
            // still above that.
            Set(100, 79);                                     // inside the dead band: high holds
            Assert.Equal(12, changes[2].State);
            Set(100, 15);
            Assert.Equal(11, changes[3].State);               // low outranks deviation low (9)
            Assert.Equal(15f, ((IAlarmEvaluator.AnalogStateChangedArgs)changes[3]).Value);
        }

        [Fact]
        public void ASecondKindAnalogAlarmRaisesItsConditionWhileTriggered()
        {
            var changes = Add("Boiler", "argyle", "var=110 setpoint=111 trigger=112 hi=80 hihi=90 lo=20 lolo=10 hysteresis=2");
            Set(111, 50);
            Set(112, 1);
            Set(110, 85);
            // Mask 0x0FFF keeps the condition together with its flags, while the mask 63 used
            // below keeps only the low six bits, which read 12 for high here.
            Assert.Equal(0x0D0C, changes[changes.Count - 1].State & 0x0FFF);   // high, new, assigned and confirmed
            // Hysteresis 2 under hi=80: a value of 79 keeps high and 77 clears it.
            Set(110, 79);
            Assert.Equal(12, changes[changes.Count - 1].State & 63);           // the hysteresis holds it
            Set(110, 77);
            Assert.Equal(0, changes[changes.Count - 1].State & 63);
        }

        [Fact]
        public void ADigitalAlarmFollowsAAndNotBAndIgnoresABadValue()
        {
            var changes = Add("Valve", "digital", "a=120 b=121 notb=1");
            // With notb=1 the alarm follows a AND NOT b: b=0 and then a=1 turns it on, and b=1
            // turns it off.
            Set(121, 0, type: 1);
            Set(120, 1, type: 1);
            Assert.Equal(0x08, changes[0].State);
            Set(121, 1, type: 1);
            Assert.Equal(0, changes[1].State);
            // b=0 turns it back on as changes[2]; a=0 at bad quality raises no change, and the
            // same write at good quality turns it off as changes[3].
            Set(121, 0, type: 1);
            Set(120, 0, Program.Bad, 1);
            Assert.Equal(3, changes.Count);                   // the bad value leaves it on
            Set(120, 0, type: 1);
            Assert.Equal(0, changes[3].State);
        }

        [Fact]
        public void AMultiStateAlarmIsSuppressedByAnOutrankingAlarmOfItsGroup()
        {
            var high = Add("Pump3", "multistate", "a=130 b=131 c=132 group=7 level=1 resend=0,1,0,1,1,1,1,1");
            var low = Add("Pump4", "multistate", "a=133 group=7 level=2 resend=0,1");
            // b and c are held at 0 so that a=1 gives state 1 on Pump3.
            Set(131, 0, type: 1);
            Set(132, 0, type: 1);
            Set(130, 1, type: 1);
            Assert.Equal(0x09, high[high.Count - 1].State);   // state 1 raises it
            // Pump3 and Pump4 share group 7, and Pump3 at level 1 outranks Pump4 at level 2, so
            // Pump4's raise is held back until Pump3 goes off.
            Set(133, 1, type: 1);
            Assert.Empty(low);                                 // suppressed
            Set(130, 0, type: 1);
            Assert.Equal(0x09, low[0].State);                  // raised once Pump3 goes off
        }

        /// <summary>
        /// Reads the on and off times, in seconds and milliseconds, that an evaluator's native
        /// alarm runtime holds.
        /// </summary>
        [DllImport("torleren_native")]
        private static extern unsafe void AlmRuntimeGetTimes(void* rt, uint* on, uint* onMs, uint* off, uint* offMs);

        [Theory]
        [InlineData("DATE", 0x14305025u)]
        [InlineData("HHMMSSMIL", 14305025u)]
        [InlineData("HHMMSS", 52250250u)]
        [InlineData("SECONDS", 1765722650u)]
        [InlineData("HHMMSS24", 0x14305025u)]
        [InlineData("HHMMSS24_MILLISEC", 14305025u)]
        [InlineData("HHMMSS24_MILLISEC2", 52250250u)]
        [InlineData("DATE_WINDOWS", 0x09290975u)]
        [InlineData("DATE_WINDOWS_MILLISEC", 9290975u)]
        [InlineData("DATE_WINDOWS_MILLISEC2", 34149750u)]
        public unsafe void AHighResolutionAlarmIsStampedWithTheTimerTagsTimeInEachFormat(string format, uint timer)
        {
            // Each timer value reads 14:30:50.250 in its format (a count-down to midnight for the
            // DATE_WINDOWS ones; whole seconds since 1970 for SECONDS).
            Program.Param("HresTimeType", format);
            // Each format gets its own pair of tags: if its TIME value were 3, the value tag would
            // be 146 and the timer tag 147.
            int tag = 140 + 2 * (int)Enum.Parse(typeof(TIME), format);
            IAlarmEvaluator evaluator = null;
            var changes = new List<IAlarmEvaluator.StateChangedArgs>();
            evaluator = Program.Add("Breaker" + format, "hres", new Dictionary<string, string> { { "var", tag.ToString() }, { "timer", (tag + 1).ToString() } });
            evaluator.OnStateChanged += (sender, e) => changes.Add(e);
            Set(tag, 17, type: 0);                             // on and out of service: asks the timer
            Set(tag + 1, timer, type: 0);
            Assert.Equal(0x18, changes[0].State);
            Assert.Equal(6, evaluator.AlarmRuntime->iClass);   // the factory's class of the high-resolution evaluator
            uint on, onMs, off, offMs;
            AlmRuntimeGetTimes(evaluator.AlarmRuntime, &on, &onMs, &off, &offMs);
            // 52250 seconds is 14:30:50 within a day (14·3600 + 30·60 + 50), so the seconds agree
            // for every format. SECONDS carries no milliseconds, hence 0 there.
            Assert.Equal(52250u, on % 86400);
            Assert.Equal(format == "SECONDS" ? 0u : 250u, onMs);
        }

        [Fact]
        public void TheWorstQualityRanksCategoryThenTimestampQuality()
        {
            const ulong good = 0xC0, uncertain = 0x40, bad = 0x00;
            // Both argument orders appear, so the result does not depend on which side holds the
            // worse quality.
            Assert.Equal(bad, BatelviBexEvaluator.GetWorstQuality(good, bad));
            Assert.Equal(uncertain, BatelviBexEvaluator.GetWorstQuality(uncertain, good));
            // Within a category: bad access, bad scan, no scan, scan expired, clamped, NLC.
            Assert.Equal(good | 0x40000000, BatelviBexEvaluator.GetWorstQuality(good | 0x20000000, good | 0x40000000));
            Assert.Equal(good | 0x20000000, BatelviBexEvaluator.GetWorstQuality(good | 0x1D000000, good | 0x20000000));
            Assert.Equal(good | 0x1D000000, BatelviBexEvaluator.GetWorstQuality(good | 0x1C000000, good | 0x1D000000));
            Assert.Equal(good | 0x1E000000, BatelviBexEvaluator.GetWorstQuality(good | 0x1E000000, good | 0x1B000000));
            Assert.Equal(good | 0x1B000000, BatelviBexEvaluator.GetWorstQuality(good | 0x1F000000, good | 0x1B000000));
            Assert.Equal(good | 0x01000000, BatelviBexEvaluator.GetWorstQuality(good | 0x01000000, good | 0x02000000));
        }
    }
}
