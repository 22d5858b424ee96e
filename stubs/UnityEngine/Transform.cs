// Stand-in for the Unity engine (UnityEngine): Transform, with a parent hierarchy, position and rotation (no scale).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return _parent; }
            set
            {
                // Keeps the world position and rotation, as SetParent does by default
                var p = position;
                var r = rotation;
                // Nothing here stops the parent from being this transform or one of its
                // descendants, unlike Unity, which rejects such a parent with an error.
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void LookAt(Transform target)
        {
            var forward = target.position - position;
            if (forward != Vector3.zero) rotation = Quaternion.LookRotation(forward);
        }
    }
}
