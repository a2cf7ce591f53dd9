/*
 * Hooks the game's path build tool with Harmony so that, once vertical belts are unlocked, each
 * belt drag follows one of three route modes. DeterminePreviews runs between BeforePreview and
 * AfterPreview, and only inside that window does the SnapLineNonAlloc prefix change native
 * sampling: it forces vertical sampling for non-ramp modes, and for horizontal-then-vertical it
 * samples the route backwards and flips it. During a drag the height-switch key is swallowed and
 * becomes a cycle request, which the next preview consumes; the new mode is then saved to config
 * and to RouteModeMemory. CreatePrebuilds, tool open and tool close release the selection and
 * restore the tool's forceVertical field.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DrateMex
{
    /// <summary>
    /// Static log wrapper that can be called before Init; until then every call is silently dropped
    /// through the null-conditional source.
    /// </summary>
    internal static class Log
    {
        private static BepInEx.Logging.ManualLogSource source;
        internal static bool Verbose;

        internal static void Init(BepInEx.Logging.ManualLogSource logger)
        {
            source = logger;
        }

        internal static void Info(object message)
        {
            source?.LogInfo(message);
        }

        internal static void Warning(object message)
        {
            source?.LogWarning(message);
        }

        internal static void Error(object message)
        {
            source?.LogError(message);
        }

        /// <summary>
        /// Debug output goes through LogInfo only while Verbose is set, and Plugin keeps Verbose in
        /// sync with the VerboseLogging setting.
        /// </summary>
        internal static void Debug(object message)
        {
            if (Verbose) source?.LogInfo(message);
        }
    }

    public sealed class ModConfig
    {
        public ConfigEntry<BeltRouteMode> RememberedMode;
        public ConfigEntry<bool> VerboseLogging;

        public void Bind(ConfigFile config)
        {
            // BeltRouteSession writes this entry on every cycle. Any change raises SettingChanged,
            // which Plugin forwards to the session's mode memory.
            RememberedMode = config.Bind(
                "General",
                "RememberedMode",
                BeltRouteMode.Ramp,
                new ConfigDescription(
                    "The route used for every new belt drag. Tab during a drag cycles " +
                    "Ramp, VerticalThenHorizontal and HorizontalThenVertical and immediately " +
                    "saves the selected mode here. The initial default is Ramp. " +
                    "Direct edits apply to the next drag, not the drag currently being previewed. " +
                    "Allowed values: Ramp, VerticalThenHorizontal, HorizontalThenVertical. " +
                    "Invalid values fall back to Ramp."));
            VerboseLogging = config.Bind(
                "Diagnostics",
                "VerboseLogging",
                false,
                "Write detailed routing and compatibility diagnostics to BepInEx/LogOutput.log.");
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "io.github.meltalix.dratemex";
        public const string Name = "DrateMex";
        public const string Version = "3.1.0";

        internal static ModConfig Config;
        private Harmony harmony;
        private static bool compatibilityWarned;

        /// <summary>
        /// Logging and config are set up before PatchAll because the patched methods read Log and
        /// Plugin.Config once the game calls them.
        /// </summary>
        private void Awake()
        {
            Log.Init(Logger);
            Config = new ModConfig();
            Config.Bind(base.Config);
            Log.Verbose = Config.VerboseLogging.Value;
            Config.VerboseLogging.SettingChanged += OnVerboseLoggingChanged;
            Config.RememberedMode.SettingChanged += OnRememberedModeChanged;
            harmony = new Harmony(Guid);
            // A patching failure is logged and swallowed, so loading continues and the game keeps
            // its own belt construction.
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo(Name + " " + Version +
                               " loaded. RememberedMode=" + Config.RememberedMode.Value +
                               ", initial default=" + BeltRoutingPolicy.InitialRememberedMode +
                               ", tech=" + BeltRoutingPolicy.SlopeLimitTechId);
            }
            catch (Exception ex)
            {
                Logger.LogError("Some belt routing patches could not be applied. " +
                                "Vanilla belt construction remains available. " + ex);
            }
        }

        private static void OnVerboseLoggingChanged(object sender, EventArgs e)
        {
            Log.Verbose = Config.VerboseLogging.Value;
        }

        /// <summary>
        /// Fires for manual config edits and also for the mod's own writes in RememberSelectedMode;
        /// in the latter case it stores the same mode again.
        /// </summary>
        private static void OnRememberedModeChanged(object sender, EventArgs e)
        {
            BeltRouteSession.OnConfiguredModeChanged(Config.RememberedMode.Value);
        }

        /// <summary>
        /// Restores the tool's native field before unpatching; any exception during shutdown is
        /// ignored.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                Config.VerboseLogging.SettingChanged -= OnVerboseLoggingChanged;
                BeltRouteSession.ResetTool();
                harmony?.UnpatchAll(Guid);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every failure is logged at debug level, but the warning appears only once per process
        /// because compatibilityWarned is static and never cleared.
        /// </summary>
        internal static void ReportCompatibility(string operation, Exception ex)
        {
            Log.Debug("Compatibility guard while trying to " + operation + ": " + ex);
            if (compatibilityWarned) return;
            compatibilityWarned = true;
            Log.Warning("This game version may have changed the belt build API. " +
                        "Vanilla routing was retained for the affected operation (" + operation +
                        "). Please update the mod or attach BepInEx/LogOutput.log to an issue.");
        }
    }

    public static class RouteGeometry
    {
        /// <summary>
        /// Copies the first count items of source into destination in reverse order, so [a, b, c]
        /// with count 3 becomes [c, b, a]. Source and destination must be different arrays: done in
        /// place, later reads would see items that were already overwritten.
        /// </summary>
        public static int ReverseInto<T>(T[] source, int count, T[] destination)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (destination == null) throw new ArgumentNullException("destination");
            if (count < 2 || count > source.Length || count > destination.Length)
                throw new ArgumentOutOfRangeException("count");
            for (int i = 0; i < count; i++)
                destination[i] = source[count - 1 - i];
            return count;
        }
    }

    /// <summary>
    /// Static state shared by the Harmony patches for the one active path tool. It holds the
    /// captured tool and its original forceVertical, the per-drag selected mode, the preview
    /// nesting depth and per-frame cycle bookkeeping. ResetTool clears all of it.
    /// </summary>
    internal static class BeltRouteSession
    {
        private static BuildTool_Path currentTool;
        /// <summary>
        /// lastStage and lastStartObject keep the previous preview's values so IsNewDrag can detect
        /// a new drag; observed stays false until the first preview after a reset.
        /// </summary>
        private static int lastStage = -1;
        private static bool hasNativeOriginal;
        private static bool originalForceVertical;
        private static bool observed;
        private static int lastStartObject;
        /// <summary>
        /// Counts nested DeterminePreviews calls; the sampler patch acts only while this is above
        /// zero.
        /// </summary>
        private static int determineDepth;
        private static bool dragActive;
        private static bool hasSelection;
        private static BeltRouteMode selectedMode = BeltRouteMode.Ramp;
        private static RouteModeMemory memory;
        /// <summary>
        /// True while forceVertical on the current tool holds a value derived from the mode rather
        /// than the captured original.
        /// </summary>
        private static bool hasAppliedNative;
        /// <summary>
        /// cycleRequestFrame is the frame that last queued a cycle and cycleConsumedFrame the frame
        /// that last ran one; together they limit cycling to once per frame.
        /// </summary>
        private static int cycleRequestFrame = -1;
        private static int cycleConsumedFrame = -1;
        private static bool cyclePending;
        /// <summary>
        /// Set on the current thread while the reversed native sample runs, so the sampler prefix
        /// lets that inner call through untouched.
        /// </summary>
        [ThreadStatic] internal static bool NativeReverseCall;

        private static BuildTool_Path InputTool
        {
            get
            {
                try
                {
                    // Prefers the player's live path tool and falls back to the last captured tool
                    // if that chain is null or throws.
                    return GameMain.mainPlayer?.controller?.actionBuild?.pathTool ?? currentTool;
                }
                catch
                {
                    return currentTool;
                }
            }
        }

        private static bool IsBeltTool(BuildTool_Path tool)
        {
            // A belt drag counts only in stage 1, with a belt in hand and routing unlocked; any
            // exception while reading game state means no drag.
            try
            {
                return tool != null
                    && tool.controller != null
                    && tool.controller.cmd.stage == 1
                    && tool.handPrefabDesc != null
                    && tool.handPrefabDesc.isBelt
                    && Progression.IsUnlocked();
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsDragActive
        {
            get { return IsBeltTool(InputTool); }
        }

        /// <summary>
        /// When previews switch to a different tool instance, the old instance gets its original
        /// forceVertical back before the new one is captured. The snapshot is taken only while no
        /// original is held, so a value later written by ApplyNativeField is never mistaken for the
        /// original.
        /// </summary>
        private static void CaptureTool(BuildTool_Path tool)
        {
            if (tool == null) return;
            if (currentTool != null
                && !ReferenceEquals(currentTool, tool)
                && hasNativeOriginal)
            {
                RestoreNativeField();
                hasNativeOriginal = false;
            }

            currentTool = tool;
            if (!hasNativeOriginal)
            {
                originalForceVertical = tool.forceVertical;
                hasNativeOriginal = true;
            }
        }

        /// <summary>
        /// Clears hasAppliedNative even when there is no tool or snapshot, so callers can treat the
        /// field as released.
        /// </summary>
        private static void RestoreNativeField()
        {
            if (currentTool != null && hasNativeOriginal)
            {
                try { currentTool.forceVertical = originalForceVertical; }
                catch { }
            }
            hasAppliedNative = false;
        }

        private static void ClearActiveSelection()
        {
            hasSelection = false;
            selectedMode = BeltRouteMode.Ramp;
            hasAppliedNative = false;
        }

        /// <summary>
        /// Puts the native field back only if a mode changed it, then forgets the per-drag mode.
        /// </summary>
        private static void ReleaseActiveSelection()
        {
            if (hasAppliedNative) RestoreNativeField();
            ClearActiveSelection();
        }

        internal static void OnConfiguredModeChanged(BeltRouteMode mode)
        {
            Memory.Remember(mode);
        }

        /// <summary>
        /// Full reset for tool open, tool close and plugin destroy. The native field is restored
        /// before currentTool is cleared, because RestoreNativeField needs the tool.
        /// </summary>
        internal static void ResetTool()
        {
            RestoreNativeField();
            determineDepth = 0;
            dragActive = false;
            observed = false;
            lastStage = -1;
            lastStartObject = 0;
            cycleRequestFrame = -1;
            cycleConsumedFrame = -1;
            cyclePending = false;
            ClearActiveSelection();
            currentTool = null;
            hasNativeOriginal = false;
        }

        /// <summary>
        /// Created lazily from the configured mode, or from InitialRememberedMode if the config is
        /// not bound yet; after that it changes only through Cycle and Remember.
        /// </summary>
        private static RouteModeMemory Memory
        {
            get
            {
                if (memory == null)
                {
                    memory = new RouteModeMemory(
                        Plugin.Config != null
                            ? Plugin.Config.RememberedMode.Value
                            : BeltRoutingPolicy.InitialRememberedMode);
                }
                return memory;
            }
        }

        internal static void BeforePreview(BuildTool_Path tool, int stage, bool belt)
        {
            // Paired with AfterPreview in the postfix; a non-zero depth marks the window in which
            // the sampler patch may change routing.
            determineDepth++;
            CaptureTool(tool);

            int startObject = tool.startObjectId;
            // A new drag restores the field and drops the old selection, so the mode is read again
            // from memory below.
            if (BeltRoutingPolicy.IsNewDrag(
                    stage, lastStage, observed, startObject != lastStartObject))
            {
                if (hasAppliedNative) RestoreNativeField();
                ClearActiveSelection();
            }

            dragActive = belt && stage == 1 && Progression.IsUnlocked();
            // Outside a belt drag, queued key presses are discarded so they cannot cycle a later
            // drag.
            if (!dragActive)
            {
                ReleaseActiveSelection();
                cyclePending = false;
            }
            else
            {
                // Example: if memory holds HorizontalThenVertical, a fresh drag starts in that
                // mode without any key press.
                if (!hasSelection)
                {
                    selectedMode = Memory.StartDrag();
                    hasSelection = true;
                }

                // Runs a cycle queued by RequestCycle. The frame check keeps a second preview in
                // the same frame from cycling again.
                if (cyclePending && cycleConsumedFrame != Time.frameCount)
                {
                    cyclePending = false;
                    cycleConsumedFrame = Time.frameCount;
                    CycleFromCurrentSelection();
                }

                // Reapplied on every preview so the tool's field keeps matching the selected mode.
                ApplyNativeField(tool, selectedMode);
            }

            // Recorded for the next call's IsNewDrag comparison.
            lastStage = stage;
            lastStartObject = startObject;
            observed = true;
        }

        internal static void AfterPreview()
        {
            if (determineDepth > 0) determineDepth--;
        }

        private static void ApplyNativeField(BuildTool_Path tool, BeltRouteMode mode)
        {
            tool.forceVertical = mode != BeltRouteMode.Ramp;
            hasAppliedNative = true;
        }

        /// <summary>
        /// Queues a cycle for the next preview and returns whether a belt drag is active. Repeated
        /// calls in one frame queue only one cycle, and once a cycle has run in a frame, further
        /// calls in that frame are accepted but ignored.
        /// </summary>
        internal static bool RequestCycle()
        {
            if (!IsDragActive) return false;

            int frame = Time.frameCount;
            if (cycleConsumedFrame == frame) return true;

            if (cycleRequestFrame != frame)
            {
                cycleRequestFrame = frame;
                cyclePending = true;
            }
            return true;
        }

        /// <summary>
        /// After prebuilds are created the segment is finished. The next segment starts again from
        /// memory, which already holds any mode cycled during this one.
        /// </summary>
        internal static void SegmentCompleted()
        {
            ReleaseActiveSelection();
            cyclePending = false;
        }

        /// <summary>
        /// Clearing pressed hides the key from the game's own height switch, so during a belt drag
        /// the key only cycles route modes.
        /// </summary>
        internal static void HandleNativeHeightKey(ref bool pressed)
        {
            if (!pressed || !IsDragActive) return;

            pressed = false;
            RequestCycle();
        }

        /// <summary>
        /// Advances the mode, saves it to memory and config, applies it to the tool and shows a
        /// tip. Popup failures are ignored, so the cycle still takes effect.
        /// </summary>
        private static void CycleFromCurrentSelection()
        {
            if (!hasSelection)
            {
                selectedMode = Memory.StartDrag();
                hasSelection = true;
            }

            selectedMode = Memory.Cycle(selectedMode);
            RememberSelectedMode();
            if (currentTool != null) ApplyNativeField(currentTool, selectedMode);
            Log.Info("Belt route mode remembered: " + BeltRoutingPolicy.ModeId(selectedMode));
            try { UIRealtimeTip.Popup(ModeText(selectedMode), true, 0); }
            catch { }
        }

        /// <summary>
        /// Setting the value raises SettingChanged, which calls OnConfiguredModeChanged with the
        /// same mode; write errors are logged only at debug level.
        /// </summary>
        private static void RememberSelectedMode()
        {
            if (Plugin.Config == null) return;
            try
            {
                Plugin.Config.RememberedMode.Value = selectedMode;
            }
            catch (Exception ex)
            {
                Log.Debug("Could not persist remembered belt mode: " + ex.Message);
            }
        }

        /// <summary>
        /// Text for the popup tip; Normalize makes undefined values show the ramp text.
        /// </summary>
        internal static string ModeText(BeltRouteMode mode)
        {
            switch (BeltRoutingPolicy.Normalize(mode))
            {
                case BeltRouteMode.VerticalThenHorizontal:
                    return "传送带：先升降，后水平（已记住） / Belt: vertical then horizontal (remembered)";
                case BeltRouteMode.HorizontalThenVertical:
                    return "传送带：先水平，后升降（已记住） / Belt: horizontal then vertical (remembered)";
                default:
                    return "传送带：斜坡（已记住） / Belt: ramp (remembered)";
            }
        }

        /// <summary>
        /// The mode is always written out. The result is true only inside a preview, during a belt
        /// drag with a selection, and not while the mod's own reversed sample runs.
        /// </summary>
        internal static bool TryGetSamplerMode(out BeltRouteMode mode)
        {
            mode = selectedMode;
            return !NativeReverseCall && determineDepth > 0 && dragActive && hasSelection;
        }

        /// <summary>
        /// The reversed sample begins at the drag's end, so its begin_flat comes from the tool's
        /// cast object. It is true when there is no cast object (id 0 or less) or the cast object
        /// is a belt. A missing tool or a read error also gives true.
        /// </summary>
        internal static bool GetReverseBeginFlat()
        {
            if (currentTool == null) return true;
            try
            {
                int castObjectId = currentTool.castObjectId;
                return castObjectId <= 0 || currentTool.ObjectIsBelt(castObjectId);
            }
            catch
            {
                return true;
            }
        }
    }

    internal static class Progression
    {
        /// <summary>
        /// Routing counts as unlocked when the saved vertical-construction flag is set or the tech
        /// is unlocked; a missing history or any exception counts as locked.
        /// </summary>
        internal static bool IsUnlocked()
        {
            try
            {
                GameHistoryData history = GameMain.history;
                if (history == null) return false;
                if (history.beltVerticalConstruction) return true;
                try { return history.TechUnlocked(BeltRoutingPolicy.SlopeLimitTechId); }
                catch { return false; }
            }
            catch
            {
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(BuildTool_Path), "DeterminePreviews")]
    internal static class VerticalBeltPreviewPatch
    {
        /// <summary>
        /// Returns void, so DeterminePreviews runs either way. A failure in BeforePreview is
        /// reported, and the depth is stepped back here.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(BuildTool_Path __instance)
        {
            try
            {
                int stage = __instance.controller.cmd.stage;
                bool belt = __instance.handPrefabDesc != null
                    && __instance.handPrefabDesc.isBelt;
                BeltRouteSession.BeforePreview(__instance, stage, belt);
            }
            catch (Exception ex)
            {
                BeltRouteSession.AfterPreview();
                Plugin.ReportCompatibility("update belt preview state", ex);
            }
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            BeltRouteSession.AfterPreview();
        }
    }

    [HarmonyPatch(typeof(BuildTool_Path), "CreatePrebuilds")]
    internal static class VerticalBeltSegmentPatch
    {
        /// <summary>
        /// Runs after CreatePrebuilds returns and ends the per-segment selection.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            BeltRouteSession.SegmentCompleted();
        }
    }

    [HarmonyPatch(typeof(VFInput), "_switchBeltsPathForHeight", MethodType.Getter)]
    internal static class VerticalBeltTabPatch
    {
        /// <summary>
        /// Only a true key result is examined; HandleNativeHeightKey may turn it to false during a
        /// belt drag.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            try
            {
                if (__result) BeltRouteSession.HandleNativeHeightKey(ref __result);
            }
            catch (Exception ex)
            {
                Plugin.ReportCompatibility("cycle belt route mode", ex);
            }
        }
    }

    [HarmonyPatch(typeof(PlanetAuxData), "SnapLineNonAlloc")]
    internal static class VerticalBeltSamplerPatch
    {
        /// <summary>
        /// Per-thread scratch array for the reversed sample; it is reused, and replaced only when
        /// it is shorter than snaps.
        /// </summary>
        [ThreadStatic] private static Vector3[] reverseBuffer;

        /// <summary>
        /// Returning true lets the native SnapLineNonAlloc run with the possibly updated
        /// forceVertical. Returning false replaces it with the points and count written by
        /// TryHorizontalLast.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlanetAuxData __instance,
                                   Vector3 begin,
                                   Vector3 end,
                                   int path,
                                   bool geodesic,
                                   bool begin_flat,
                                   Vector3[] snaps,
                                   ref bool forceVertical,
                                   ref float maxGridSlope,
                                   bool useOldPath,
                                   ref int __result)
        {
            // The mod's own reversed call must reach the native sampler unchanged.
            if (BeltRouteSession.NativeReverseCall) return true;

            try
            {
                BeltRouteMode mode;
                if (!BeltRouteSession.TryGetSamplerMode(out mode)) return true;

                // Ramp clears the flag; VerticalThenHorizontal needs nothing beyond native
                // forced-vertical sampling.
                forceVertical = mode != BeltRouteMode.Ramp;
                if (mode != BeltRouteMode.HorizontalThenVertical) return true;

                return TryHorizontalLast(
                    __instance, begin, end, path, geodesic, snaps,
                    ref maxGridSlope, useOldPath, ref __result);
            }
            catch (Exception ex)
            {
                // On error the native sampler still runs, with forceVertical set to true.
                Plugin.ReportCompatibility("sample horizontal-last belt route", ex);
                forceVertical = true;
                return true;
            }
        }

        /// <summary>
        /// Samples from end to begin with forceVertical true, then flips the points, so the part
        /// the native sampler places first ends up last. Any failure restores maxGridSlope and
        /// falls back to the forward native route.
        /// </summary>
        private static bool TryHorizontalLast(PlanetAuxData aux,
                                              Vector3 begin,
                                              Vector3 end,
                                              int path,
                                              bool geodesic,
                                              Vector3[] snaps,
                                              ref float maxGridSlope,
                                              bool useOldPath,
                                              ref int result)
        {
            // Snap arrays shorter than 4 points are left to the native sampler.
            if (snaps == null || snaps.Length < 4) return true;
            if (reverseBuffer == null || reverseBuffer.Length < snaps.Length)
                reverseBuffer = new Vector3[snaps.Length];

            // Saved so that a failed or rejected reversed sample leaves maxGridSlope as the caller
            // passed it.
            float initialMax = maxGridSlope;
            int count;
            try
            {
                // Set before the nested call so the prefix passes it through; the finally block
                // clears it even if the call throws.
                BeltRouteSession.NativeReverseCall = true;
                count = aux.SnapLineNonAlloc(end, begin, path, geodesic,
                                             BeltRouteSession.GetReverseBeginFlat(),
                                             reverseBuffer, true, ref maxGridSlope,
                                             useOldPath);
            }
            catch (Exception ex)
            {
                Log.Debug("Reversed native belt sampling failed; using forward native route: " +
                          ex.Message);
                maxGridSlope = initialMax;
                return true;
            }
            finally
            {
                BeltRouteSession.NativeReverseCall = false;
            }

            // A count above snaps.Length would not fit after reversal, and ReverseInto rejects
            // fewer than 2 points.
            if (count < 2 || count > snaps.Length)
            {
                maxGridSlope = initialMax;
                return true;
            }

            // Example: reversed samples [E, m, B] with count 3 become [B, m, E] in snaps, and the
            // endpoints are then pinned to the exact begin and end.
            RouteGeometry.ReverseInto(reverseBuffer, count, snaps);
            snaps[0] = begin;
            snaps[count - 1] = end;
            result = count;
            Log.Debug("Horizontal-last native reverse sample: " + count +
                      " points, rise=" + (end.magnitude - begin.magnitude).ToString("0.00"));
            // Skips the native call; result carries the point count.
            return false;
        }
    }

    /// <summary>
    /// Opening or closing the path tool clears all session state, so no selection or field override
    /// outlasts the tool.
    /// </summary>
    [HarmonyPatch(typeof(BuildTool_Path), "_OnOpen")]
    internal static class VerticalBeltOpenPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            BeltRouteSession.ResetTool();
        }
    }

    [HarmonyPatch(typeof(BuildTool_Path), "_OnClose")]
    internal static class VerticalBeltClosePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            BeltRouteSession.ResetTool();
        }
    }
}
