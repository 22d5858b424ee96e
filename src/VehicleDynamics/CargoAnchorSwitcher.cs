namespace VehicleDynamics
{
    using UnityEngine;

    /// <summary>
    /// A place of the machine where the cargo can ride.
    /// </summary>
    public class CargoAnchorSwitcher : MonoBehaviour
    {
        public void Anchor(CargoManager cargo)
        {
            cargo.transform.parent = transform;
            cargo.transform.localPosition = Vector3.zero;
        }

        public void Release(CargoManager cargo)
        {
            if (cargo.transform.parent == transform) cargo.transform.parent = null;
        }
    }
}
