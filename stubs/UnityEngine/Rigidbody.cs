// Stand-in for the Unity engine (UnityEngine): Rigidbody integration (gravity, forces, torques, damping, sleep) and joints.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousSpeculative = 3 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112
    }

    public class Rigidbody : Component
    {
        [NonSerialized] internal static readonly List<Rigidbody> s_all = new();
        public float mass = 1f;
        Vector3 m_v, m_w;
        public Vector3 linearVelocity { get => m_v; set { m_v = value; if (value.sqrMagnitude > 0f) WakeUp(); } }
        public Vector3 angularVelocity { get => m_w; set { m_w = value; if (value.sqrMagnitude > 0f) WakeUp(); } }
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
            if (force.sqrMagnitude > 0f) WakeUp();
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
            foreach (var j in Joint.s_all.ToArray()) if (j is ConfigurableJoint cj && j.m_go.activeInHierarchy) cj.Pull();
            foreach (var b in s_all.ToArray())
                if (!b.m_dead && b.m_go != null && b.m_go.activeInHierarchy) b.Step(dt);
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
            // sleep when still for a while (PhysX's mass-normalised kinetic energy against the threshold)
            if (0.5f * (v.sqrMagnitude + w.sqrMagnitude) < sleepThreshold) { if (++m_still > 20) Sleep(); }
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
