namespace VehicleDynamics
{
    using UnityEngine;

    /// <summary>
    /// The physics values of one excavator joint: its base rates and gravity as VPP had them, the speed rate
    /// applied over them, and the collision that its checker reports.
    /// </summary>
    public struct JointPhysicsValues
    {
        public bool isWorking;
        public Transform directionTransform;
        public float baseExtendRate;
        public float baseContractRate;
        public float baseGravityFactor;
        public float modifiedSpeedRate;
        public float hydraulicCompressionLevel;
        public Vector3 collisionPoint;
        public Vector3 collisionNormal;
    }

    public partial class Excavator
    {
        protected JointPhysicsValues SwingValues;
        protected JointPhysicsValues BoomValues;
        protected JointPhysicsValues ArmValues;
        protected JointPhysicsValues RearBucketValues;
        protected JointPhysicsValues FrontBucketValues;
    }
}
