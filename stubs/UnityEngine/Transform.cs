// Stand-in for Unity's Transform: position, rotation and scale relative to a parent, and the
// children of an object. World values compose the parent's position and rotation.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform(GameObject go) { m_gameObject = go; }

        public Transform parent { get { return m_parent; } }
        public Transform GetChild(int index) { return m_children[index]; }
        internal List<Transform> Children() { return new List<Transform>(m_children); }
        public IEnumerator GetEnumerator() { return Children().GetEnumerator(); }

        public Vector3 position
        {
            // World position leaves every parent's localScale out, while Unity scales a child's
            // offset by it; SetParent with worldPositionStays likewise keeps position and rotation
            // but not world scale, unlike Unity.
            get { return m_parent ? m_parent.position + m_parent.rotation * localPosition : localPosition; }
            set { localPosition = m_parent ? Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent ? m_parent.rotation * localRotation : localRotation; }
            set { localRotation = m_parent ? Quaternion.Inverse(m_parent.rotation) * value : value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if ((object)m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if ((object)newParent != null) newParent.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }
    }
}
