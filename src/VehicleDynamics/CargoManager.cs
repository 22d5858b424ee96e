namespace VehicleDynamics
{
    using UnityEngine;

    /// <summary>
    /// The cargo of a machine: it rides on the CargoAnchorSwitcher that anchors it.
    /// </summary>
    public class CargoManager : MonoBehaviour
    {
    }
}
