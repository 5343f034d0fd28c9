/*
 * Checks plug-in start-up and suit wearing. Awake registers 28 distinct suits with
 * ModelReplacementAPI, logs each one, and sets the bundle folder beside the plug-in's assembly.
 * Wearing a suit gives a clone parented to the player, whose scripts depend on the suit. A missing
 * bundle is logged, and the bundle loads on a later Wear once the file is in place.
 */
using System.IO;
using System.Linq;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace PritaRio.Tests;

public class StartTests
{
    [Fact]
    public void AwakeRegistersEverySuitWithItsTypeAndFindsTheBundlesBesideThePlugin()
    {
        using var world = new World();
        // Distinct makes a duplicated suit name lower the count.
        Assert.Equal(28, Plugin.Suits.Select(s => s.Suit).Distinct().Count());
        foreach (var (suit, impl) in Plugin.Suits)
        {
            Assert.Equal(impl, ModelReplacementAPI.RegisteredSuits[suit]);
            Assert.Contains($"Registered {suit} -> {impl.Name}", world.Log.ToString());
        }
        Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "bundles"), Plugin.BundleDir);
    }

    [Fact]
    public void WearingASuitGivesACopyOfItsPrefabWithItsScripts()
    {
        using var world = new World();
        GameObject jotaro = world.Wear("Jotaro Kujo");
        Assert.Equal("Jotaro(Clone)", jotaro.name);
        Assert.Same(world.Player.transform, jotaro.transform.parent);
        Assert.NotSame(Bundles.LoadPrefab("Jotaro"), jotaro);
        Assert.NotNull(jotaro.GetComponent<HalfBoneDriver>());
        Assert.NotNull(jotaro.GetComponent<PaletteSwap>());
        Assert.Null(jotaro.GetComponent<DogDriver>());

        GameObject iggy = world.Wear("Iggy");
        // Unity's bool conversion is false for a destroyed object, so switching to Iggy destroyed
        // Jotaro's model.
        Assert.False(jotaro);
        Assert.NotNull(iggy.GetComponent<DogDriver>());
        Assert.NotNull(iggy.GetComponent<HalfBoneDriver>());
    }

    [Fact]
    public void AMissingBundleLogsItsErrorAndLoadsOnceTheFileIsThere()
    {
        using var world = new World();
        // Without cloth settings TempBundles leaves the folder empty.
        string dir = world.TempBundles();
        Assert.Null(world.Wear("Anubis"));
        Assert.Contains("Could not load bundle " + Path.Combine(dir, "anubis"), world.Log.ToString());

        // The file is added without restarting the plug-in, so the earlier failure is not kept and
        // the next Wear loads it.
        File.Copy(Path.Combine(World.Bundles, "anubis"), Path.Combine(dir, "anubis"));
        Assert.Equal("Anubis(Clone)", world.Wear("Anubis").name);
    }
}
