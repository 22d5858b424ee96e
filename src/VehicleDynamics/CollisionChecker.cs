namespace VehicleDynamics
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Reports the collision of the part it sits on: the contact point and normal while it touches
    /// something, zero when the contact ends.
    /// </summary>
    public class CollisionChecker : MonoBehaviour
    {
        public event Action OnCollision;

        public Vector3 CollisionPoint { get; private set; }
        public Vector3 CollisionNormal { get; private set; }

        void OnCollisionEnter(Collision collision) => OnCollisionStay(collision);

        void OnCollisionStay(Collision collision)
        {
            var contact = collision.GetContact(0);
            CollisionPoint = contact.point;
            CollisionNormal = contact.normal;
            OnCollision?.Invoke();
        }

        void OnCollisionExit(Collision collision)
        {
            CollisionPoint = Vector3.zero;
            CollisionNormal = Vector3.zero;
            OnCollision?.Invoke();
        }
    }
}
