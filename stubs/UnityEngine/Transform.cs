// Stand-in for the Unity engine (UnityEngine): Transform, a real parent/child hierarchy of TRS transforms.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new();
        [NonSerialized] internal Vector3 m_lp, m_ls = Vector3.one;
        [NonSerialized] internal Quaternion m_lr = Quaternion.identity;

        internal Transform() { }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();

        internal void SetParentRaw(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            for (var a = p; a != null; a = a.m_parent) if (a == this) return;
            Vector3 pos = position, sc = lossyScale; Quaternion rot = rotation;
            bool was = m_go.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                if (p == null) m_ls = sc;
                else { var ps = p.lossyScale; m_ls = new Vector3(Div(sc.x, ps.x), Div(sc.y, ps.y), Div(sc.z, ps.z)); }
            }
            if (m_go.activeInHierarchy != was) m_go.Activate(!was);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition { get => m_lp; set => m_lp = value; }
        public Quaternion localRotation { get => m_lr; set => m_lr = value; }
        public Vector3 localScale { get => m_ls; set => m_ls = value; }
        public Vector3 localEulerAngles { get => m_lr.eulerAngles; set => m_lr = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent == null ? m_lp : m_parent.TransformPoint(m_lp);
            set => m_lp = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_lr : m_parent.rotation * m_lr;
            set => m_lr = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// The scales are multiplied axis by axis, and any rotation between levels is ignored.
        /// Unity derives lossyScale from the world matrix, so the two differ under a rotated parent
        /// whose scale is not uniform.
        /// </summary>
        public Vector3 lossyScale => m_parent == null ? m_ls : Vector3.Scale(m_parent.lossyScale, m_ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_lp, m_lr, m_ls) : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_lp, m_lr, m_ls);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        // Each level applies its own TRS: the composition of the parents' matrices.
        public Vector3 TransformPoint(Vector3 p) { var q = m_lr * Vector3.Scale(m_ls, p) + m_lp; return m_parent == null ? q : m_parent.TransformPoint(q); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(m_lr) * (p - m_lp));
        }
        public Vector3 TransformVector(Vector3 v) { var q = m_lr * Vector3.Scale(m_ls, v); return m_parent == null ? q : m_parent.TransformVector(q); }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (m_parent != null) v = m_parent.InverseTransformVector(v);
            return Unscale(Quaternion.Inverse(m_lr) * v);
        }
        Vector3 Unscale(Vector3 v) => new Vector3(Div(v.x, m_ls.x), Div(v.y, m_ls.y), Div(v.z, m_ls.z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.m_children) if (c.m_go.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
    }
}
