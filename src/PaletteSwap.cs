/*
 * Lets the local player cycle a model's palette textures with K (next) and J (previous). AttachTo
 * loads the "Body" and "Alt" palette sets, sorts the renderer materials into families by name and
 * adds the component. Apply writes the chosen texture into every texture slot a material has from
 * TexProps, then records the index per prefab in a static map. A later model of the same prefab
 * with a local owner starts on that saved index. OnDestroy destroys the material instances made at
 * attach time.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PritaRio;

public class PaletteSwap : MonoBehaviour
{
    /// <summary>
    /// Static, so it outlives each component; it is keyed by prefab and restored only for the local
    /// player's model.
    /// </summary>
    private static readonly Dictionary<string, int> chosen = new Dictionary<string, int>();
    private static readonly string[] TexProps = { "_MainTex", "_BaseMap", "_1st_ShadeMap", "_BaseColorMap" };

    private string prefab;
    private int count;
    private int index;
    private PlayerControllerB owner;
    private readonly List<Family> families = new List<Family>();
    private List<Material> copies;

    public static void AttachTo(GameObject model, string prefab, PlayerControllerB owner)
    {
        if (model == null) return;

        var body = new Family { tex = Bundles.LoadPalettes(prefab, "Body") };
        var alt = new Family { tex = Bundles.LoadPalettes(prefab, "Alt") };
        // A model needs at least two body palettes to have anything to switch.
        if (body.tex.Length < 2) return;

        var copies = new List<Material>();
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material mat in renderer.materials)
            {
                // Reading materials makes the renderer's own copies, destroyed with this component.
                copies.Add(mat);

                // Outline materials join no family, but they are still in copies so that they get
                // destroyed.
                if (mat.name.Contains("_Outline")) continue;

                // _Alt is tested first, so a name containing both markers goes to the alt family.
                if (mat.name.Contains("_Alt"))
                    alt.mats.Add(mat);
                else if (mat.name.Contains("_Body") || mat.name.Contains("_Head"))
                    body.mats.Add(mat);
            }
        }

        PaletteSwap swap = model.AddComponent<PaletteSwap>();
        swap.prefab = prefab;
        swap.owner = owner;
        swap.count = body.tex.Length;
        swap.copies = copies;
        swap.families.Add(body);
        if (alt.tex.Length != 0 && alt.mats.Count > 0)
            swap.families.Add(alt);

        if (swap.IsLocal() && chosen.TryGetValue(prefab, out int saved))
            swap.Apply(saved);
    }

    private bool IsLocal()
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        return owner != null && owner == local;
    }

    private void Apply(int i)
    {
        // Wraps into [0, count); for example, count 4 and i = −1 give (−1 + 4) % 4 = 3.
        index = (i % count + count) % count;
        foreach (Family family in families)
        {
            // A family with fewer textures reuses its last one for higher indices.
            Texture2D tex = family.tex[Mathf.Min(index, family.tex.Length - 1)];
            foreach (Material mat in family.mats)
            {
                foreach (string prop in TexProps)
                {
                    if (mat.HasProperty(prop))
                        mat.SetTexture(prop, tex);
                }
            }
        }
        chosen[prefab] = index;
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || !IsLocal()) return;

        // Keys are ignored while chat, the terminal or the quick menu is in use.
        if (owner.isTypingChat || owner.inTerminalMenu ||
            (owner.quickMenuManager != null && owner.quickMenuManager.isMenuOpen))
            return;

        int step = keyboard.kKey.wasPressedThisFrame ? 1 : keyboard.jKey.wasPressedThisFrame ? -1 : 0;
        if (step == 0) return;

        Apply(index + step);
        // Shown one-based.
        Plugin.Log.LogInfo($"{prefab}: colour {index + 1}/{count}");
    }

    private void OnDestroy()
    {
        foreach (Material mat in copies)
            Destroy(mat);
    }

    private class Family
    {
        public Texture2D[] tex;
        public readonly List<Material> mats = new List<Material>();
    }
}
