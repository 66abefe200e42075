// The host's part: sets up the stand-in game, creates the plugin as the loader does, sends it Awake,
// then runs one engine frame (Update, OnGUI) after each command read from standard input.
using System;
using System.Globalization;
using System.Linq;
using PermanentCombo;
using Reptile;
using UnityEngine;

// Keeps float.Parse of arguments and the status line on a dot decimal separator, whatever the
// machine's locale.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var progress = new StageProgress();
Core.Instance = new Core { SaveManager = new SaveManager { CurrentSaveSlot = new SaveSlot { stageProgress = progress } } };
var player = new Player();
var world = new WorldHandler { currentPlayer = player };
WorldHandler.instance = world;

var plugin = new PermanentComboPlugin();
// Sent once, before the first command, so the plugin is set up before any trick is played.
plugin.SendMessage("Awake");
bool loaded = true;

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case "trick":
                player.DoTrick(float.Parse(words[1]));
                break;
            case "wait":
                float seconds = float.Parse(words[1]);
                // For example, "wait 0.5" moves unscaled time by 0.5 and takes 0.5 off the
                // player's timeout. Once the timeout reaches 0 with a combo running, the game
                // lands it.
                Time.unscaledTime += seconds;
                player.RunComboTimeOut(seconds);
                break;
            case "press":
                Input.KeysDown.Add(Enum.Parse<KeyCode>(words[1]));
                break;
            // A challenge command with any other second word matches no case and is reported as
            // unknown. One with no second word throws and is reported as an error.
            case "challenge" when words[1] == "start":
                world.currentEncounter = new Encounter();
                break;
            case "challenge" when words[1] == "end":
                world.currentEncounter = null;
                break;
            case "set":
                // The section and key must be ones the plugin bound; otherwise the indexer throws
                // and the error is printed.
                plugin.Config["Permanent Combo", words[1]].SetSerializedValue(words[2]);
                break;
            case "status":
                Console.WriteLine("score {0} combo {1} x {2} timeout {3} record {4}", player.score,
                    player.baseScore, player.scoreMultiplier, player.comboTimeOut, progress.highestCombo);
                break;
            case "unload":
                // OnDestroy goes out at most once, and no frames reach the plugin after it.
                if (loaded)
                    plugin.SendMessage("OnDestroy");
                loaded = false;
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("error in '" + line + "': " + e.Message);
    }
    // A frame follows every line, including unknown or failed ones.
    if (loaded)
    {
        plugin.SendMessage("Update");
        plugin.SendMessage("OnGUI");
    }
    // A pressed key counts for exactly one frame.
    Input.KeysDown.Clear();
}
