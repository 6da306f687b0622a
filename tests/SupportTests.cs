/*
 * Tests of src/Support: the analog ramp and its conversions, the byte/string copies and the hex dump.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Each wait here is bounded at 20 seconds, so a ramp that never reaches its level fails the
    /// test instead of hanging it.
    /// </summary>
    public class SupportTests
    {
        [Fact]
        public void analogRaiseHeldLowerReleasedRampAndUpdateAreReported()
        {
            ConcurrentQueue<ushort> __reported = new();
            using SOLNOTECAnalog __analog = new() { startTimer = 1, incrementTimer = 1 };
            // Every level the analog takes is reported, both the steps of a held ramp and a level
            // set with updateAnalog.
            __analog.onAnalog += __reported.Enqueue;

            // Held, it steps one percent at a time up to Max, 100% as 65535, and stops there.
            __analog.Raise(true);
            Assert.True(SpinWait.SpinUntil(() => __reported.Contains((ushort)65535), 20000));
            // Pairs each report with the next one, so the steps must rise strictly, with no repeat
            // and no drop.
            Assert.True(__reported.Zip(__reported.Skip(1)).All(p => p.First < p.Second));

            // Released at once, only the first step is taken: a held clock meanwhile takes 100.
            __reported.Clear();
            // A longer start delay leaves time for the release before the held repeat begins.
            __analog.startTimer = 50;
            __analog.Lower(true);
            __analog.Lower(false);
            using SOLNOTECAnalog __clock = new() { startTimer = 1, incrementTimer = 1 };
            // A second analog that ramps over its whole range serves as the clock: by the time it
            // reaches 65535, a held lower would have taken many steps.
            __clock.Raise(true);
            Assert.True(SpinWait.SpinUntil(() => __clock.uShortValue == 65535, 20000));
            // Only one step down is taken, from 100% to 99%, which ToCrestron gives as 65142.
            Assert.Equal(new ushort[] { 65142 }, __reported);

            // Ramp moves to an exact raw level. From 65142 the reports are 65141 and then 65140,
            // so here it moves one unit at a time.
            __analog.Ramp(65140);
            Assert.True(SpinWait.SpinUntil(() => __reported.Contains((ushort)65140), 20000));
            Assert.Equal(new ushort[] { 65142, 65141, 65140 }, __reported);

            // A level set from outside, 50%, is stepped from there: Raise makes it 51%.
            __analog.updateAnalog(32900);
            // updateAnalog reports the new level at once.
            Assert.Equal((ushort)32900, __reported.Last());
            __analog.Raise(true);
            __analog.Raise(false);
            // The step is taken from the level set, as FromCrestron(32900) gives 50, and the next
            // level is reported as 33558.
            Assert.Equal((ushort)33558, __reported.Last());
        }

        [Fact]
        public void analogConversionsAtTheirEnds()
        {
            // ToCrestron clamps anything below 0 to 0, and FromCrestron maps the raw levels tested
            // back to 100, 99 and 50.
            Assert.Equal(0, SOLNOTECAnalog.ToCrestron(-1));
            Assert.Equal(32900, SOLNOTECAnalog.ToCrestron(50));
            Assert.Equal(65142, SOLNOTECAnalog.ToCrestron(99));
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(100));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
            Assert.Equal(99, SOLNOTECAnalog.FromCrestron(65142));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32900));
            // Scale maps linearly, turning 5 of 0..10 into 50 of 0..100. With an empty input
            // range, 3..3, it returns the output minimum, 7.
            Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
            Assert.Equal(7, SOLNOTECAnalog.Scale(5, 3, 3, 7, 9));

            SOLNOTECAnalog __analog = new();
            // IncrementCrestron and DecrementCrestron add or subtract one and stay within 0..100.
            Assert.Equal(100, __analog.IncrementCrestron(99));
            Assert.Equal(100, __analog.IncrementCrestron(100));
            Assert.Equal(0, __analog.DecrementCrestron(1));
            Assert.Equal(0, __analog.DecrementCrestron(0));
        }

        [Fact]
        public void copyConvertsOneCharacterPerByteAndExpandsValidEscapes()
        {
            // Each byte becomes the character with the same code, so 0xFF becomes U+00FF.
            // StringToBytes keeps the low byte of each character, so U+0141 becomes 0x41.
            Assert.Equal("A\u00ff", SOLNOTECCopy.BytesToString(new byte[] { 0x41, 0xFF }));
            Assert.Equal(new byte[] { 0x41, 0xFF }, SOLNOTECCopy.StringToBytes("\u0141\u00ff"));
            // A null input gives an empty string or an empty array.
            Assert.Equal(string.Empty, SOLNOTECCopy.BytesToString(null));
            Assert.Empty(SOLNOTECCopy.StringToBytes(null));

            // Each \x followed by two hex digits becomes that character code: 0x32 is '2', 0x4A is
            // 'J', and 0x06 is kept as code 6.
            Assert.Equal("2J\x06", SOLNOTECCopy.ToBinaryString("\\x32\\x4A\\x06"));
            // An escape with a non-hex digit or with fewer than two digits is left as written.
            Assert.Equal("\\xG1 \\x4", SOLNOTECCopy.ToBinaryString("\\xG1 \\x4"));
        }

        [Fact]
        public void dumpPairsBytesAfterTheLeaderAndBreaksAfterTwenty()
        {
            // The leader comes first with no space after it, then each byte as two upper-case hex
            // digits separated by spaces. Null bytes give the leader alone.
            Assert.Equal("Rx:01 AB", SOLNOTECDump.Hex("Rx:", new byte[] { 0x01, 0xAB }));
            Assert.Equal("Rx:", SOLNOTECDump.Hex("Rx:", (byte[])null));
            // The string form dumps the character codes, and a null leader adds nothing.
            Assert.Equal("41 42", SOLNOTECDump.Hex(null, "AB"));
            // After twenty bytes a newline starts the next row, with no space before it.
            Assert.Equal(string.Join(" ", Enumerable.Repeat("00", 20)) + "\n00", SOLNOTECDump.Hex("", new byte[21]));
        }
    }
}
