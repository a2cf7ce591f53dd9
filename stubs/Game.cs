/*
 * Plain stand-ins for the game's own types that the plug-in and the host program use. The game is
 * not rebuilt: there is no world, no building and no UI, only the fields the plug-in reads and a
 * path sampler that computes points from its input. Methods that the plug-in patches are not
 * inlined, so that no caller skips the patch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static Player mainPlayer;
    public static GameHistoryData history;
}

public class Player
{
    public PlayerController controller;
}

public class PlayerController
{
    public CommandState cmd;
    public PlayerAction_Build actionBuild;
}

public struct CommandState
{
    /// <summary>0 while choosing the start, 1 while dragging from the start to the end.</summary>
    public int stage;
}

public class PlayerAction_Build
{
    public BuildTool_Path pathTool;
}

public class PrefabDesc
{
    public bool isBelt;
}

public class GameHistoryData
{
    public bool beltVerticalConstruction;
    public readonly HashSet<int> unlockedTechs = new HashSet<int>();

    public bool TechUnlocked(int techId)
    {
        return unlockedTechs.Contains(techId);
    }
}

public class BuildTool_Path
{
    public PlayerController controller;
    public PrefabDesc handPrefabDesc;
    public bool forceVertical;
    public int startObjectId;
    public int castObjectId;
    public Vector3 beginPos;
    public Vector3 endPos;
    public PlanetAuxData planetAux = new PlanetAuxData();
    public Vector3[] pathPoints = new Vector3[64];
    public int pathPointCount;

    /// <summary>The stand-in world holds no built objects, so no id names a belt.</summary>
    public bool ObjectIsBelt(int objId)
    {
        return false;
    }

    /// <summary>Samples the route from beginPos to endPos and keeps the points and their count.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeterminePreviews()
    {
        float maxGridSlope = 0f;
        pathPointCount = planetAux.SnapLineNonAlloc(beginPos, endPos, 0, true, true, pathPoints,
                                                    forceVertical, ref maxGridSlope, false);
    }

    /// <summary>No world to build in: the stand-in only marks the end of a segment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePrebuilds()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose()
    {
    }
}

public class PlanetAuxData
{
    /// <summary>
    /// Writes points from begin to end into snaps, about one a unit of length, and returns how many
    /// it wrote, never more than snaps.Length. Without forceVertical the route is a straight ramp;
    /// with it, the route first rises or drops at begin to the end's height (the distance from the
    /// origin), then runs level to end. path, geodesic, begin_flat, maxGridSlope and useOldPath are
    /// not modelled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int SnapLineNonAlloc(Vector3 begin, Vector3 end, int path, bool geodesic, bool begin_flat,
                                Vector3[] snaps, bool forceVertical, ref float maxGridSlope,
                                bool useOldPath)
    {
        float beginHeight = begin.magnitude;
        Vector3 corner = forceVertical && beginHeight > 0 ? begin * (end.magnitude / beginHeight) : begin;
        int count = 0;
        if (snaps.Length > 0) snaps[count++] = begin;
        AddLeg(snaps, ref count, begin, corner, false);
        AddLeg(snaps, ref count, corner, end, forceVertical);
        return count;
    }

    private static void AddLeg(Vector3[] snaps, ref int count, Vector3 from, Vector3 to, bool level)
    {
        int steps = (int)Math.Ceiling((to - from).magnitude);
        for (int i = 1; i <= steps && count < snaps.Length; i++)
        {
            Vector3 point = i == steps ? to : from + (to - from) * ((float)i / steps);
            snaps[count++] = level && point.magnitude > 0 ? point * (to.magnitude / point.magnitude) : point;
        }
    }
}

public static class VFInput
{
    /// <summary>Set by the host program in a frame in which the height-switch key is pressed.</summary>
    public static bool heightKeyPressed;

    public static bool _switchBeltsPathForHeight
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return heightKeyPressed; }
    }
}

public static class UIRealtimeTip
{
    public static void Popup(string text, bool sound, int delay)
    {
        Console.WriteLine("[Tip] " + text);
    }
}
