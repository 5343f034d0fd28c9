/*
 * Poses a four-legged model every frame so it follows a player. AttachTo loads a reference prefab
 * and adds the component. Setup stores the prefab's local pose for every bone whose name matches,
 * measures the pelvis offset and thigh length, and registers the legs it finds. LateUpdate resets
 * those bones to the stored pose, derives speed, airborne and crouch blends from the player's
 * movement, and places the pelvis at the player's feet. It then swings the leg joints through a
 * shared gait cycle and tilts the neck and head with camera pitch.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace PritaRio
{
    [DefaultExecutionOrder(9000)]
    public class DogDriver : MonoBehaviour
    {
        /// <summary>
        /// Bones found by name in the prefab, with the prefab's local pose. Restoring these every
        /// frame keeps Turn's rotations from piling up across frames.
        /// </summary>
        private readonly List<Rest> rest = new List<Rest>();
        /// <summary>
        /// Holds only legs whose upper bone exists. Lower and foot may be null, and Turn skips null
        /// bones.
        /// </summary>
        private readonly List<Leg> legs = new List<Leg>();

        private struct Rest
        {
            public Transform t;
            public Vector3 pos;
            public Quaternion rot;
        }

        private struct Leg
        {
            public Transform upper, lower, foot;
            /// <summary>
            /// Offset in radians added to the shared phase. Front-left and rear-right use 0 and the
            /// other two use π, so diagonal legs move together.
            /// </summary>
            public float phase;
            public bool front;
        }

        private PlayerControllerB owner;
        private Transform pelvis, neck, head, thigh, calf;
        private Vector3 pelvisOffset;
        private Quaternion pelvisRot;
        private float thighLen;
        private Vector3 lastFeet;
        private float speed, phase, crouch, air;
        /// <summary>
        /// Set on enable so the first frame does not read a velocity from a stale lastFeet.
        /// </summary>
        private bool fresh = true;

        public static void AttachTo(GameObject model, string prefab, PlayerControllerB owner)
        {
            // Returns early if the model already has this component.
            if (model == null || owner == null || model.GetComponent<DogDriver>() != null) return;
            GameObject asset = Bundles.LoadPrefab(prefab);
            if (asset == null) return;
            model.AddComponent<DogDriver>().Setup(asset, owner);
        }

        private void Setup(GameObject asset, PlayerControllerB player)
        {
            owner = player;
            var assetBones = new Dictionary<string, Transform>();
            // When several transforms share a name, the first one found is kept.
            foreach (var t in asset.GetComponentsInChildren<Transform>(true))
                if (!assetBones.ContainsKey(t.name)) assetBones[t.name] = t;

            var mine = new Dictionary<string, Transform>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                // Skips the model root so the rest-pose reset never moves the object that carries
                // this component.
                if (t == transform || mine.ContainsKey(t.name)) continue;
                mine[t.name] = t;
                if (assetBones.TryGetValue(t.name, out Transform src))
                {
                    rest.Add(new Rest { t = t, pos = src.localPosition, rot = src.localRotation });
                }
            }

            Transform MyBone(string n) => mine.TryGetValue(n, out Transform t) ? t : null;
            Transform AssetBone(string n) => assetBones.TryGetValue(n, out Transform t) ? t : null;
            pelvis = MyBone("pelvis"); neck = MyBone("neck_01"); head = MyBone("head");
            thigh = MyBone("thigh_l"); calf = MyBone("calf_l");
            Transform root = asset.transform;
            // The head reference prefers neck_01 and falls back to head.
            Transform assetPelvis = AssetBone("pelvis"), assetHead = AssetBone("neck_01") ?? AssetBone("head");
            if (pelvis == null || assetPelvis == null || assetHead == null || thigh == null || calf == null)
            {
                Plugin.Log.LogWarning("DogDriver on " + name + ": missing bones, not driven");
                enabled = false;
                return;
            }

            // Horizontal vector from the pelvis to the neck in prefab-root space. Zeroing y leaves
            // only its heading.
            Vector3 spine = root.InverseTransformPoint(assetHead.position) - root.InverseTransformPoint(assetPelvis.position);
            spine.y = 0f;
            // Turns that heading onto +Z, so the pelvis offset and rotation are stored as if the
            // model faced forward. A spine along +X gives a 90 degree yaw.
            Quaternion align = Quaternion.FromToRotation(spine.normalized, Vector3.forward);
            pelvisOffset = align * root.InverseTransformPoint(assetPelvis.position);
            pelvisRot = align * (Quaternion.Inverse(root.rotation) * assetPelvis.rotation);
            thighLen = Vector3.Distance(root.InverseTransformPoint(AssetBone("thigh_l").position), root.InverseTransformPoint(AssetBone("calf_l").position));

            AddLeg("upperarm_l", "lowerarm_l", "hand_l", 0f, true);
            AddLeg("upperarm_r", "lowerarm_r", "hand_r", Mathf.PI, true);
            AddLeg("thigh_l", "calf_l", "foot_l", Mathf.PI, false);
            AddLeg("thigh_r", "calf_r", "foot_r", 0f, false);
            Plugin.Log.LogInfo($"DogDriver on {name}: {rest.Count} bones, {legs.Count} legs");

            void AddLeg(string u, string l, string f, float ph, bool front)
            {
                Transform up = MyBone(u);
                if (up != null) legs.Add(new Leg { upper = up, lower = MyBone(l), foot = MyBone(f), phase = ph, front = front });
            }
        }

        private void OnEnable() => fresh = true;

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (owner == null || pelvis == null || dt <= 0f) return;

            foreach (Rest r in rest)
            {
                r.t.localPosition = r.pos;
                r.t.localRotation = r.rot;
            }

            // Ratio of the live thigh length to the prefab's. A live length of 0.5 against a
            // prefab length of 0.25 gives a scale of 2.
            float modelScale = thighLen > 1e-5f ? Vector3.Distance(thigh.position, calf.position) / thighLen : transform.lossyScale.y;
            Vector3 feet = owner.transform.position;
            Vector3 vel = feet - lastFeet;
            vel.y = 0f;
            lastFeet = feet;
            // A jump of more than 3 units in one frame counts as a teleport, so it is read as no
            // movement and speed resets.
            if (fresh || vel.magnitude > 3f) { vel = Vector3.zero; fresh = false; speed = 0f; }
            // Exponential smoothing that does not depend on frame rate. At 60 fps the blend factor
            // is about 0.15.
            speed = Mathf.Lerp(speed, vel.magnitude / dt, 1f - Mathf.Exp(-10f * dt));
            bool grounded = owner.thisController == null || owner.thisController.isGrounded || owner.isClimbingLadder;
            // air reaches its target in 1/6 second, and crouch reaches its target in 0.2 second.
            air = Mathf.MoveTowards(air, grounded ? 0f : 1f, dt * 6f);
            crouch = Mathf.MoveTowards(crouch, owner.isCrouching ? 1f : 0f, dt * 5f);

            float rideHeight = pelvisOffset.y * modelScale;
            float stride = Mathf.Max(0.05f, rideHeight * 2.6f);
            float gait = Mathf.Clamp01(speed / 1.2f) * (1f - air);
            // One full cycle per stride of distance. At speed 2.6 with a 1.3 stride, the legs do
            // two cycles a second.
            phase = Mathf.Repeat(phase + speed / stride * 2f * Mathf.PI * dt, 2f * Mathf.PI);

            Quaternion flat = Quaternion.Euler(0f, owner.transform.eulerAngles.y, 0f);
            Vector3 fwd = flat * Vector3.forward;
            // Bobs twice per cycle, and a full crouch lowers the pelvis by 30% of ride height.
            float bob = rideHeight * (0.05f * gait * Mathf.Cos(2f * phase) - 0.3f * crouch);
            pelvis.SetPositionAndRotation(feet + flat * (pelvisOffset * modelScale) + Vector3.up * bob, flat * pelvisRot);

            Vector3 legAxis = Vector3.Cross(Vector3.down, fwd).normalized;
            // Ramps from 0 at speed 4.5 to 1 at 6.5, raising the swing amplitude from 26 to 36
            // degrees at full gait.
            float run = Mathf.Clamp01((speed - 4.5f) / 2f);
            float amp = (26f + 10f * run) * gait;
            foreach (Leg leg in legs)
            {
                float t = phase + leg.phase;
                float swing = amp * Mathf.Sin(t);
                // Nonzero only in the half of the cycle where the cosine is positive.
                float push = Mathf.Max(0f, Mathf.Cos(t)) * gait;
                float upper, lower, foot;
                if (leg.front)
                {
                    upper = swing - 15f * crouch + 30f * air;
                    lower = -35f * push + 30f * crouch - 20f * air;
                    foot = 15f * push;
                }
                else
                {
                    upper = swing + 30f * crouch - 30f * air;
                    lower = -30f * push - 60f * crouch;
                    foot = 20f * push + 30f * crouch;
                }
                Turn(leg.upper, legAxis, upper);
                Turn(leg.lower, legAxis, lower);
                Turn(leg.foot, legAxis, foot);
            }

            float pitch = 0f;
            if (owner.gameplayCamera != null)
            {
                pitch = owner.gameplayCamera.transform.localEulerAngles.x;
                // Euler angles come back in the range 0–360, so 350 becomes -10 here.
                if (pitch > 180f) pitch -= 360f;
                pitch = Mathf.Clamp(pitch, -50f, 50f);
            }
            Vector3 aim = Vector3.Cross(fwd, Vector3.down).normalized;
            // Splits the pitch between the bones, 40% to the neck and 60% to the head.
            Turn(neck, aim, pitch * 0.4f);
            Turn(head, aim, pitch * 0.6f);
        }

        /// <summary>
        /// Rotates about a world axis on top of the bone's current world rotation. A null bone or
        /// zero degrees leaves it unchanged.
        /// </summary>
        private static void Turn(Transform t, Vector3 worldAxis, float degrees)
        {
            if (t != null && degrees != 0f) t.rotation = Quaternion.AngleAxis(degrees, worldAxis) * t.rotation;
        }
    }
}
