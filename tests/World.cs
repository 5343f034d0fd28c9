using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using Xunit;

// The engine stand-in's state is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PritaRio.Tests;

/// <summary>The host's part for one test: the plug-in started as BepInEx starts it, the game with
/// a local player, and the log captured.</summary>
public sealed class World : IDisposable
{
    public static readonly string Bundles = Path.Combine(AppContext.BaseDirectory, "bundles");

    public readonly StringWriter Log = new StringWriter();
    public readonly PlayerControllerB Player;
    private readonly TextWriter console = Console.Out;
    private readonly List<PlayerControllerB> players = new List<PlayerControllerB>();
    private string temp;

    public World()
    {
        Console.SetOut(Log);
        new GameObject("BepInEx").AddComponent<Plugin>();
        StartOfRound.Instance = new StartOfRound();
        Player = NewPlayer();
        GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = Player };
    }

    public PlayerControllerB NewPlayer()
    {
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.thisController = player.gameObject.AddComponent<CharacterController>();
        player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        player.gameplayCamera.transform.parent = player.transform;
        player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();
        players.Add(player);
        return player;
    }

    /// <summary>Puts on the suit as the game does; returns the player's replacement model.</summary>
    public GameObject Wear(string suit, PlayerControllerB player = null)
    {
        player ??= Player;
        List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
        unlockables.Add(new UnlockableItem { unlockableName = suit });
        UnlockableSuit.SwitchSuitForPlayer(player, unlockables.Count - 1);
        return player.GetComponent<BodyReplacementBase>()?.replacementModel;
    }

    public Transform Bone(string name) =>
        Player.GetComponent<BodyReplacementBase>().replacementModel.GetComponentsInChildren<Transform>().First(t => t.name == name);

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Time.RunFrame(1f / 60f);
    }

    public void Walk(float speed, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Player.transform.position += Vector3.forward * (speed / 60f);
            Frames(1);
        }
    }

    public static void Press(KeyControl key)
    {
        key.wasPressedThisFrame = true;
        Frames(1);
    }

    /// <summary>Points the plug-in at an empty bundles folder, or at one with Jotaro's bundle and
    /// these cloth settings.</summary>
    public string TempBundles(string cloth = null)
    {
        temp = Directory.CreateTempSubdirectory().FullName;
        if (cloth != null)
        {
            File.Copy(Path.Combine(Bundles, "jotaro"), Path.Combine(temp, "jotaro"));
            File.WriteAllText(Path.Combine(temp, "jotaro.cloth.json"), cloth);
        }
        Plugin.BundleDir = temp;
        return temp;
    }

    public void Dispose()
    {
        players.ForEach(p => UnityEngine.Object.Destroy(p.gameObject));
        Plugin.BundleDir = Bundles;
        if (temp != null) Directory.Delete(temp, true);
        Console.SetOut(console);
    }
}
