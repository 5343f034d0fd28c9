/*
 * Checks palette switching with K and J on Jotaro: the body texture steps through three palettes,
 * the Alt material follows, and the outline stays on the base texture. Keys are ignored while the
 * player is typing chat, and they never change another player's model. A chosen palette returns
 * when the suit is worn again. Materials takes the first renderer's array, indexed as body, Alt
 * and outline.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PritaRio.Tests;

public class PaletteTests
{
    /// <summary>
    /// Listed in palette order; index plus one is the number logged as "colour n/3".
    /// </summary>
    private static readonly string[] Body = { "Jotaro_Body", "Jotaro_Body_c1", "Jotaro_Body_c2" };

    // Jotaro's renderer has Body, Alt and Outline materials.
    private static Material[] Materials(GameObject model) => model.GetComponentsInChildren<Renderer>()[0].materials;

    [Fact]
    public void KAndJStepThroughTheBodyPalettesWithAltFollowingAndOutlineLeftAlone()
    {
        using var world = new World();
        Material[] m = Materials(world.Wear("Jotaro Kujo"));
        // A palette chosen in an earlier test comes back, so steps count from there.
        int at = Array.IndexOf(Body, m[0].GetTexture("_BaseMap").name);
        foreach (int step in new[] { 1, 1, -1, -1, -1 })
        {
            World.Press(step > 0 ? Keyboard.current.kKey : Keyboard.current.jKey);
            // Adding 3 keeps the index non-negative when stepping back from 0: (0 - 1 + 3) % 3 =
            // 2.
            at = (at + step + 3) % 3;
            Assert.Equal(Body[at], m[0].GetTexture("_BaseMap").name);
            // The Alt material has two textures: palette 1 uses Jotaro_Alt, the other two
            // Jotaro_Alt_c1.
            Assert.Equal(at == 0 ? "Jotaro_Alt" : "Jotaro_Alt_c1", m[1].GetTexture("_BaseMap").name);
            // The outline reads _MainTex, not _BaseMap, and keeps the base body texture on every
            // palette.
            Assert.Equal("Jotaro_Body", m[2].GetTexture("_MainTex").name);
            // EndsWith means this press wrote the newest log line.
            Assert.EndsWith($"Jotaro: colour {at + 1}/3" + Environment.NewLine, world.Log.ToString());
        }
    }

    [Fact]
    public void KeysChangeNothingWhileTypingChatNorForAnotherPlayer()
    {
        using var world = new World();
        Material mine = Materials(world.Wear("Jotaro Kujo"))[0];
        // This player comes from NewPlayer and is not the local controller that World sets in
        // GameNetworkManager.
        Material theirs = Materials(world.Wear("Jotaro Kujo", world.NewPlayer()))[0];
        Texture2D before = mine.GetTexture("_BaseMap");
        world.Player.isTypingChat = true;
        World.Press(Keyboard.current.kKey);
        Assert.Same(before, mine.GetTexture("_BaseMap"));

        world.Player.isTypingChat = false;
        World.Press(Keyboard.current.kKey);
        // Shows that K works once chat is closed, so the earlier Same check really tests the chat
        // guard.
        Assert.NotSame(before, mine.GetTexture("_BaseMap"));
        Assert.Equal("Jotaro_Body", theirs.GetTexture("_BaseMap").name);
    }

    [Fact]
    public void PuttingTheSuitOnAgainBringsTheChosenPaletteBack()
    {
        using var world = new World();
        Material body = Materials(world.Wear("Jotaro Kujo"))[0];
        World.Press(Keyboard.current.kKey);
        // If the first press wrapped round to Jotaro_Body, press again so the chosen texture
        // differs from the base one and the final check can't pass by chance.
        if (body.GetTexture("_BaseMap").name == Body[0]) World.Press(Keyboard.current.kKey);
        Texture2D chosen = body.GetTexture("_BaseMap");
        world.Wear("Orange suit");
        Assert.Same(chosen, Materials(world.Wear("Jotaro Kujo"))[0].GetTexture("_BaseMap"));
    }
}
