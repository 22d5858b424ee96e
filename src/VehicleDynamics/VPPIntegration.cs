namespace VehicleDynamics
{
    using UnityEngine;

    /// <summary>
    /// Links the machine to the parts of its VPP vehicle.
    /// </summary>
    public class VPPIntegration : MonoBehaviour
    {
        /// <summary>
        /// The direction transforms of the swing, boom, arm and bucket joints, in this order.
        /// </summary>
        public Transform[] miscellaneousTransforms;
    }
}
