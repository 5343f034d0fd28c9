/*
 * Drives chains of a model's bones as damped Verlet particles that trail the animated pose, then
 * turns the bones to match. AttachTo reads a per-prefab JSON config and adds the component. Setup
 * turns bone names into chains, chain-to-chain links and capsule colliders, and works out how much
 * collision each bone is excused from in its rest pose. Each frame, Update restores the rest local
 * pose so the animator writes a clean pose. LateUpdate runs late (execution order 10000), reads
 * that pose as targets, runs fixed-size substeps and calls Apply. The first frame, large body
 * jumps and long frames snap the particles to the pose instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PritaRio;

[DefaultExecutionOrder(10000)]
public class ClothPhysics : MonoBehaviour
{
    /// <summary>
    /// Reference substep length; k in LateUpdate is the real substep divided by this, and Simulate
    /// uses it to rescale damping and stiffness.
    /// </summary>
    private const float Step = 1f / 60f;
    /// <summary>
    /// Caps substeps per frame, so a slow frame gets at most four steps, each longer than Step.
    /// </summary>
    private const int MaxSteps = 4;

    private Transform scaleA;
    private Transform scaleB;
    private Transform body;
    /// <summary>
    /// World position of the body transform at the previous LateUpdate; the difference gives this
    /// frame's move.
    /// </summary>
    private Vector3 lastRoot;

    private readonly List<Chain> chains = new List<Chain>();
    private readonly List<(Chain, Chain)> links = new List<(Chain, Chain)>();
    private readonly List<Capsule> capsules = new List<Capsule>();
    private float scaleLength = 1f;
    /// <summary>
    /// When set, the next LateUpdate snaps particles to the animated pose instead of simulating;
    /// OnEnable sets it again.
    /// </summary>
    private bool fresh = true;

    public static void AttachTo(GameObject model, string prefab)
    {
        // A model is given at most one instance.
        if (model == null || model.GetComponent<ClothPhysics>() != null) return;

        // The config is the prefab name in lower case plus ".cloth.json"; with no such file the
        // model gets no cloth and nothing is logged.
        string path = Path.Combine(Plugin.BundleDir, prefab.ToLowerInvariant() + ".cloth.json");
        if (!File.Exists(path)) return;

        Config config;
        try
        {
            config = JsonUtility.FromJson<Config>(File.ReadAllText(path));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Bad cloth settings " + path + ": " + e.Message);
            return;
        }

        // Setup runs on the new component right after it is added, before its first Update.
        model.AddComponent<ClothPhysics>().Setup(config);
    }

    private void Setup(Config cfg)
    {
        var byName = new Dictionary<string, Transform>();
        // Includes inactive children and the model root; when names repeat, the first transform
        // found is kept.
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (!byName.ContainsKey(t.name))
                byName[t.name] = t;
        }

        Transform Find(string boneName) =>
            boneName != null && byName.TryGetValue(boneName, out Transform found) ? found : null;

        var byRoot = new Dictionary<string, Chain>();
        foreach (ChainDef def in cfg.chains ?? new ChainDef[0])
        {
            // Index 0 is the pinned root, so a chain needs at least one more bone to move.
            if (def.bones == null || def.bones.Length < 2) continue;

            Transform[] bones = Array.ConvertAll(def.bones, n => Find(n));
            // One unresolved name drops the whole chain.
            if (Array.Exists(bones, x => x == null))
            {
                Plugin.Log.LogWarning("Cloth chain " + def.bones[0] + " on " + name + ": missing bones, skipped");
                continue;
            }

            int n = bones.Length;
            // The rest local pose is captured here, and Update restores it every frame.
            var chain = new Chain
            {
                def = def,
                t = bones,
                restRot = Array.ConvertAll(bones, x => x.localRotation),
                restPos = Array.ConvertAll(bones, x => x.localPosition),
                pos = new Vector3[n],
                prev = new Vector3[n],
                target = new Vector3[n],
                lastTarget = new Vector3[n],
            };
            chains.Add(chain);
            // Links find chains by their first bone name; a repeated root name replaces the
            // earlier map entry, but both chains still simulate.
            byRoot[def.bones[0]] = chain;
        }

        foreach (LinkDef link in cfg.links ?? new LinkDef[0])
        {
            // Links naming an unknown chain are dropped without a warning.
            if (byRoot.TryGetValue(link.a, out Chain first) && byRoot.TryGetValue(link.b, out Chain second))
                links.Add((first, second));
        }

        foreach (ColliderDef col in cfg.colliders ?? new ColliderDef[0])
        {
            Transform a = Find(col.a);
            Transform b = Find(col.b);
            // Colliders with either end bone unresolved are dropped.
            if (a && b)
                capsules.Add(new Capsule { a = a, b = b, radius = col.radius });
        }

        if (cfg.scaleRef != null)
        {
            scaleA = Find(cfg.scaleRef.a);
            scaleB = Find(cfg.scaleRef.b);
            // Floored so the scale division below cannot divide by zero.
            scaleLength = Mathf.Max(0.0001f, cfg.scaleRef.length);
        }

        body = Find("pelvis") ?? transform;

        // Current reference-bone distance over the authored length; for example, bones 0.5 apart
        // with length 0.25 give scale 2, doubling every radius. With no reference bones the root's
        // lossy Y scale is used.
        float scale = scaleA && scaleB
            ? Vector3.Distance(scaleA.position, scaleB.position) / scaleLength
            : transform.lossyScale.y;

        foreach (Chain chain in chains)
        {
            // give[i, c] is the fraction of collision reach bone i is excused from against capsule
            // c; row 0 stays zero because the root is never collided.
            chain.give = new float[chain.t.Length, capsules.Count];
            float chainRadius = chain.def.radius * scale;
            for (int i = 1; i < chain.t.Length; i++)
            {
                for (int c = 0; c < capsules.Count; c++)
                {
                    Capsule cap = capsules[c];
                    float reach = cap.radius * scale + chainRadius;
                    if (reach <= 1e-6f) continue;

                    // Uses the bone's point or the middle of its segment, whichever is closer.
                    float dist = Mathf.Min(
                        DistToSeg(chain.t[i].position, cap.a.position, cap.b.position),
                        DistToSeg((chain.t[i].position + chain.t[i - 1].position) * 0.5f, cap.a.position, cap.b.position));
                    // Example: reach 0.1 and dist 0.06 give 0.4 + 0.05 = 0.45, so Constrain uses
                    // reach 0.055. Any dist beyond 1.05 × reach clamps to 0, leaving full reach.
                    chain.give[i, c] = Mathf.Clamp01((reach - dist) / reach + 0.05f);
                }
            }
        }

        Plugin.Log.LogInfo($"Cloth on {name}: {chains.Count} chains, {links.Count} links, {capsules.Count} colliders");
        if (chains.Count == 0)
            enabled = false;
    }

    private void OnEnable()
    {
        fresh = true;
    }

    private void Update()
    {
        // Zero delta time, as when paused, leaves the bones untouched.
        if (Time.deltaTime <= 0f) return;

        // Bones are reset to their rest pose before the animator writes this frame's pose; without
        // this the previous frame's simulated rotation of a bone it leaves alone would feed back
        // into the animation target and accumulate.
        foreach (Chain chain in chains)
        {
            for (int i = 0; i < chain.t.Length; i++)
            {
                chain.t[i].localRotation = chain.restRot[i];
                chain.t[i].localPosition = chain.restPos[i];
            }
        }
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f) return;

        foreach (Chain chain in chains)
        {
            for (int i = 0; i < chain.t.Length; i++)
            {
                // lastTarget keeps the previous frame's pose so that substeps can interpolate; on
                // a fresh frame both ends are the current pose.
                chain.lastTarget[i] = fresh ? chain.t[i].position : chain.target[i];
                chain.target[i] = chain.t[i].position;
            }
        }

        float scale = scaleA && scaleB
            ? Vector3.Distance(scaleA.position, scaleB.position) / scaleLength
            : transform.lossyScale.y;

        // This frame's body motion, shared out evenly between substeps as inertia.
        Vector3 move = body.position - lastRoot;
        lastRoot = body.position;

        // A teleport test: with scale 1, a move over 2 units resets, as does any frame longer than
        // 0.25 s. The reset zeroes particle velocity and skips Apply, so the bones stay as
        // animated.
        if (fresh || move.magnitude > 2f * Mathf.Max(scale, 0.1f) || dt > 0.25f)
        {
            foreach (Chain chain in chains)
            {
                for (int i = 0; i < chain.t.Length; i++)
                    chain.pos[i] = chain.prev[i] = chain.target[i];
            }
            fresh = false;
            return;
        }

        // The −0.01 keeps a frame just over 1/60 s at one step; for example, dt 1/30 gives
        // ceil(1.99) = 2 steps.
        int steps = Mathf.Clamp(Mathf.CeilToInt(dt / Step - 0.01f), 1, MaxSteps);
        float stepTime = dt / steps;
        float k = stepTime / Step;
        // Verlet displacement per step, g·t²; each chain scales it by its own gravity factor.
        Vector3 gravity = Physics.gravity * (stepTime * stepTime);

        for (int s = 1; s <= steps; s++)
            Simulate((float)s / steps, move / steps, gravity, k, scale);

        Apply();
    }

    private void Simulate(float f, Vector3 move, Vector3 g, float k, float scale)
    {
        foreach (Chain chain in chains)
        {
            ChainDef def = chain.def;
            // Rescaled so repeated substeps compound to the configured per-1/60 s value; for
            // example, damping 0.2 with k 0.5 gives 1 − 0.8^0.5 ≈ 0.106 per step.
            float damping = 1f - Mathf.Pow(1f - Mathf.Clamp01(def.damping), k);
            float stiffness = 1f - Mathf.Pow(1f - Mathf.Clamp01(def.stiffness), k);
            Vector3 inertia = move * Mathf.Clamp01(def.inert);

            // The root is pinned to the interpolated animated position.
            chain.pos[0] = chain.prev[0] = Vector3.Lerp(chain.lastTarget[0], chain.target[0], f);
            for (int i = 1; i < chain.t.Length; i++)
            {
                Vector3 goal = Vector3.Lerp(chain.lastTarget[i], chain.target[i], f);
                Vector3 velocity = chain.pos[i] - chain.prev[i];
                // Inertia is added to prev and pos alike, so it carries the particle with the body
                // without adding velocity.
                chain.prev[i] = chain.pos[i] + inertia;
                chain.pos[i] += velocity * (1f - damping) + g * def.gravity + inertia;
                // Pulls toward the animated goal; stiffness 1 lands exactly on it before the
                // constraints run.
                chain.pos[i] += (goal - chain.pos[i]) * stiffness;
            }
        }

        // Two rounds of lengths, collisions and links, then a final Constrain pass so lengths and
        // collisions hold after links last moved the points.
        for (int iter = 0; iter < 2; iter++)
        {
            foreach (Chain chain in chains)
                Constrain(chain, f, scale);

            foreach ((Chain first, Chain second) in links)
                Link(first, second, f);
        }

        foreach (Chain chain in chains)
            Constrain(chain, f, scale);
    }

    private void Constrain(Chain c, float f, float scale)
    {
        ChainDef def = c.def;
        float chainRadius = def.radius * scale;

        // Works from root to tip, so each bone is placed against a parent that is already
        // corrected.
        for (int i = 1; i < c.t.Length; i++)
        {
            Vector3 parentGoal = Vector3.Lerp(c.lastTarget[i - 1], c.target[i - 1], f);
            Vector3 goal = Vector3.Lerp(c.lastTarget[i], c.target[i], f);
            Vector3 restDir = goal - parentGoal;
            // Bone length follows the animated pose of this substep rather than a stored constant.
            float length = restDir.magnitude;

            if (length < 1e-6f)
            {
                c.pos[i] = c.pos[i - 1];
                continue;
            }

            Vector3 dir = c.pos[i] - c.pos[i - 1];
            if (dir.sqrMagnitude < 1e-12f)
                dir = restDir;

            // A maxAngle of 179 or more turns off the cone limit.
            if (def.maxAngle < 179f)
            {
                float angle = Vector3.Angle(dir, restDir);
                if (angle > def.maxAngle)
                    dir = Vector3.Slerp(restDir.normalized, dir.normalized, def.maxAngle / angle);
            }

            c.pos[i] = c.pos[i - 1] + dir.normalized * length;

            if (def.collide)
            {
                for (int s = 0; s < capsules.Count; s++)
                {
                    Capsule cap = capsules[s];
                    Vector3 a = cap.a.position;
                    Vector3 axis = cap.b.position - a;
                    float t = Mathf.Clamp01(Vector3.Dot(c.pos[i] - a, axis) / Mathf.Max(axis.sqrMagnitude, 1e-8f));
                    Vector3 closest = a + axis * t;
                    Vector3 offset = c.pos[i] - closest;
                    float reach = (cap.radius * scale + chainRadius) * (1f - c.give[i, s]);
                    float dist = offset.magnitude;
                    if (dist >= reach) continue;

                    // A particle lying exactly on the axis is pushed out towards its animated
                    // goal.
                    c.pos[i] = dist > 1e-6f
                        ? closest + offset * (reach / dist)
                        : closest + (goal - closest).normalized * reach;
                    // Re-projected to bone length, which can leave it slightly inside the capsule.
                    c.pos[i] = c.pos[i - 1] + (c.pos[i] - c.pos[i - 1]).normalized * length;
                }
            }

            // A second pass catches capsules that cut through the bone's middle while its tip is
            // clear.
            if (def.collide)
            {
                for (int s = 0; s < capsules.Count; s++)
                {
                    Capsule cap = capsules[s];
                    Vector3 start = c.pos[i - 1];
                    Vector3 end = c.pos[i];
                    ClosestSegSeg(start, end, cap.a.position, cap.b.position, out float along, out Vector3 onBone, out Vector3 onCapsule);
                    // Only contacts in the outer 65% of the bone are corrected, because contacts
                    // near the parent barely move when the bone turns.
                    if (along < 0.35f) continue;

                    Vector3 offset = onBone - onCapsule;
                    float reach = (cap.radius * scale + chainRadius) * (1f - c.give[i, s]);
                    float dist = offset.magnitude;
                    if (dist >= reach || dist < 1e-6f) continue;

                    // A point at fraction along moves along × the tip's move, so the push is
                    // divided by along; for example, overlap 0.01 at 0.5 moves the tip 0.02. The
                    // push is capped at half the bone length.
                    float push = Mathf.Min((reach - dist) / along, length * 0.5f);
                    c.pos[i] = end + offset * (push / dist);
                    c.pos[i] = start + (c.pos[i] - start).normalized * length;
                }
            }
        }
    }

    private static float DistToSeg(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        // Projection clamped to the segment; the floor covers a zero-length segment.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-8f));
        return Vector3.Distance(p, a + ab * t);
    }

    /// <summary>
    /// Closest points between segments p0–p1 and q0–q1: s is the fraction along the first and t
    /// along the second, and sp and cp are the points. Degenerate and parallel cases fall back to
    /// an endpoint.
    /// </summary>
    private static void ClosestSegSeg(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out float s, out Vector3 sp, out Vector3 cp)
    {
        Vector3 d1 = p1 - p0;
        Vector3 d2 = q1 - q0;
        Vector3 r = p0 - q0;
        float a = Vector3.Dot(d1, d1);
        float e = Vector3.Dot(d2, d2);
        float f = Vector3.Dot(d2, r);
        float t;

        if (a < 1e-10f)
        {
            s = 0f;
            t = e > 1e-10f ? Mathf.Clamp01(f / e) : 0f;
        }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e < 1e-10f)
            {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
            }
            else
            {
                float b = Vector3.Dot(d1, d2);
                float denom = a * e - b * b;
                s = denom > 1e-10f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                t = (b * s + f) / e;
                // When t leaves [0, 1], t is clamped to that end and s is recomputed against it.
                if (t < 0f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Mathf.Clamp01((b - c) / a);
                }
            }
        }

        sp = p0 + d1 * s;
        cp = q0 + d2 * t;
    }

    private static void Link(Chain a, Chain b, float f)
    {
        // Bones are paired by index, up to the shorter chain.
        int count = Mathf.Min(a.t.Length, b.t.Length);
        for (int i = 1; i < count; i++)
        {
            Vector3 goalA = Vector3.Lerp(a.lastTarget[i], a.target[i], f);
            Vector3 goalB = Vector3.Lerp(b.lastTarget[i], b.target[i], f);
            float rest = Vector3.Distance(goalA, goalB);
            Vector3 delta = b.pos[i] - a.pos[i];
            float dist = delta.magnitude;
            if (dist < 1e-6f) continue;

            // Each side moves a quarter of the gap error toward the animated spacing, half of it
            // in total; when dist is above rest, a moves toward b.
            Vector3 correction = delta * ((dist - rest) / dist * 0.25f);
            a.pos[i] += correction;
            b.pos[i] -= correction;
        }
    }

    private void Apply()
    {
        foreach (Chain chain in chains)
        {
            // Goes root to tip: turning bone i moves child i+1, so the next step reads the updated
            // position. The tip bone's own rotation is never changed.
            for (int i = 0; i < chain.t.Length - 1; i++)
            {
                Vector3 from = chain.t[i + 1].position - chain.t[i].position;
                Vector3 to = chain.pos[i + 1] - chain.t[i].position;
                if (from.sqrMagnitude < 1e-10f || to.sqrMagnitude < 1e-10f) continue;
                // A world-space turn that points the child at its particle; transform lengths stay
                // as they are.
                chain.t[i].rotation = Quaternion.FromToRotation(from, to) * chain.t[i].rotation;
            }
        }
    }

    /// <summary>
    /// One simulated chain as written in the JSON. stiffness, damping and inert are clamped to [0,
    /// 1] when used, radius is multiplied by scale, and maxAngle is in degrees.
    /// </summary>
    [Serializable]
    public class ChainDef
    {
        public string[] bones;
        public float stiffness;
        public float damping;
        public float inert;
        public float gravity;
        public float radius;
        public float maxAngle;
        public bool collide;
    }

    /// <summary>
    /// a and b are chain root bone names.
    /// </summary>
    [Serializable]
    public class LinkDef
    {
        public string a;
        public string b;
    }

    /// <summary>
    /// A capsule between two bones, with its radius multiplied by scale.
    /// </summary>
    [Serializable]
    public class ColliderDef
    {
        public string a;
        public string b;
        public float radius;
    }

    [Serializable]
    public class ScaleRef
    {
        public string a;
        public string b;
        public float length;
    }

    /// <summary>
    /// Root of the JSON file; the code falls back to empty arrays for any array that is null.
    /// </summary>
    [Serializable]
    public class Config
    {
        public ScaleRef scaleRef;
        public ChainDef[] chains;
        public LinkDef[] links;
        public ColliderDef[] colliders;
    }

    private class Chain
    {
        public ChainDef def;
        public Transform[] t;
        public Quaternion[] restRot;
        public Vector3[] restPos;
        /// <summary>
        /// pos and prev are world positions at this step and the one before; target and lastTarget
        /// are the animated pose this frame and last frame.
        /// </summary>
        public Vector3[] pos;
        public Vector3[] prev;
        public Vector3[] target;
        public Vector3[] lastTarget;
        public float[,] give;
    }

    private struct Capsule
    {
        public Transform a;
        public Transform b;
        public float radius;
    }
}
