// Stand-in for Unity's Transform: parent/children hierarchy, local and world position, rotation, scale.
// World position = parent.position + parent.rotation * (parent.lossyScale-scaled localPosition).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? local.x / s.x : 0, s.y != 0 ? local.y / s.y : 0, s.z != 0 ? local.z / s.z : 0);
        }

        public Transform parent => parentTransform;

        // Re-parenting keeps the world position when worldPositionStays; active states follow the new parent.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            var before = GameObject.ActiveStates(this);
            SetParentQuiet(parent);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            GameObject.ApplyActiveChanges(before);
        }

        internal void SetParentQuiet(Transform parent)
        {
            if (parentTransform != null)
            {
                // A detached child stays in the scene of its former root.
                gameObject.sceneHandle = root.gameObject.sceneHandle;
                parentTransform.children.Remove(this);
            }
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (t == parent) return true;
            return false;
        }
    }
}

namespace UnityEngine
{
    // Stand-in for Unity's RectTransform (a UI object's Transform): a rectangle in its parent.
    public sealed class RectTransform : Transform
    {
    }
}
