/*
 * Does the part of the mod loader and the game, and no more: finds the class marked [BepInPlugin]
 * in the plug-in's assembly, creates it and calls Awake as the loader does, then runs each command
 * read from standard input as one frame of the stand-in game and prints what the game would show.
 * The commands are listed in README.md; quit calls OnDestroy.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using DrateMex;
using UnityEngine;

const string Usage = "usage: unlock flag | unlock tech <id> | hold belt | hold other | open | close | hover"
    + " | drag <bx> <by> <bz> <ex> <ey> <ez> [start <id>] [cast <id>] | tab | build | reload | quit";

// Single throws unless exactly one type in the plug-in's assembly carries BepInPlugin.
Type pluginType = typeof(BeltRoutingPolicy).Assembly.GetTypes()
    .Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (BaseUnityPlugin)Activator.CreateInstance(pluginType);
// Awake runs here, before GameMain.mainPlayer and GameMain.history are assigned below.
CallPlugin("Awake");

var tool = new BuildTool_Path { handPrefabDesc = new PrefabDesc() };
// The tool and GameMain.mainPlayer share one PlayerController, so a stage set through
// tool.controller is the player's stage too.
tool.controller = new PlayerController { actionBuild = new PlayerAction_Build { pathTool = tool } };
GameMain.mainPlayer = new Player { controller = tool.controller };
GameMain.history = new GameHistoryData();
// Tracks whether _OnOpen or _OnClose was called last; previews are computed only while it is true.
bool open = false;

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    // Declared outside the switch because the when clause of the tech case parses into it.
    int id = 0;
    bool tab = false;
    switch (words[0])
    {
        case "unlock" when words.Length == 2 && words[1] == "flag":
            GameMain.history.beltVerticalConstruction = true;
            break;
        case "unlock" when words.Length == 3 && words[1] == "tech" && int.TryParse(words[2], out id):
            GameMain.history.unlockedTechs.Add(id);
            break;
        case "hold" when words.Length == 2 && (words[1] == "belt" || words[1] == "other"):
            tool.handPrefabDesc.isBelt = words[1] == "belt";
            break;
        case "open":
            tool._OnOpen();
            open = true;
            break;
        case "close":
            tool._OnClose();
            open = false;
            break;
        case "hover":
            tool.controller.cmd.stage = 0;
            break;
        // Drag both checks and applies the words; when it returns false the case does not match
        // and control reaches default, which prints the usage.
        case "drag" when Drag(words):
            break;
        case "tab":
            tab = true;
            break;
        case "build":
            tool.CreatePrebuilds();
            break;
        case "reload":
            plugin.Config.Reload();
            break;
        default:
            Console.WriteLine(Usage);
            // Skips the frame advance and the printout, so a bad command is not a frame.
            continue;
    }

    Time.frameCount++;
    if (tab)
    {
        // The key is held only while the property is read once, then released, so the preview
        // below sees it unpressed; the printed value is what the getter returned with the key
        // down.
        VFInput.heightKeyPressed = true;
        Console.WriteLine("height key reached the game: " + VFInput._switchBeltsPathForHeight);
        VFInput.heightKeyPressed = false;
    }
    if (open) tool.DeterminePreviews();
    // Only the first pathPointCount entries are valid; the array keeps its fixed length.
    Console.WriteLine("frame " + Time.frameCount + ": forceVertical=" + tool.forceVertical + ", "
                      + tool.pathPointCount + " points "
                      + string.Join(" ", tool.pathPoints.Take(tool.pathPointCount)));
}
CallPlugin("OnDestroy");

void CallPlugin(string name)
{
    // Only non-public instance methods match these flags.
    pluginType.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
}

bool Drag(string[] words)
{
    var numbers = new float[6];
    int start = 0, cast = 0, id;
    // Six coordinates make 7 words, and each optional pair adds two, so a valid count is odd:
    // "drag 0 200 0 6 203 0 start 5" has 9 words.
    if (words.Length < 7 || words.Length % 2 == 0) return false;
    for (int i = 0; i < 6; i++)
    {
        // The invariant culture makes "0.5" parse the same under every locale.
        if (!float.TryParse(words[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
            return false;
    }
    // A repeated keyword keeps its last id; an unknown keyword rejects the whole command.
    for (int i = 7; i < words.Length; i += 2)
    {
        if (!int.TryParse(words[i + 1], out id)) return false;
        if (words[i] == "start") start = id;
        else if (words[i] == "cast") cast = id;
        else return false;
    }
    // Nothing is assigned until every word has parsed, so a rejected drag leaves the previous drag
    // state as it was.
    tool.controller.cmd.stage = 1;
    tool.beginPos = new Vector3(numbers[0], numbers[1], numbers[2]);
    tool.endPos = new Vector3(numbers[3], numbers[4], numbers[5]);
    tool.startObjectId = start;
    tool.castObjectId = cast;
    return true;
}
