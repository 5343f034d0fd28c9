/*
 * Checks HalfBoneDriver on Jotaro. Helper bones take set shares of the upper arm's swing and
 * twist, and the clavicle lifts when the arm is raised straight up while the arm keeps its posed
 * world rotation. Its Application.onBeforeRender handler is gone once the model is destroyed. Each
 * pose is set directly on the bone, and one frame is then run before the helpers are read.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace PritaRio.Tests;

public class ShoulderTests
{
    /// <summary>
    /// Unsigned angle of the local rotation, so only the size of the turn is checked, not its
    /// direction.
    /// </summary>
    private static float Turned(Transform bone) => Quaternion.Angle(Quaternion.identity, bone.localRotation);

    [Fact]
    public void HelpersTakeTheirShareOfTheBonesSwingAndTwist()
    {
        using var world = new World();
        world.Wear("Jotaro Kujo");
        Transform arm = world.Bone("upperarm_l");
        // A level swing forward, then a twist about the arm's own axis.
        arm.localRotation = Quaternion.AngleAxis(60f, Vector3.up);
        World.Frames(1);
        // A 60 degree swing gives the half bone 30 and the swing bone all 60.
        Assert.Equal(30f, Turned(world.Bone("upperarm_l_half")), 0.1);
        Assert.Equal(60f, Turned(world.Bone("upperarm_l_swing")), 0.1);

        arm.localRotation = Quaternion.AngleAxis(90f, Vector3.right);
        World.Frames(1);
        // A pure 90 degree twist about X leaves the half bone still, while the twist helpers take
        // a third and two thirds, 30 and 60.
        Assert.Equal(0f, Turned(world.Bone("upperarm_l_half")), 0.1);
        Assert.Equal(30f, Turned(world.Bone("upperarm_l_tw33")), 0.1);
        Assert.Equal(60f, Turned(world.Bone("upperarm_l_tw66")), 0.1);
    }

    [Fact]
    public void AnArmStraightUpLiftsTheClavicleAndKeepsItsWorldRotation()
    {
        using var world = new World();
        world.Wear("Jotaro Kujo");
        Transform arm = world.Bone("upperarm_l"), clavicle = world.Bone("clavicle_l");
        World.Frames(1);
        Assert.Equal(0f, Turned(clavicle), 0.1);

        // The left arm points along -X; this turns it straight up.
        arm.localRotation = Quaternion.Euler(0f, 0f, -90f);
        Quaternion posed = arm.rotation;
        World.Frames(1);
        // The clavicle turns 33.75 degrees for the arm's 90.
        Assert.Equal(33.75f, Turned(clavicle), 0.1);
        // The arm's world rotation is unchanged, so the clavicle's lift is taken back out of the
        // arm's local rotation.
        Assert.Equal(0f, Quaternion.Angle(posed, arm.rotation), 0.1);
    }

    [Fact]
    public void OnceTheModelIsDestroyedOnBeforeRenderNoLongerReachesTheDriver()
    {
        using var world = new World();
        var driver = world.Wear("Jotaro Kujo").GetComponent<HalfBoneDriver>();
        // Reads the private static onBeforeRender field by reflection; with no handlers it is null
        // and an empty array is returned.
        object[] Targets() => ((Delegate)typeof(Application).GetField("onBeforeRender", BindingFlags.Static | BindingFlags.NonPublic)
            .GetValue(null))?.GetInvocationList().Select(d => d.Target).ToArray() ?? new object[0];
        Assert.Contains(driver, Targets());
        world.Wear("Orange suit");
        Assert.DoesNotContain(driver, Targets());
    }
}
