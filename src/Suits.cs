/*
 * Registers each named suit with ModelReplacementAPI, each mapped to a PackReplacement subclass
 * that supplies only a prefab name, then passes the suit names to RackGroup.Patch. When the API
 * builds a model, the prefab is loaded from a bundle file in the plugin's "bundles" folder, cached
 * by lowercase prefab name in Bundles. Helper components are then attached to the model.
 * HalfBoneDriver reads the skinned mesh bind poses once in Awake to collect clavicle shrugs and
 * suffix-named helper bones. It re-poses them in LateUpdate and again just before rendering.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using ModelReplacement;
using UnityEngine;

namespace PritaRio
{
    /// <summary>
    /// The hard dependency is ModelReplacementAPI, which Awake calls directly; the soft dependency
    /// affects load order only, so the plugin still loads without it.
    /// </summary>
    [BepInPlugin(Plugin.GUID, Plugin.NAME, Plugin.VERSION)]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "valnoren.JoJoSuits";
        public const string NAME = "Valnoren JoJo Suits";
        public const string VERSION = "0.5.1";

        /// <summary>
        /// Assigned in Awake and read by Bundles and HalfBoneDriver, so neither may log before this
        /// plugin's Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The "bundles" folder next to the plugin DLL; Bundles.LoadPrefab resolves every bundle
        /// file against it.
        /// </summary>
        internal static string BundleDir;

        /// <summary>
        /// Each entry pairs the string given to RegisterSuitModelReplacement with the replacement
        /// type; table order is both the registration order and the order of names handed to
        /// RackGroup.Patch.
        /// </summary>
        internal static readonly (string Suit, System.Type Impl)[] Suits =
        {
            ("Jotaro Kujo", typeof(JotaroKujo)),
            ("Star Platinum", typeof(StarPlatinum)),
            ("DIO", typeof(DIO)),
            ("The World", typeof(TheWorld)),
            ("Joseph Joestar", typeof(JosephJoestar)),
            ("Muhammad Avdol", typeof(MuhammadAvdol)),
            ("Magician's Red", typeof(MagiciansRed)),
            ("Noriaki Kakyoin", typeof(NoriakiKakyoin)),
            ("Hierophant Green", typeof(HierophantGreen)),
            ("Jean Pierre Polnareff", typeof(JeanPierrePolnareff)),
            ("Silver Chariot", typeof(SilverChariot)),
            ("Hol Horse", typeof(HolHorse)),
            ("Hanged Man", typeof(HangedMan)),
            ("Mariah", typeof(Mariah)),
            ("Vanilla Ice", typeof(VanillaIce)),
            ("Cream", typeof(Cream)),
            ("Iggy", typeof(Iggy)),
            ("The Fool", typeof(TheFool)),
            ("Imposter Captain Tennille", typeof(CaptainTennille)),
            ("Dark Blue Moon", typeof(DarkBlueMoon)),
            ("Rubber Soul", typeof(RubberSoul)),
            ("J. Geil", typeof(JGeil)),
            ("Enya the Hag", typeof(EnyaTheHag)),
            ("Steely Dan", typeof(SteelyDan)),
            ("Death Thirteen", typeof(DeathThirteen)),
            ("Daniel J. D'Arby", typeof(DanielDArby)),
            ("Chaka", typeof(Chaka)),
            ("Anubis", typeof(Anubis)),
        };

        /// <summary>
        /// Log and BundleDir are set before any registration, because replacements created
        /// afterwards load bundles and log through them.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            BundleDir = Path.Combine(Path.GetDirectoryName(Info.Location), "bundles");

            foreach (var (suit, impl) in Suits)
            {
                ModelReplacementAPI.RegisterSuitModelReplacement(suit, impl);
                Log.LogInfo($"Registered {suit} -> {impl.Name}");
            }

            // Runs only after every suit is registered.
            OnAwake();
        }

        void OnAwake()
        {
            RackGroup.Patch(Suits.Select(s => s.Suit));
        }
    }

    /// <summary>
    /// Each subclass only names its prefab; that name is also the bundle file in lowercase and the
    /// asset name as written, e.g. DanielDArby gives file "darby" and asset "DArby".
    /// </summary>
    public class JotaroKujo : PackReplacement { protected override string Prefab { get { return "Jotaro"; } } }
    public class StarPlatinum : PackReplacement { protected override string Prefab { get { return "StarPlatinum"; } } }
    public class DIO : PackReplacement { protected override string Prefab { get { return "DIO"; } } }
    public class TheWorld : PackReplacement { protected override string Prefab { get { return "TheWorld"; } } }
    public class JosephJoestar : PackReplacement { protected override string Prefab { get { return "Joseph"; } } }
    public class MuhammadAvdol : PackReplacement { protected override string Prefab { get { return "Avdol"; } } }
    public class MagiciansRed : PackReplacement { protected override string Prefab { get { return "MagiciansRed"; } } }
    public class NoriakiKakyoin : PackReplacement { protected override string Prefab { get { return "Kakyoin"; } } }
    public class HierophantGreen : PackReplacement { protected override string Prefab { get { return "HierophantGreen"; } } }
    public class JeanPierrePolnareff : PackReplacement { protected override string Prefab { get { return "Polnareff"; } } }
    public class SilverChariot : PackReplacement { protected override string Prefab { get { return "SilverChariot"; } } }
    public class HolHorse : PackReplacement { protected override string Prefab { get { return "HolHorse"; } } }
    public class HangedMan : PackReplacement { protected override string Prefab { get { return "HangedMan"; } } }
    public class Mariah : PackReplacement { protected override string Prefab { get { return "Mariah"; } } }
    public class VanillaIce : PackReplacement { protected override string Prefab { get { return "VanillaIce"; } } }
    public class Cream : PackReplacement { protected override string Prefab { get { return "Cream"; } } }
    /// <summary>
    /// Iggy is the one type here that sets Quadruped, so it alone gets DogDriver attached.
    /// </summary>
    public class Iggy : PackReplacement { protected override string Prefab { get { return "Iggy"; } }
        protected override bool Quadruped { get { return true; } } }
    public class TheFool : PackReplacement { protected override string Prefab { get { return "TheFool"; } } }
    public class CaptainTennille : PackReplacement { protected override string Prefab { get { return "CaptainTennille"; } } }
    public class DarkBlueMoon : PackReplacement { protected override string Prefab { get { return "DarkBlueMoon"; } } }
    public class RubberSoul : PackReplacement { protected override string Prefab { get { return "RubberSoul"; } } }
    public class JGeil : PackReplacement { protected override string Prefab { get { return "JGeil"; } } }
    public class EnyaTheHag : PackReplacement { protected override string Prefab { get { return "Enya"; } } }
    public class SteelyDan : PackReplacement { protected override string Prefab { get { return "SteelyDan"; } } }
    public class DeathThirteen : PackReplacement { protected override string Prefab { get { return "DeathThirteen"; } } }
    public class DanielDArby : PackReplacement { protected override string Prefab { get { return "DArby"; } } }
    public class Chaka : PackReplacement { protected override string Prefab { get { return "Chaka"; } } }
    public class Anubis : PackReplacement { protected override string Prefab { get { return "Anubis"; } } }
    /// <summary>
    /// Holds one AssetBundle per lowercase prefab name, kept for the process lifetime so later
    /// loads of the same suit reuse it.
    /// </summary>
    internal static class Bundles
    {
        private static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>();

        public static GameObject LoadPrefab(string prefab)
        {
            string file = prefab.ToLowerInvariant();
            // Unity's overloaded null check also treats an unloaded or destroyed bundle as
            // missing, so such an entry is reloaded from disk.
            if (!loaded.TryGetValue(file, out AssetBundle bundle) || bundle == null)
            {
                string path = Path.Combine(Plugin.BundleDir, file);
                bundle = AssetBundle.LoadFromFile(path);
                // A failed load is not cached, so every later call retries the file and logs the
                // error again.
                if (bundle == null)
                {
                    Plugin.Log.LogError("Could not load bundle " + path);
                    return null;
                }
                loaded[file] = bundle;
            }
            // The asset lookup uses the original casing; a missing asset returns null even though
            // the bundle loaded.
            return bundle.LoadAsset<GameObject>(prefab);
        }

        /// <summary>
        /// Returns the texture "&lt;prefab&gt;_&lt;family&gt;" followed by "_c1", "_c2", …
        /// variants, stopping at the first gap: with "DIO" and "skin", if DIO_skin_c2 is missing
        /// the result holds DIO_skin and DIO_skin_c1 even when _c3 exists. Empty when no bundle or
        /// no primary texture.
        /// </summary>
        public static Texture2D[] LoadPalettes(string prefab, string family)
        {
            // Called to get the bundle into the cache; it also returns null when the bundle loads
            // but lacks the prefab asset, which yields an empty array here too.
            if (LoadPrefab(prefab) == null) return new Texture2D[0];
            // The lookup can't miss, since a non-null prefab means LoadPrefab stored the bundle
            // under this key.
            AssetBundle bundle = loaded[prefab.ToLowerInvariant()];
            var found = new List<Texture2D>();
            Texture2D primary = bundle.LoadAsset<Texture2D>(prefab + "_" + family);
            if (primary == null) return new Texture2D[0];
            found.Add(primary);
            for (int c = 1; ; c++)
            {
                Texture2D variant = bundle.LoadAsset<Texture2D>(prefab + "_" + family + "_c" + c);
                if (variant == null) break;
                found.Add(variant);
            }
            return found.ToArray();
        }
    }

    public abstract class PackReplacement : BodyReplacementBase
    {
        protected abstract string Prefab { get; }

        protected virtual bool Quadruped { get { return false; } }

        /// <summary>
        /// Null when the bundle file or prefab asset can't be loaded.
        /// </summary>
        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Bundles.LoadPrefab(Prefab);
        }

        /// <summary>
        /// Base setup runs first so replacementModel and controller are available to the helpers
        /// attached after it.
        /// </summary>
        protected override void AddModelScripts()
        {
            base.AddModelScripts();
            if (Quadruped)
            {
                DogDriver.AttachTo(replacementModel, Prefab, controller);
            }
            HalfBoneDriver.AttachTo(replacementModel);
            ClothPhysics.AttachTo(replacementModel, Prefab);
            PaletteSwap.AttachTo(replacementModel, Prefab, controller);
        }
    }

    // Drives helper bones named after their sibling bone (_half, _swing, _tw33,
    // _tw66) from that bone's rotation, and lifts the clavicle as the upper arm rises.
    public class HalfBoneDriver : MonoBehaviour
    {
        /// <summary>
        /// Shrug tuning in degrees: lift = clamp((90 − angle between arm and up − 15) × 0.45, 0,
        /// 40). A hanging or horizontal arm gives 0; an arm 45° above horizontal gives (45 − 15) ×
        /// 0.45 = 13.5°; straight up gives 75 × 0.45 = 33.75°.
        /// </summary>
        private const float ShrugStart = 15f;
        private const float ShrugRatio = 0.45f;
        private const float ShrugMax = 40f;

        /// <summary>
        /// swing and twist are the fractions of the parent bone's swing and twist copied onto the
        /// helper.
        /// </summary>
        private struct Helper
        {
            public Transform bone;
            public Transform helper;
            public Quaternion boneRest;
            public Quaternion helperRest;
            public Vector3 axis;
            public float swing;
            public float twist;
        }

        /// <summary>
        /// up and lift are in the clavicle's parent space; lift is the rotation axis for raising
        /// the clavicle.
        /// </summary>
        private struct Shrug
        {
            public Transform clav;
            public Transform arm;
            public Quaternion clavRest;
            public Vector3 armAxis;
            public Vector3 up;
            public Vector3 lift;
        }

        private readonly List<Helper> helpers = new List<Helper>();
        private readonly List<Shrug> shrugs = new List<Shrug>();

        /// <summary>
        /// Does nothing for a null model or one that already has the driver, so a repeat call never
        /// adds a second driver.
        /// </summary>
        public static void AttachTo(GameObject model)
        {
            if (model == null || model.GetComponent<HalfBoneDriver>() != null) return;
            model.AddComponent<HalfBoneDriver>();
        }

        private void Awake()
        {
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var bones = smr.bones;
                var bind = smr.sharedMesh != null ? smr.sharedMesh.bindposes : null;
                // Renderers without bind poses, or whose bind pose count differs from the bone
                // count, are skipped because every index below addresses both arrays.
                if (bones == null || bind == null || bind.Length != bones.Length) continue;
                // Maps each bone to its first slot; later duplicates of the same Transform are
                // ignored.
                var index = new Dictionary<Transform, int>();
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] && !index.ContainsKey(bones[i])) index[bones[i]] = i;

                foreach (Transform b in bones)
                {
                    // Only bones named exactly upperarm_l or upperarm_r qualify, and an arm
                    // already collected from another renderer is skipped.
                    if (b == null || (b.name != "upperarm_l" && b.name != "upperarm_r")
                        || shrugs.Exists(x => x.arm == b)) continue;
                    // Assumes the hierarchy arm → clavicle → body; all three must be skinned bones
                    // of this renderer.
                    var clav = b.parent; var body = clav ? clav.parent : null;
                    if (clav == null || body == null || !index.ContainsKey(b)
                        || !index.ContainsKey(clav) || !index.ContainsKey(body)) continue;
                    // The inverse bind pose maps body space to mesh space at bind time, so
                    // inverting its rotation below expresses mesh up in body space.
                    Matrix4x4 toBody = bind[index[body]].inverse;
                    var clavRest = RestLocal(clav, bind, index) ?? clav.localRotation;
                    var armRest = RestLocal(b, bind, index) ?? b.localRotation;
                    Vector3 armAxis = BoneAxis(b, bind, index);
                    Vector3 up = (Quaternion.Inverse(toBody.rotation) * Vector3.up).normalized;
                    // The arm's rest direction is carried into body space, flattened onto the
                    // plane normal to up and crossed with up, giving a horizontal axis across the
                    // arm for tilting the clavicle.
                    shrugs.Add(new Shrug { clav = clav, arm = b, clavRest = clavRest,
                        armAxis = armAxis, up = up,
                        lift = Vector3.Cross(Vector3.ProjectOnPlane(clavRest * armRest * armAxis, up).normalized, up).normalized });
                }

                foreach (Transform h in bones)
                {
                    if (h == null || helpers.Exists(x => x.helper == h)) continue;
                    float swing;
                    float twist = 0f;
                    string suffix;
                    // _half takes half the swing and no twist; _swing takes full swing; _tw33 and
                    // _tw66 take full swing plus a third or two thirds of the twist.
                    if (h.name.EndsWith("_half")) { swing = 0.5f; suffix = "_half"; }
                    else if (h.name.EndsWith("_swing")) { swing = 1f; suffix = "_swing"; }
                    else if (h.name.EndsWith("_tw33")) { swing = 1f; twist = 1f / 3f; suffix = "_tw33"; }
                    else if (h.name.EndsWith("_tw66")) { swing = 1f; twist = 2f / 3f; suffix = "_tw66"; }
                    else continue;
                    // The driving bone is the helper's sibling with the suffix removed, e.g.
                    // "upperarm_l_half" is driven by a sibling named "upperarm_l".
                    Transform bone = h.parent ? h.parent.Find(h.name.Substring(0, h.name.Length - suffix.Length)) : null;
                    // The driving bone must be skinned in this renderer so its bind pose gives
                    // rest data.
                    if (bone == null || !index.ContainsKey(bone)) continue;
                    helpers.Add(new Helper { bone = bone, helper = h, swing = swing, twist = twist,
                        boneRest = RestLocal(bone, bind, index) ?? bone.localRotation,
                        helperRest = RestLocal(h, bind, index) ?? h.localRotation,
                        axis = BoneAxis(bone, bind, index) });
                }
            }
            Plugin.Log.LogInfo("Shoulder helpers on " + name + ": " + string.Join(", ", helpers.ConvertAll(x => x.helper.name))
                + "; shrug on " + string.Join(", ", shrugs.ConvertAll(x => x.clav.name)));
            // With nothing to drive, the component disables itself and never subscribes to
            // onBeforeRender.
            if (helpers.Count == 0 && shrugs.Count == 0)
            {
                enabled = false;
                return;
            }
            // Drive runs both from LateUpdate and just before rendering; this is a static event,
            // so OnDestroy must remove it.
            Application.onBeforeRender += Drive;
        }

        /// <summary>
        /// bind[p] × bind[i]⁻¹ maps child space to parent space at bind time, so its rotation is
        /// the child's rest local rotation. Null when the bone or its parent isn't skinned here.
        /// </summary>
        private static Quaternion? RestLocal(Transform t, Matrix4x4[] bind, Dictionary<Transform, int> index)
        {
            if (!index.TryGetValue(t, out int i) || t.parent == null || !index.TryGetValue(t.parent, out int p)) return null;
            return (bind[p] * bind[i].inverse).rotation;
        }

        // Direction to the first non-twist child bone.
        private static Vector3 BoneAxis(Transform b, Matrix4x4[] bind, Dictionary<Transform, int> index)
        {
            foreach (Transform c in b)
            {
                // The translation column of the same child-to-bone matrix is the child's rest
                // offset in bone space; twist-named and zero-length children are skipped, and
                // Vector3.right is the fallback.
                if (!index.TryGetValue(c, out int j) || c.name.Contains("twist")) continue;
                Vector3 v = (bind[index[b]] * bind[j].inverse).GetColumn(3);
                if (v.sqrMagnitude > 1e-8f) return v.normalized;
            }
            return Vector3.right;
        }

        private void OnDestroy()
        {
            Application.onBeforeRender -= Drive;
        }

        private void LateUpdate()
        {
            Drive();
        }

        /// <summary>
        /// Shrugs run before helpers, so helper bones read arm rotations that are already restored.
        /// </summary>
        private void Drive()
        {
            foreach (var sh in shrugs)
            {
                if (sh.clav == null || sh.arm == null || sh.clav.parent == null) continue;
                // The arm's world rotation is captured before the clavicle moves, because rotating
                // the parent would otherwise carry the arm with it.
                var wanted = sh.arm.rotation;
                // The arm direction expressed in the clavicle parent's space, the same space as
                // up.
                Vector3 now = Quaternion.Inverse(sh.clav.parent.rotation) * (wanted * sh.armAxis);
                float lift = Mathf.Clamp((90f - Vector3.Angle(now, sh.up) - ShrugStart) * ShrugRatio, 0f, ShrugMax);
                // Rebuilt from the rest pose each frame, so any animated clavicle rotation is
                // replaced rather than added to.
                sh.clav.localRotation = Quaternion.AngleAxis(lift, sh.lift) * sh.clavRest;
                // Keep the arm's world rotation after the clavicle has moved.
                sh.arm.rotation = wanted;
            }
            foreach (var h in helpers)
            {
                if (h.bone == null || h.helper == null) continue;
                // Swing-twist decomposition: the vector part projected onto the bone
                // axis gives the twist, the remainder is the swing.
                Quaternion offset = Quaternion.Inverse(h.boneRest) * h.bone.localRotation;
                Vector3 along = Vector3.Project(new Vector3(offset.x, offset.y, offset.z), h.axis);
                Quaternion twist = new Quaternion(along.x, along.y, along.z, offset.w);
                // Normalised by hand; when both the projected part and w are near zero (a
                // half-turn purely off-axis), twist falls back to identity and all of the offset
                // counts as swing.
                float m = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
                twist = m < 1e-6f ? Quaternion.identity : new Quaternion(twist.x / m, twist.y / m, twist.z / m, twist.w / m);
                Quaternion swing = offset * Quaternion.Inverse(twist);
                // Each part is scaled by Slerp from identity, e.g. a 60° swing on a _half helper
                // gives 30°, applied on top of the helper's rest rotation.
                h.helper.localRotation = h.helperRest
                    * Quaternion.Slerp(Quaternion.identity, swing, h.swing)
                    * Quaternion.Slerp(Quaternion.identity, twist, h.twist);
                // Copying the bone's local position keeps the helper on its sibling bone, since
                // both share a parent.
                h.helper.localPosition = h.bone.localPosition;
            }
        }
    }
}
