// Stand-in for the Unity engine (UnityEngine): Rigidbody integration (gravity, forces, torques, damping, sleep), the plainest contact, and joints.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The members here take the default values 0 to 3, while Unity numbers them Force 0, Impulse
    /// 1, VelocityChange 2 and Acceleration 5, so a mode cast from an integer picks a different
    /// case here than in Unity.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    /// <summary>
    /// Unity's enum also has None (0) and Extrapolate. Here Interpolate is the only member and has
    /// the value 0, so the interpolation field of a new body reads Interpolate, where Unity's reads
    /// None. Step never reads it.
    /// </summary>
    public enum RigidbodyInterpolation { Interpolate }
    /// <summary>
    /// Unity's enum starts with Discrete (0) and also has ContinuousDynamic. Here Continuous is the
    /// value 0, so it is the default of collisionDetectionMode, where Unity's default is Discrete.
    /// The stepping in this file never reads the mode.
    /// </summary>
    public enum CollisionDetectionMode { Continuous, ContinuousSpeculative }
    [Flags]
    public enum RigidbodyConstraints
    {
        /// <summary>
        /// Unity's enum also has None, FreezePosition and FreezeAll. Only the single-axis flags and
        /// FreezeRotation exist here.
        /// </summary>
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112
    }

    public class Rigidbody : Component
    {
        [NonSerialized] internal static readonly List<Rigidbody> s_all = new();
        public float mass = 1f;
        Vector3 m_v, m_w;
        public Vector3 linearVelocity { get => m_v; set { m_v = value; WakeUp(); } }
        public Vector3 angularVelocity { get => m_w; set { m_w = value; WakeUp(); } }
        public float linearDamping, angularDamping = 0.05f;
        public bool useGravity = true, isKinematic, automaticCenterOfMass = true, automaticInertiaTensor = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public float maxAngularVelocity = 7f, maxLinearVelocity = 1e16f, maxDepenetrationVelocity = 1e10f, sleepThreshold = 0.005f;
        public int solverIterations = 6;
        Vector3 m_com, m_inertia = Vector3.one;
        Quaternion m_inertiaRot = Quaternion.identity;
        [NonSerialized] Vector3 m_acc, m_dv, m_angAcc, m_dw;
        [NonSerialized] Vector3? m_movePos;
        [NonSerialized] Quaternion? m_moveRot;
        [NonSerialized] bool m_sleeping;
        [NonSerialized] int m_still;

        public Rigidbody() { s_all.Add(this); }

        public Vector3 position { get => transform.position; set { transform.position = value; WakeUp(); } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; WakeUp(); } }

        // ---- mass distribution: automatic from the colliders of the body unless set
        [NonSerialized] (int, int) m_autoAt = (-1, -1);
        [NonSerialized] Vector3 m_autoCom, m_autoInertia;
        void Auto(out Vector3 com, out Vector3 inertia)
        {
            var key = (Time.frameCount, Engine.s_fixedSteps);
            if (m_autoAt != key) { AutoCompute(out m_autoCom, out m_autoInertia); m_autoAt = key; }
            com = m_autoCom; inertia = m_autoInertia;
        }
        void AutoCompute(out Vector3 com, out Vector3 inertia)
        {
            var t = transform; Vector3 sum = Vector3.zero; float vol = 0f;
            Vector3 mn = Vector3.one * float.MaxValue, mx = -mn;
            foreach (var c in m_go.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled || c.attachedRigidbody != this) continue;
                var b = c.bounds;
                Vector3 lmn = Vector3.one * float.MaxValue, lmx = -lmn;
                for (int i = 0; i < 8; i++)
                {
                    var p = Quaternion.Inverse(t.rotation) * (new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z) - t.position);
                    lmn = Vector3.Min(lmn, p); lmx = Vector3.Max(lmx, p);
                }
                var s = lmx - lmn; float v = Math.Max(s.x * s.y * s.z, 1e-6f);
                sum += (lmn + lmx) * 0.5f * v; vol += v;
                mn = Vector3.Min(mn, lmn); mx = Vector3.Max(mx, lmx);
            }
            if (vol <= 0f) { com = Vector3.zero; inertia = Vector3.one * mass; return; }
            com = sum / vol;
            var e = mx - mn;
            // Unity derives the centre of mass and the inertia from each collider's real shape.
            // Here the centre is the volume-weighted middle of each collider's box in body space,
            // and the inertia is that of one solid box around all of them carrying the whole mass.
            inertia = new Vector3(e.y * e.y + e.z * e.z, e.x * e.x + e.z * e.z, e.x * e.x + e.y * e.y) * (mass / 12f);
        }
        public Vector3 centerOfMass
        {
            get { if (!automaticCenterOfMass) return m_com; Auto(out var c, out _); return c; }
            set { m_com = value; automaticCenterOfMass = false; }
        }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        public Vector3 inertiaTensor
        {
            get { if (!automaticInertiaTensor) return m_inertia; Auto(out _, out var i); return i; }
            set { m_inertia = value; automaticInertiaTensor = false; }
        }
        public Quaternion inertiaTensorRotation { get => m_inertiaRot; set => m_inertiaRot = value; }

        // I_world^-1 * v
        Vector3 InvInertia(Vector3 v)
        {
            var r = transform.rotation * m_inertiaRot; var I = inertiaTensor;
            var l = Quaternion.Inverse(r) * v;
            return r * new Vector3(I.x > 0 ? l.x / I.x : 0f, I.y > 0 ? l.y / I.y : 0f, I.z > 0 ? l.z / I.z : 0f);
        }

        // ---- forces
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            WakeUp();
            float im = mass > 0f ? 1f / mass : 0f;
            switch (mode)
            {
                case ForceMode.Force: m_acc += force * im; break;
                case ForceMode.Acceleration: m_acc += force; break;
                case ForceMode.Impulse: m_dv += force * im; break;
                default: m_dv += force; break;
            }
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (torque.sqrMagnitude > 0f) WakeUp();
            switch (mode)
            {
                case ForceMode.Force: m_angAcc += InvInertia(torque); break;
                case ForceMode.Acceleration: m_angAcc += torque; break;
                case ForceMode.Impulse: m_dw += InvInertia(torque); break;
                default: m_dw += torque; break;
            }
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void MovePosition(Vector3 position) { m_movePos = position; WakeUp(); }
        public void MoveRotation(Quaternion rot) { m_moveRot = rot; WakeUp(); }
        public void Sleep() { m_sleeping = true; m_v = m_w = Vector3.zero; m_acc = m_dv = m_angAcc = m_dw = Vector3.zero; }
        public void WakeUp() { m_sleeping = false; m_still = 0; }
        public bool IsSleeping() => m_sleeping;

        // One fixed step of every body in the scene.
        internal static void Simulate(float dt)
        {
            s_all.RemoveAll(b => b.m_dead);
            Joint.s_all.RemoveAll(j => j.m_dead);
            // Only a ConfigurableJoint whose three linear motions are all Limited does anything
            // here, through Pull. Angular motions, Locked or Free axes and every other joint type
            // are not enforced, while Unity's solver keeps them all.
            foreach (var j in Joint.s_all.ToArray()) if (j is ConfigurableJoint cj && j.m_go.activeInHierarchy) cj.Pull();
            foreach (var b in s_all.ToArray())
                if (!b.m_dead && b.m_go != null && b.m_go.activeInHierarchy) b.Step(dt);
            // contact: the awake bodies against the solid colliders about them
            s_solid.Clear();
            if (!s_all.Exists(b => b.Moving)) return;
            foreach (var c in Collider.s_all)
                if (!c.isTrigger && c.Usable) s_solid.Add((c, c.bounds, c.attachedRigidbody));
            foreach (var b in s_all.ToArray()) if (b.Moving) b.Contact(dt);
            foreach (var b in s_all) if (b.Moving) b.SleepWhenStill();
        }

        bool Moving => !m_dead && !isKinematic && !m_sleeping && m_go != null && m_go.activeInHierarchy;

        // ---- contact, the plainest: this body's solid colliders that overlap another solid collider (or the terrain) are pushed
        // out along the normal and lose the speed into it; both sides hear OnCollisionEnter, then OnCollisionStay while it lasts.
        struct Touch { public Collider mine, other; public Rigidbody body; public Vector3 point, normal; public float depth; }
        static readonly List<(Collider c, Bounds b, Rigidbody body)> s_solid = new();
        static readonly List<(Vector3 p, float r)> s_samples = new();
        [NonSerialized] HashSet<Collider> m_touching = new();

        static bool Overlap(Bounds a, Bounds b)
        {
            Vector3 d = a.center - b.center, e = a.extents + b.extents;
            return Math.Abs(d.x) <= e.x && Math.Abs(d.y) <= e.y && Math.Abs(d.z) <= e.z;
        }

        // The deepest of the sample spheres of `sampled` (moved by `step` in this step) in `shape`; flip: `sampled` is the other side.
        static void Probe(Collider sampled, Collider shape, Vector3 step, bool flip, ref Touch deepest)
        {
            s_samples.Clear();
            sampled.Samples(s_samples);
            foreach (var (p, r) in s_samples)
                if (shape.Penetration(p, r, p - step, out var n, out float d) && d > deepest.depth)
                {
                    deepest.depth = d; deepest.point = p - n * r; deepest.normal = flip ? -n : n;
                    deepest.mine = flip ? shape : sampled; deepest.other = flip ? sampled : shape;
                }
        }

        void Contact(float dt)
        {
            var mine = s_solid.FindAll(s => s.body == this);
            if (mine.Count == 0) return;
            var all = mine[0].b;
            foreach (var m in mine) all.Encapsulate(m.b);
            var touches = new List<Touch>();
            foreach (var o in s_solid)
            {
                if (o.body == this || !Overlap(all, o.b)) continue;
                var t = new Touch { body = o.body };
                var step = (m_v - (o.body != null ? o.body.m_v : Vector3.zero)) * dt;
                foreach (var m in mine)
                {
                    if (!Overlap(m.b, o.b) || Physics.GetIgnoreLayerCollision(m.c.m_go.layer, o.c.m_go.layer) || Physics.GetIgnoreCollision(m.c, o.c)) continue;
                    Probe(m.c, o.c, step, false, ref t);
                    Probe(o.c, m.c, -step, true, ref t);
                }
                if (t.depth > 0f) touches.Add(t);
            }
            touches.Sort((a, b) => b.depth.CompareTo(a.depth));
            // out along the normals, the speed into each surface taken (bounce and friction by the materials)
            Vector3 v0 = m_v, moved = Vector3.zero;
            var impulses = new Vector3[touches.Count];
            for (int i = 0; i < touches.Count; i++)
            {
                var t = touches[i];
                float left = t.depth - Vector3.Dot(moved, t.normal);
                if (left > 0f) moved += t.normal * left;
                var rel = m_v - (t.body != null ? t.body.m_v : Vector3.zero);
                float vn = Vector3.Dot(rel, t.normal);
                if (vn >= 0f) continue;
                PhysicsMaterial a = t.mine.sharedMaterial, b = t.other.sharedMaterial;
                bool least = a?.frictionCombine == PhysicsMaterialCombine.Minimum || b?.frictionCombine == PhysicsMaterialCombine.Minimum;
                float fa = a?.dynamicFriction ?? 0.6f, fb = b?.dynamicFriction ?? 0.6f, ba = a?.bounciness ?? 0f, bb = b?.bounciness ?? 0f;
                // Only dynamicFriction is used, and staticFriction is ignored. A Minimum combine
                // on either side wins, and every other combine, including Multiply and Maximum,
                // falls back to the average; Unity honours all four modes and applies static
                // friction at rest.
                float mu = least ? Math.Min(fa, fb) : (fa + fb) * 0.5f;
                float e = -vn < Physics.bounceThreshold ? 0f : a?.bounceCombine == PhysicsMaterialCombine.Minimum || b?.bounceCombine == PhysicsMaterialCombine.Minimum ? Math.Min(ba, bb) : (ba + bb) * 0.5f;
                var tan = rel - t.normal * vn; float tl = tan.magnitude;
                var dv = -t.normal * vn * (1f + e);
                if (tl > 1e-6f) dv -= tan / tl * Math.Min(tl, mu * -vn);
                // Only this body's velocity changes. The other body, even a dynamic one, gets no
                // opposite impulse, whereas PhysX shares the impulse between two dynamic bodies by
                // their masses.
                m_v += dv;
                impulses[i] = dv * mass;
            }
            if (moved.sqrMagnitude > 0f) transform.position += moved;
            // the messages, to this body and to what it met (a moving body tells its own side)
            var now = new HashSet<Collider>();
            for (int i = 0; i < touches.Count && !m_dead; i++)
            {
                var t = touches[i];
                bool enter = !m_touching.Contains(t.other);
                now.Add(t.other);
                var rel = (t.body != null ? t.body.m_v : Vector3.zero) - v0;
                Engine.SendCollision(m_go, new Collision { collider = t.other, relativeVelocity = rel, impulse = impulses[i],
                    contacts = new[] { new ContactPoint(t.point, t.normal, t.mine, t.other, -t.depth, impulses[i]) } }, enter);
                if (t.body == null || !t.body.Moving)
                    Engine.SendCollision(t.body != null ? t.body.m_go : t.other.m_go, new Collision { collider = t.mine, relativeVelocity = -rel, impulse = -impulses[i],
                        contacts = new[] { new ContactPoint(t.point, -t.normal, t.other, t.mine, -t.depth, -impulses[i]) } }, enter);
            }
            // A collider that is no longer touched is simply dropped from the set, and this method
            // sends it no message, while Unity sends OnCollisionExit when a contact ends.
            m_touching = now;
        }

        void Step(float dt)
        {
            var t = transform;
            if (m_movePos.HasValue) { t.position = m_movePos.Value; m_movePos = null; }
            if (m_moveRot.HasValue) { t.rotation = m_moveRot.Value; m_moveRot = null; }
            if (isKinematic || m_sleeping) { m_acc = m_dv = m_angAcc = m_dw = Vector3.zero; return; }
            var v = linearVelocity + (useGravity ? Physics.gravity : Vector3.zero) * dt + m_acc * dt + m_dv;
            var w = angularVelocity + m_angAcc * dt + m_dw;
            m_acc = m_dv = m_angAcc = m_dw = Vector3.zero;
            v *= 1f / (1f + linearDamping * dt);
            w *= 1f / (1f + angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            if (v.magnitude > maxLinearVelocity) v = v.normalized * maxLinearVelocity;
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0; if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0; if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0; if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0; if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
            m_v = v; m_w = w;
            // move: the centre of mass translates, the body turns about it
            var com = centerOfMass; var rot = t.rotation;
            var wc = t.position + rot * com + v * dt;
            float ang = w.magnitude * dt;
            if (ang > 1e-9f) rot = Quaternion.AngleAxis(ang * Mathf.Rad2Deg, w / w.magnitude) * rot;
            t.rotation = rot;
            t.position = wc - rot * com;
        }

        // sleep when still for a while, after the contacts (PhysX's mass-normalised kinetic energy against the threshold)
        void SleepWhenStill()
        {
            if (0.5f * (m_v.sqrMagnitude + m_w.sqrMagnitude) < sleepThreshold) { if (++m_still > 20) Sleep(); }
            else m_still = 0;
        }
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public struct SoftJointLimit { public float limit, contactDistance; }
    public struct SoftJointLimitSpring { public float spring, damper; }

    public class Joint : Component
    {
        [NonSerialized] internal static readonly List<Joint> s_all = new();
        public Joint() { s_all.Add(this); }
        public Rigidbody connectedBody;
        public Vector3 anchor, connectedAnchor, axis = Vector3.right;
        public bool autoConfigureConnectedAnchor = true, enableCollision;
        public float connectedMassScale = 1f;
    }
    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public SoftJointLimit linearLimit;
        public SoftJointLimitSpring linearLimitSpring;

        // The limited linear motion as a soft rope: beyond the limit a spring-damper pulls both ends together.
        internal void Pull()
        {
            var rb = GetComponent<Rigidbody>();
            if (rb == null || xMotion != ConfigurableJointMotion.Limited || yMotion != ConfigurableJointMotion.Limited || zMotion != ConfigurableJointMotion.Limited) return;
            var o = connectedBody != null && connectedBody.gameObject != null && !connectedBody.m_dead ? connectedBody : null;
            Vector3 a = transform.TransformPoint(anchor), b = o != null ? o.transform.TransformPoint(connectedAnchor) : connectedAnchor;
            var d = b - a; float len = d.magnitude, stretch = len - linearLimit.limit;
            if (stretch <= 0f || len < 1e-6f) return;
            var dir = d / len;
            float vrel = Vector3.Dot((o != null ? o.GetPointVelocity(b) : Vector3.zero) - rb.GetPointVelocity(a), dir);
            if (linearLimitSpring.spring > 0f)
            {
                float f = Math.Max(0f, linearLimitSpring.spring * stretch + linearLimitSpring.damper * vrel);
                rb.AddForceAtPosition(dir * f, a);
                if (o != null) o.AddForceAtPosition(-dir * f * connectedMassScale, b);
            }
            else
            {
                rb.AddForce(dir * (Math.Max(0f, vrel) + stretch / Time.fixedDeltaTime), ForceMode.VelocityChange);
            }
        }
    }
}
