/*
 * Defines the three belt route modes and the pure rules around them: when routing is unlocked,
 * when a preview starts a new drag, how modes cycle, and which identifier each mode logs under.
 * RouteModeMemory holds the mode each new drag starts from. Normalize folds undefined enum values
 * to Ramp before any other decision, so NextMode, UsesNativeVerticalSolver, ModeId and
 * RouteModeMemory all treat such values as Ramp.
 */
using System;

namespace DrateMex
{
    public enum BeltRouteMode
    {
        Ramp = 0,
        VerticalThenHorizontal = 1,
        HorizontalThenVertical = 2,
    }

    public static class BeltRoutingPolicy
    {
        public const int SlopeLimitTechId = 1711;
        public const BeltRouteMode InitialRememberedMode = BeltRouteMode.Ramp;

        public static bool IsUnlocked(bool savedVerticalFlag, bool techUnlocked)
        {
            return savedVerticalFlag || techUnlocked;
        }

        /// <summary>
        /// Example: previous stage 1, current stage 1 and the same start object gives false, so the
        /// drag continues. A first call, a switch into stage 0 or stage 1, or a changed start
        /// object while in stage 1 gives true.
        /// </summary>
        public static bool IsNewDrag(int commandStage,
                                     int previousStage,
                                     bool hasPrevious,
                                     bool startChanged)
        {
            if (!hasPrevious) return true;
            if (commandStage == 0 && previousStage != 0) return true;
            if (commandStage == 1 && previousStage != 1) return true;
            return commandStage == 1 && startChanged;
        }

        public static BeltRouteMode Normalize(BeltRouteMode mode)
        {
            return Enum.IsDefined(typeof(BeltRouteMode), mode)
                ? mode
                : BeltRouteMode.Ramp;
        }

        /// <summary>
        /// Cycles Ramp, then VerticalThenHorizontal, then HorizontalThenVertical, then back to
        /// Ramp. An undefined value such as 7 normalizes to Ramp and so yields
        /// VerticalThenHorizontal.
        /// </summary>
        public static BeltRouteMode NextMode(BeltRouteMode mode)
        {
            switch (Normalize(mode))
            {
                case BeltRouteMode.Ramp:
                    return BeltRouteMode.VerticalThenHorizontal;
                case BeltRouteMode.VerticalThenHorizontal:
                    return BeltRouteMode.HorizontalThenVertical;
                default:
                    return BeltRouteMode.Ramp;
            }
        }

        public static bool UsesNativeVerticalSolver(BeltRouteMode mode)
        {
            return Normalize(mode) != BeltRouteMode.Ramp;
        }

        public static string ModeId(BeltRouteMode mode)
        {
            switch (Normalize(mode))
            {
                case BeltRouteMode.VerticalThenHorizontal:
                    return "vertical-first";
                case BeltRouteMode.HorizontalThenVertical:
                    return "horizontal-first";
                default:
                    return "ramp";
            }
        }
    }

    public sealed class RouteModeMemory
    {
        public BeltRouteMode Remembered { get; private set; }

        public RouteModeMemory(BeltRouteMode initial)
        {
            Remembered = BeltRoutingPolicy.Normalize(initial);
        }

        public BeltRouteMode StartDrag()
        {
            return Remembered;
        }

        /// <summary>
        /// Stores the successor as the remembered mode, so the next StartDrag begins from the mode
        /// last cycled to; NextMode normalizes current itself.
        /// </summary>
        public BeltRouteMode Cycle(BeltRouteMode current)
        {
            BeltRouteMode next = BeltRoutingPolicy.NextMode(current);
            Remembered = next;
            return next;
        }

        public void Remember(BeltRouteMode mode)
        {
            Remembered = BeltRoutingPolicy.Normalize(mode);
        }
    }
}
