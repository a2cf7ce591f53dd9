// Loads the plug-in once for the whole run as the loader does, and drives the stand-in game.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using DrateMex;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrateMex.Tests
{
    /// <summary>
    /// CountOne makes the altered sample report a single point, CountOverArray reports one more
    /// point than its array holds, and Throws raises an exception instead of returning.
    /// </summary>
    public enum SamplerFault { None, CountOne, CountOverArray, Throws }

    internal static class Host
    {
        /// <summary>
        /// Begin is at height 200; End lies 6 units across at height about 203.09, the square root
        /// of 36 plus 41209.
        /// </summary>
        public static readonly Vector3 Begin = new Vector3(0, 200, 0);
        public static readonly Vector3 End = new Vector3(6, 203, 0);
        /// <summary>
        /// Receives both the stub logger's lines and the stub tip's lines once the console is
        /// redirected.
        /// </summary>
        public static readonly StringWriter Output = new StringWriter();
        public static readonly BaseUnityPlugin Plugin;
        public static readonly string StartupOutput;
        public static readonly string StartupConfig;
        /// <summary>Makes the reversed sample (the call that does not begin at Begin) fail in this way.</summary>
        public static SamplerFault Fault;

        /// <summary>
        /// A static constructor runs once, before the first use of Host, so every test shares this
        /// one plug-in, its config file and the captured output; the tests run one at a time.
        /// </summary>
        static Host()
        {
            // Relative BepInEx paths then land beside the test binaries, and deleting the old
            // folder makes Awake bind every setting from its default.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            // Redirected before Awake so that the startup log line is captured.
            Console.SetOut(Output);
            Type type = typeof(BeltRoutingPolicy).Assembly.GetTypes()
                .Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);
            StartupOutput = TakeOutput();
            StartupConfig = ConfigText;
            // The fault patch is added after startup so the startup output is unaffected; the
            // postfix sees every SnapLineNonAlloc call, including those made by Native.
            new Harmony("tests.sampler-fault").Patch(
                AccessTools.Method(typeof(PlanetAuxData), "SnapLineNonAlloc"),
                postfix: new HarmonyMethod(typeof(Host), nameof(FaultPostfix)));
        }

        public static string ConfigText
        {
            get { return File.ReadAllText(Plugin.Config.ConfigFilePath); }
        }

        public static string TakeOutput()
        {
            string text = Output.ToString();
            // Clearing the builder makes each call return only the text written since the previous
            // call.
            Output.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>Edits the config file as a player would, then reloads it.</summary>
        public static void Set(string key, string value)
        {
            string path = Plugin.Config.ConfigFilePath;
            // The key is used as a regex pattern as it stands, and everything after "key = " up to
            // the end of that line is replaced; when the key is absent the file is left unchanged
            // before the reload.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), key + " = .*", key + " = " + value));
            Plugin.Config.Reload();
        }

        /// <summary>The route the game's sampler gives on its own, outside any preview.</summary>
        public static Vector3[] Native(bool forceVertical, int length = 64, Vector3? end = null)
        {
            // A length below 64 lets a test mirror a tool whose pathPoints array was shrunk.
            var snaps = new Vector3[length];
            float slope = 0f;
            int count = new PlanetAuxData().SnapLineNonAlloc(Begin, end ?? End, 0, true, true, snaps,
                                                             forceVertical, ref slope, false);
            return snaps.Take(count).ToArray();
        }

        private static void FaultPostfix(Vector3 begin, Vector3[] snaps, ref int __result)
        {
            // Calls that start at Begin, namely Native and the tool's forward sample, pass through
            // untouched.
            if (Fault == SamplerFault.None || begin.Equals(Begin)) return;
            if (Fault == SamplerFault.Throws) throw new InvalidOperationException("changed sampler");
            // With a 64-slot array, CountOverArray reports 65.
            __result = Fault == SamplerFault.CountOne ? 1 : snaps.Length + 1;
        }
    }

    /// <summary>One stand-in path tool, wired as the player's, opened on creation.</summary>
    internal sealed class Game
    {
        public readonly BuildTool_Path Tool = new BuildTool_Path { handPrefabDesc = new PrefabDesc { isBelt = true } };
        public Vector3 End = Host.End;

        /// <summary>
        /// Only the flag is set; no tech is unlocked.
        /// </summary>
        public Game(bool unlocked = true)
        {
            Tool.controller = new PlayerController { actionBuild = new PlayerAction_Build { pathTool = Tool } };
            GameMain.mainPlayer = new Player { controller = Tool.controller };
            GameMain.history = new GameHistoryData { beltVerticalConstruction = unlocked };
            Tool._OnOpen();
            // Drops what opening the tool printed, so tests see only later output.
            Host.TakeOutput();
        }

        public Vector3[] Points
        {
            get { return Tool.pathPoints.Take(Tool.pathPointCount).ToArray(); }
        }

        public Vector3[] Drag(int start = 0)
        {
            // Stage 1 marks a drag, and the new frame number lets per-frame logic treat this as a
            // fresh frame.
            Tool.controller.cmd.stage = 1;
            Tool.beginPos = Host.Begin;
            Tool.endPos = End;
            Tool.startObjectId = start;
            Time.frameCount++;
            Tool.DeterminePreviews();
            return Points;
        }

        public void Hover()
        {
            Tool.controller.cmd.stage = 0;
            Time.frameCount++;
            Tool.DeterminePreviews();
        }

        /// <summary>A frame in which the height key is pressed; true when the key reached the game.</summary>
        public bool Tab()
        {
            Time.frameCount++;
            bool reached = PressKey();
            // The key is pressed and released before the preview in the same frame.
            Tool.DeterminePreviews();
            return reached;
        }

        public bool PressKey()
        {
            VFInput.heightKeyPressed = true;
            bool reached = VFInput._switchBeltsPathForHeight;
            VFInput.heightKeyPressed = false;
            return reached;
        }
    }
}
