/*
 * Checks the coat's cloth simulation on the worn Jotaro model: it swings while the player walks
 * and settles back, follows a bone posed in LateUpdate, is pushed clear of a posed thigh, and
 * copes with bad or partial settings. Each test builds a fresh World, wears the suit and runs two
 * frames before taking a rest position. Tip positions are compared in the model's local space, so
 * the player's own travel never counts as swing. The settings tests call TempBundles before Wear,
 * so the suit is put on with those settings.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace PritaRio.Tests;

public class ClothTests
{
    [Fact]
    public void TheCoatSwingsWhileWalkingAndSettlesBackAtRest()
    {
        using var world = new World();
        GameObject model = world.Wear("Jotaro Kujo");
        Transform tip = world.Bone("coat_l_03");
        World.Frames(2);
        // Measured in model space because walking moves the whole player, which would shift any
        // world position.
        Vector3 rest = model.transform.InverseTransformPoint(tip.position);
        // At 3 units per second and 1/60 s a frame, each of the 40 frames moves the player 0.05, 2
        // units in all.
        world.Walk(3f, 40);
        Assert.True(Vector3.Distance(rest, model.transform.InverseTransformPoint(tip.position)) > 0.03f);
        // 300 frames is five simulated seconds standing still, after which the tip must be within
        // 5 mm of rest.
        World.Frames(300);
        Assert.True(Vector3.Distance(rest, model.transform.InverseTransformPoint(tip.position)) < 0.005f);
    }

    [Fact]
    public void TheCoatFollowsItsAnimatedPose()
    {
        using var world = new World();
        GameObject model = world.Wear("Jotaro Kujo");
        Transform root = world.Bone("coat_l_01"), tip = world.Bone("coat_l_03");
        World.Frames(2);
        Vector3 rest = model.transform.InverseTransformPoint(tip.position);
        // Animation's LateUpdate sets the coat root to 30 degrees on every frame, so the cloth
        // must follow a pose that is rewritten each frame.
        model.AddComponent<Animation>().bone = root;
        World.Frames(120);
        // Swung 30 degrees, the tip of the 0.6 m tail moves about 0.3 from rest.
        Assert.True(Vector3.Distance(rest, model.transform.InverseTransformPoint(tip.position)) > 0.08f);
    }

    /// <summary>Writes a bone's pose each frame after Update and before the cloth reads it, as an
    /// animator does.</summary>
    private class Animation : MonoBehaviour
    {
        public Transform bone;

        private void LateUpdate() => bone.localRotation = Quaternion.Euler(30f, 0f, 0f);
    }

    [Fact]
    public void AThighPosedIntoTheCoatPushesTheTailOutOfItsCapsule()
    {
        using var world = new World();
        world.Wear("Jotaro Kujo");
        World.Frames(2);
        Transform thigh = world.Bone("thigh_l"), calf = world.Bone("calf_l"), tail = world.Bone("coat_l_02");
        // Swung back 40 degrees, the thigh's capsule (radius 0.08, the tail's 0.03) passes 0.078 from
        // the tail's rest place.
        thigh.localRotation = Quaternion.Euler(40f, 0f, 0f);
        World.Frames(10);
        Vector3 axis = calf.position - thigh.position;
        // Projects the tail onto the thigh-to-calf segment, clamped to 0..1 so the closest point
        // stays between the two joints.
        Vector3 closest = thigh.position + axis * Mathf.Clamp01(Vector3.Dot(tail.position - thigh.position, axis) / axis.sqrMagnitude);
        // The two radii add to 0.11, so a tail left at its rest place (0.078) fails, and one
        // pushed out passes the 0.1 bound.
        Assert.True(Vector3.Distance(tail.position, closest) > 0.1f);
    }

    [Fact]
    public void SettingsThatAreNotJsonAreLoggedAndAddNoCloth()
    {
        using var world = new World();
        world.TempBundles("not json");
        // Wear still returns the model; only the cloth component is absent.
        Assert.Null(world.Wear("Jotaro Kujo").GetComponent<ClothPhysics>());
        Assert.Contains("Bad cloth settings", world.Log.ToString());
    }

    [Fact]
    public void AChainNamingABoneTheModelLacksIsSkippedWhileTheOthersRun()
    {
        using var world = new World();
        // Renaming coat_r_02 to a bone the model lacks breaks only the chain that starts at
        // coat_r_01, so one chain is left running and the component stays enabled.
        world.TempBundles(File.ReadAllText(Path.Combine(World.Bundles, "jotaro.cloth.json")).Replace("\"coat_r_02\"", "\"coat_x_02\""));
        GameObject model = world.Wear("Jotaro Kujo");
        Assert.Contains("Cloth chain coat_r_01 on Jotaro(Clone): missing bones, skipped", world.Log.ToString());
        Assert.Contains("Cloth on Jotaro(Clone): 1 chains", world.Log.ToString());
        Assert.True(model.GetComponent<ClothPhysics>().enabled);
    }
}
