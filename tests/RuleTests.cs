// The public rules that the jobs rest on: BeltRoutingPolicy, RouteModeMemory, RouteGeometry.
using System;
using Xunit;

namespace DrateMex.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// A value the tests treat as undefined; every rule below must handle it as Ramp.
        /// </summary>
        private const BeltRouteMode Undefined = (BeltRouteMode)7;

        /// <summary>
        /// The first row, a continued stage 1 with a previous frame and the same start, is the only
        /// row that is not new. A missing previous frame, a stage change in either direction, or a
        /// start change during stage 1 each count as new. A start change while hovering in both
        /// frames (last row) does not.
        /// </summary>
        [Theory]
        [InlineData(1, 1, true, false, false)]
        [InlineData(1, 1, false, false, true)]
        [InlineData(0, 1, true, false, true)]
        [InlineData(1, 0, true, false, true)]
        [InlineData(1, 1, true, true, true)]
        [InlineData(0, 0, true, true, false)]
        public void IsNewDrag(int stage, int previousStage, bool hasPrevious, bool startChanged, bool expected)
        {
            Assert.Equal(expected, BeltRoutingPolicy.IsNewDrag(stage, previousStage, hasPrevious, startChanged));
        }

        [Fact]
        public void IsUnlockedByFlagOrTech()
        {
            // Either the flag or the tech is enough on its own.
            Assert.False(BeltRoutingPolicy.IsUnlocked(false, false));
            Assert.True(BeltRoutingPolicy.IsUnlocked(true, false));
            Assert.True(BeltRoutingPolicy.IsUnlocked(false, true));
        }

        [Fact]
        public void ModesCycleAndUndefinedActsAsRamp()
        {
            // The order is Ramp, then VerticalThenHorizontal, then HorizontalThenVertical, then
            // Ramp again. The undefined value behaves as Ramp, so its next mode is
            // VerticalThenHorizontal. Only the undefined value and HorizontalThenVertical are
            // checked against the native vertical solver.
            Assert.Equal(BeltRouteMode.VerticalThenHorizontal, BeltRoutingPolicy.NextMode(BeltRouteMode.Ramp));
            Assert.Equal(BeltRouteMode.HorizontalThenVertical, BeltRoutingPolicy.NextMode(BeltRouteMode.VerticalThenHorizontal));
            Assert.Equal(BeltRouteMode.Ramp, BeltRoutingPolicy.NextMode(BeltRouteMode.HorizontalThenVertical));
            Assert.Equal(BeltRouteMode.VerticalThenHorizontal, BeltRoutingPolicy.NextMode(Undefined));
            Assert.Equal(BeltRouteMode.Ramp, BeltRoutingPolicy.Normalize(Undefined));
            Assert.False(BeltRoutingPolicy.UsesNativeVerticalSolver(Undefined));
            Assert.True(BeltRoutingPolicy.UsesNativeVerticalSolver(BeltRouteMode.HorizontalThenVertical));
        }

        [Fact]
        public void ModeIds()
        {
            // These ids appear in log lines such as "Belt route mode remembered: vertical-first".
            Assert.Equal("ramp", BeltRoutingPolicy.ModeId(BeltRouteMode.Ramp));
            Assert.Equal("vertical-first", BeltRoutingPolicy.ModeId(BeltRouteMode.VerticalThenHorizontal));
            Assert.Equal("horizontal-first", BeltRoutingPolicy.ModeId(BeltRouteMode.HorizontalThenVertical));
            Assert.Equal("ramp", BeltRoutingPolicy.ModeId(Undefined));
        }

        [Fact]
        public void MemoryStartsDragsFromLastCycledOrRememberedMode()
        {
            // An undefined starting mode begins drags as Ramp. Cycle returns the mode after the
            // one passed in, and later drags start from it. Remembering the undefined value brings
            // drags back to Ramp.
            var memory = new RouteModeMemory(Undefined);
            Assert.Equal(BeltRouteMode.Ramp, memory.StartDrag());
            Assert.Equal(BeltRouteMode.HorizontalThenVertical, memory.Cycle(BeltRouteMode.VerticalThenHorizontal));
            Assert.Equal(BeltRouteMode.HorizontalThenVertical, memory.StartDrag());
            memory.Remember(Undefined);
            Assert.Equal(BeltRouteMode.Ramp, memory.StartDrag());
        }

        [Fact]
        public void ReverseIntoCopiesTheFirstItemsBackwards()
        {
            var destination = new int[4];
            // Count 3 of a 4-item source copies 1, 2 and 3 in reverse into the first three slots,
            // leaves the fourth slot at 0 and returns 3.
            Assert.Equal(3, RouteGeometry.ReverseInto(new[] { 1, 2, 3, 4 }, 3, destination));
            Assert.Equal(new[] { 3, 2, 1, 0 }, destination);
        }

        [Fact]
        public void ReverseIntoRejectsBadArguments()
        {
            // Null arrays throw ArgumentNullException. The out-of-range rows reject a count of 1,
            // a count above the source's length, and a count above the destination's length.
            Assert.Throws<ArgumentNullException>(() => RouteGeometry.ReverseInto<int>(null, 2, new int[2]));
            Assert.Throws<ArgumentNullException>(() => RouteGeometry.ReverseInto(new int[2], 2, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => RouteGeometry.ReverseInto(new int[3], 1, new int[3]));
            Assert.Throws<ArgumentOutOfRangeException>(() => RouteGeometry.ReverseInto(new int[2], 3, new int[3]));
            Assert.Throws<ArgumentOutOfRangeException>(() => RouteGeometry.ReverseInto(new int[3], 3, new int[2]));
        }
    }
}
