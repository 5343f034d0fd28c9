// Plays BepInEx and the game for the plug-in, and no more: loads the plug-in as BepInEx does, fills
// the game's unlockables with a few plain suits and the pack's suits, as suit mods add them, makes
// one local player, then reads one player action a line from standard input and runs frames of
// 1/60 s between them. Actions:
//   suit NAME | walk SPEED FRAMES | crouch | stand | jump | land | look PITCH | pose BONE X Y Z
//   key j|k | chat open|close | rack PAGESIZE | print BONE | idle FRAMES
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using PritaRio;
using TooManySuits;
using UnityEngine;
using UnityEngine.InputSystem;

const float Frame = 1f / 60f;

// AddComponent wakes the plug-in at once, so anything it registers with ModelReplacementAPI while
// waking is already in RegisteredSuits when the pack is listed below.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// Set first: AddSuit appends to its unlockables list, and UnlockableSuit.SwitchSuitForPlayer looks
// suit names up through this instance.
StartOfRound.Instance = new StartOfRound();
List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
var suits = new List<UnlockableSuit>();
void AddSuit(string name)
{
    var suit = new GameObject(name).AddComponent<UnlockableSuit>();
    // The ID is the suit's index in unlockables, so the suit action and the rack printout both map
    // back to names through it; e.g. the four plain suits get 0 to 3 and the first pack suit 4.
    suit.syncedSuitID.Value = unlockables.Count;
    unlockables.Add(new UnlockableItem { unlockableName = name });
    suits.Add(suit);
}
foreach (string plain in new[] { "Orange suit", "Green suit", "Hazard suit", "Pajama suit" }) AddSuit(plain);
// Another mod's suit lands among the pack's, as suit mods load them.
List<string> pack = ModelReplacementAPI.RegisteredSuits.Keys.ToList();
// Purple suit follows the fourteenth pack suit, so after the four plain suits it sits at index 18,
// on the second rack page at 13 per page; a pack of fewer than 14 suits adds no Purple suit.
for (int i = 0; i < pack.Count; i++)
{
    AddSuit(pack[i]);
    if (i == 13) AddSuit("Purple suit");
}
var rack = new GameObject("Rack").AddComponent<PaginationController>();
rack.SetSuits(suits.ToArray());

var player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.thisController = player.gameObject.AddComponent<CharacterController>();
player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
// Parented to the player, so the pitch set by look is relative to the player's facing.
player.gameplayCamera.transform.parent = player.transform;
player.quickMenuManager = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
// Makes this player the local one that GameNetworkManager.Instance hands out.
GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = player };

Transform Bone(string name)
{
    // A destroyed or missing model tests false through Unity's bool conversion, so no replacement,
    // no model and no bone of that name all end in the ArgumentException that the loop reports as
    // skipped; the search includes the model's root and is case-sensitive.
    GameObject model = player.GetComponent<BodyReplacementBase>()?.replacementModel;
    return (model ? model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null)
        ?? throw new ArgumentException("no bone " + name);
}
// Invariant culture, so 0.5 is read with a dot whatever the machine's locale.
float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
void Run(int frames)
{
    for (int i = 0; i < frames; i++) Time.RunFrame(Frame);
}

string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces collapse, and rest rejoins the words with single spaces, so "suit  Hazard
    // suit" still finds "Hazard suit".
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string rest = string.Join(" ", words.Skip(1));
    Console.WriteLine("> " + line.Trim());
    try
    {
        switch (words[0])
        {
            case "suit":
                // Exact, case-sensitive match; the first suit of that name wins.
                int id = unlockables.FindIndex(u => u.unlockableName == rest);
                if (id < 0) throw new ArgumentException("no suit named " + rest);
                UnlockableSuit.SwitchSuitForPlayer(player, id);
                Run(1);
                break;
            case "walk":
                // Speed is per second; e.g. walk 3 60 moves 0.05 along the player's forward before
                // each of 60 frames, 3 units in all.
                float step = Number(words[1]) * Frame;
                for (int i = 0, frames = int.Parse(words[2]); i < frames; i++)
                {
                    player.transform.position += player.transform.rotation * Vector3.forward * step;
                    Run(1);
                }
                break;
            case "crouch":
            case "stand":
                player.isCrouching = words[0] == "crouch";
                Run(1);
                break;
            case "jump":
            case "land":
                // Only the flag flips; nothing moves the player up or down.
                player.thisController.isGrounded = words[0] == "land";
                Run(1);
                break;
            case "look":
                // Only pitch is set, on the camera's local X axis.
                player.gameplayCamera.transform.localEulerAngles = new Vector3(Number(words[1]), 0f, 0f);
                Run(1);
                break;
            case "pose":
                // Set before the frame, so that frame's updates run on the new pose.
                Bone(words[1]).localRotation = Quaternion.Euler(Number(words[2]), Number(words[3]), Number(words[4]));
                Run(1);
                break;
            case "key":
                (words[1] == "j" ? Keyboard.current.jKey : words[1] == "k" ? Keyboard.current.kKey : throw new ArgumentException("no key " + words[1])).wasPressedThisFrame = true;
                // The press lasts this one frame: RunFrame clears it when the frame ends.
                Run(1);
                break;
            case "chat":
                // Any word other than open closes the chat.
                player.isTypingChat = words[1] == "open";
                Run(1);
                break;
            case "rack":
                rack.SuitsPerPage = int.Parse(words[1]);
                // Each page is shown through DisplayCurrentPage and its suits printed by name;
                // e.g. with 23 suits and 10 per page, PageCount is (23 + 9) / 10 = 3 and the last
                // page holds 3 suits.
                for (rack.CurrentPage = 0; rack.CurrentPage < rack.PageCount; rack.CurrentPage++)
                {
                    rack.DisplayCurrentPage();
                    Console.WriteLine($"page {rack.CurrentPage + 1}: " + string.Join(", ", rack.Shown.Select(s => unlockables[s.syncedSuitID.Value].unlockableName)));
                }
                break;
            case "print":
                Transform bone = Bone(words[1]);
                // World position and Euler angles, each printed with three decimals.
                Console.WriteLine($"{bone.name}: position {bone.position}, rotation {bone.eulerAngles}");
                break;
            case "idle":
                Run(int.Parse(words[1]));
                break;
            default:
                Console.WriteLine("Unknown action, skipped: " + line);
                break;
        }
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
    {
        // Missing words, unparsable numbers and unknown names or keys skip only this line; other
        // exceptions are not caught here.
        Console.WriteLine("Skipped: " + e.Message);
    }
}
