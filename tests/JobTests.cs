// One test a job of shared/PROJECT.md, through the loaded plug-in and the patched stand-in game.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DrateMex.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Checks that the route starts at Begin and ends at End, that its second point already
        /// sits at Begin's height to two decimals (a level run first), and that the second-to-last
        /// point is more than half a unit below End's height (the rise comes last).
        /// </summary>
        private static void AssertHorizontalThenVertical(Vector3[] points)
        {
            Assert.Equal(Host.Begin, points[0]);
            Assert.Equal(Host.End, points[points.Length - 1]);
            Assert.Equal(Host.Begin.magnitude, points[1].magnitude, 2);
            Assert.True(points[points.Length - 2].magnitude < Host.End.magnitude - 0.5f);
        }

        [Fact]
        public void LoadBindsSettingsAndLogs()
        {
            // Startup must log the version and the remembered mode and write both settings with
            // their defaults.
            Assert.Contains("[Info:DrateMex] DrateMex 3.1.0 loaded. RememberedMode=Ramp", Host.StartupOutput);
            Assert.Contains("RememberedMode = Ramp", Host.StartupConfig);
            Assert.Contains("VerboseLogging = False", Host.StartupConfig);
        }

        [Fact]
        public void RoutingStaysOffUntilUnlocked()
        {
            // The config file is shared by all tests, so each test sets the mode it needs before
            // creating its game.
            Host.Set("RememberedMode", "VerticalThenHorizontal");
            var game = new Game(unlocked: false);
            // While locked, the drag keeps the native ramp, forceVertical stays false, the key
            // reaches the game, and the remembered mode is not cycled.
            Assert.Equal(Host.Native(false), game.Drag());
            Assert.False(game.Tool.forceVertical);
            Assert.True(game.Tab());
            Assert.Contains("RememberedMode = VerticalThenHorizontal", Host.ConfigText);

            // Adding the tech unlocks routing; Hover drops the stage to 0, so the next Drag counts
            // as a new drag and picks up the remembered vertical-first mode.
            GameMain.history.unlockedTechs.Add(BeltRoutingPolicy.SlopeLimitTechId);
            game.Hover();
            Assert.Equal(Host.Native(true), game.Drag());
        }

        [Theory]
        [InlineData("Ramp", false)]
        [InlineData("VerticalThenHorizontal", true)]
        public void DragFollowsRememberedMode(string mode, bool risesFirst)
        {
            Host.Set("RememberedMode", mode);
            var game = new Game();
            Assert.Equal(Host.Native(risesFirst), game.Drag());
            Assert.Equal(risesFirst, game.Tool.forceVertical);
        }

        [Fact]
        public void HorizontalThenVerticalRunsLevelFirstAndRisesLast()
        {
            Host.Set("RememberedMode", "HorizontalThenVertical");
            var game = new Game();
            // The mode still sets forceVertical, but the points differ from the native
            // vertical-first route.
            AssertHorizontalThenVertical(game.Drag());
            Assert.True(game.Tool.forceVertical);
        }

        /// <summary>
        /// The first row has no fault: a short drag to a 0.6-unit offset at height about 200.80
        /// into a 3-slot array, where the native route is exactly begin, corner and end. The other
        /// rows break the reversed sample three ways; every row must still produce the native
        /// vertical-first route for the same array and end.
        /// </summary>
        [Theory]
        [InlineData(3, 0.6f, 200.8f, SamplerFault.None)]
        [InlineData(64, 6f, 203f, SamplerFault.CountOne)]
        [InlineData(64, 6f, 203f, SamplerFault.CountOverArray)]
        [InlineData(64, 6f, 203f, SamplerFault.Throws)]
        public void HorizontalThenVerticalFallsBackToNative(int snaps, float endX, float endY, SamplerFault fault)
        {
            Host.Set("RememberedMode", "HorizontalThenVertical");
            var game = new Game { End = new Vector3(endX, endY, 0) };
            game.Tool.pathPoints = new Vector3[snaps];
            Host.Fault = fault;
            try
            {
                Assert.Equal(Host.Native(true, snaps, game.End), game.Drag());
            }
            finally
            {
                // Host is static, so the fault is cleared even when the assertion fails.
                Host.Fault = SamplerFault.None;
            }
        }

        [Fact]
        public void HeightKeyCyclesDuringBeltDragOnly()
        {
            Host.Set("RememberedMode", "Ramp");
            var game = new Game();
            game.Drag();
            // During a belt drag the key is taken by the plug-in: it does not reach the game, the
            // preview becomes vertical-first in the same frame, and the cycled mode is saved,
            // logged and shown as a tip.
            Assert.False(game.Tab());
            Assert.Equal(Host.Native(true), game.Points);
            Assert.Contains("RememberedMode = VerticalThenHorizontal", Host.ConfigText);
            string output = Host.TakeOutput();
            Assert.Contains("[Info:DrateMex] Belt route mode remembered: vertical-first", output);
            Assert.Contains("[Tip] 传送带：先升降，后水平（已记住） / Belt: vertical then horizontal (remembered)", output);

            // While hovering, the key reaches the game and the saved mode stays unchanged.
            game.Hover();
            Assert.True(game.Tab());
            Assert.Contains("RememberedMode = VerticalThenHorizontal", Host.ConfigText);
        }

        [Fact]
        public void HeightKeyCyclesOncePerFrame()
        {
            Host.Set("RememberedMode", "Ramp");
            var game = new Game();
            game.Drag();
            // Three presses and two previews within one frame cycle only once, from Ramp to
            // VerticalThenHorizontal; the Tab in the next frame cycles again.
            Time.frameCount++;
            game.PressKey();
            game.PressKey();
            game.Tool.DeterminePreviews();
            game.PressKey();
            game.Tool.DeterminePreviews();
            Assert.Contains("RememberedMode = VerticalThenHorizontal", Host.ConfigText);

            game.Tab();
            Assert.Contains("RememberedMode = HorizontalThenVertical", Host.ConfigText);
        }

        [Fact]
        public void ConfigEditAppliesToNextDrag()
        {
            Host.Set("RememberedMode", "VerticalThenHorizontal");
            var game = new Game();
            // Editing the config mid-drag leaves the current drag from object 1 vertical-first;
            // starting again from object 2 counts as a new drag and takes HorizontalThenVertical.
            game.Drag(start: 1);
            Host.Set("RememberedMode", "HorizontalThenVertical");
            Assert.Equal(Host.Native(true), game.Drag(start: 1));
            AssertHorizontalThenVertical(game.Drag(start: 2));

            // "Sideways" names no mode, so parsing falls back to the default, Ramp, and the next
            // new drag is the native ramp.
            Host.Set("RememberedMode", "Sideways");
            game.Hover();
            Assert.Equal(Host.Native(false), game.Drag(start: 2));
        }

        [Fact]
        public void SegmentEndAndToolCloseRestoreForceVertical()
        {
            Host.Set("RememberedMode", "Ramp");
            var game = new Game();
            // Set to true first so the test can show that ending a segment and closing the tool
            // bring back the value the tool held before the drag.
            game.Tool.forceVertical = true;
            game.Drag();
            Assert.False(game.Tool.forceVertical);
            game.Tool.CreatePrebuilds();
            Assert.True(game.Tool.forceVertical);
            game.Drag();
            Assert.False(game.Tool.forceVertical);
            game.Tool._OnClose();
            Assert.True(game.Tool.forceVertical);
        }

        [Fact]
        public void VerboseLoggingShowsDebugLinesAndOneCompatibilityWarning()
        {
            Host.Set("RememberedMode", "HorizontalThenVertical");
            var game = new Game();
            game.Drag();
            // With VerboseLogging at its default, False, no debug line is written.
            Assert.DoesNotContain("Horizontal-last", Host.TakeOutput());

            Host.Set("VerboseLogging", "true");
            try
            {
                game.Drag();
                // The reversed sample runs from End to Begin: 1 start point, plus 4 for the 3.09
                // drop, plus 6 for the roughly 5.91-unit level run at height 200, gives 11.
                Assert.Contains("[Info:DrateMex] Horizontal-last native reverse sample: 11 points, rise=3.09",
                                Host.TakeOutput());
                // With the controller gone, each of the two previews must log the guard line,
                // while the API warning must appear only once.
                game.Tool.controller = null;
                game.Tool.DeterminePreviews();
                game.Tool.DeterminePreviews();
                string output = Host.TakeOutput();
                Assert.Single(Regex.Matches(output, "Warning:DrateMex.*may have changed the belt build API"));
                Assert.Equal(2, Regex.Matches(output, "Compatibility guard while trying to update belt preview state").Count);
            }
            finally
            {
                // Restored in finally because the config file outlives this test.
                Host.Set("VerboseLogging", "false");
            }
        }
    }
}
