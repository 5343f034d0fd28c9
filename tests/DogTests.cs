/*
 * Checks Iggy's four-legged driver: walking trots diagonal legs in step, crouching lowers the
 * pelvis, and a jump of more than three units in one frame returns every leg to its rest rotation.
 * Standing wears Iggy and runs five frames before reading rest rotations, so every test compares
 * against the settled pose. Swing turns a bone's change from rest into signed degrees.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PritaRio.Tests;

public class DogTests
{
    /// <summary>
    /// Three bones for each of the four legs, all checked after the jump.
    /// </summary>
    private static readonly string[] Legs =
        { "upperarm_l", "lowerarm_l", "hand_l", "upperarm_r", "lowerarm_r", "hand_r", "thigh_l", "calf_l", "foot_l", "thigh_r", "calf_r", "foot_r" };

    // Iggy worn and standing; the bones' rotations at rest.
    private static (Transform[], Quaternion[]) Standing(World world, params string[] bones)
    {
        world.Wear("Iggy");
        World.Frames(5);
        Transform[] t = bones.Select(world.Bone).ToArray();
        return (t, t.Select(b => b.rotation).ToArray());
    }

    // Signed degrees from rest about the axis the legs swing on.
    private static float Swing(Quaternion rest, Quaternion now)
    {
        // The world-space turn from the rest rotation to the current one.
        Quaternion turn = now * Quaternion.Inverse(rest);
        // Quaternion.Angle has no sign, so the sign of x gives the direction about X and the sign
        // of w cancels the q/-q ambiguity: 20 degrees about +X gives +20, about -X gives -20.
        return Quaternion.Angle(rest, now) * Math.Sign(turn.x) * Math.Sign(turn.w);
    }

    [Fact]
    public void WalkingTrotsDiagonalLegsTogetherAndOppositeTheOthers()
    {
        using var world = new World();
        var (uppers, rest) = Standing(world, "upperarm_l", "upperarm_r", "thigh_r");
        float widest = 0f;
        for (int frame = 0; frame < 40; frame++)
        {
            world.Walk(2f, 1);
            float frontLeft = Swing(rest[0], uppers[0].rotation);
            // Front left (index 0) and rear right thigh (index 2) must match within 0.1 degree.
            Assert.Equal(frontLeft, Swing(rest[2], uppers[2].rotation), 0.1);
            // Front right swings the same amount the other way.
            Assert.Equal(-frontLeft, Swing(rest[1], uppers[1].rotation), 0.1);
            widest = Math.Max(widest, Math.Abs(frontLeft));
        }
        // Without this, legs that never moved would pass the checks above with every swing at
        // zero.
        Assert.True(widest > 15f);
    }

    [Fact]
    public void CrouchingLowersThePelvis()
    {
        using var world = new World();
        var (pelvis, _) = Standing(world, "pelvis");
        float standing = pelvis[0].position.y;
        world.Player.isCrouching = true;
        World.Frames(30);
        Assert.True(pelvis[0].position.y < standing - 0.05f);
    }

    [Fact]
    public void AMoveOfMoreThanThreeUnitsInOneFrameResetsTheGait()
    {
        using var world = new World();
        var (legs, rest) = Standing(world, Legs);
        world.Walk(2f, 40);
        // A 10 unit move sideways in a single frame, well past the three unit threshold.
        world.Player.transform.position += new Vector3(10f, 0f, 0f);
        World.Frames(1);
        for (int i = 0; i < legs.Length; i++)
            Assert.True(Quaternion.Angle(rest[i], legs[i].rotation) < 0.5f, legs[i].name);
    }
}
