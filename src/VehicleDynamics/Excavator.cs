/*
 * Shared arm logic for excavator-type machines that drive an ExcavatorLoaderControl: swing, boom,
 * arm and two bucket joints. Base rates and gravity factors are cached from the control, and the
 * effective rate written back is base rate times a per-joint modifier times an overall rate, the
 * product of all registered modifiers. Collision checkers feed hit points into each joint's
 * record; while any hit is present, every joint's input gravity is raised and hydraulic creep
 * restarts, and subclasses query IsAffectedByCollision to stop motion toward the obstacle.
 * SetVehicleInParent must run before the other methods, since it creates the collections and
 * caches the joint data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VehiclePhysics;
using VehiclePhysics.Specialized;

namespace VehicleDynamics
{
    public partial class Excavator
    {
       /// <summary>
       /// Ordered from the base outward; IsAffectedByCollision relies on this order to decide which
       /// joints a movement can push into an obstacle.
       /// </summary>
       protected enum Joint { Swing, Boom, Arm, Bucket };
        public enum Type { Backhoe, Loader}

        protected ExcavatorLoaderControl excavatorControl;

        public bool Enabled { get; set; } = true;
        /// <summary>
        /// True while at least one blocker is registered through SetBlocked.
        /// </summary>
        protected bool isBlocked;

        private ExcavatorSettings settings;
        private IEngine engine;
        private Vehicle vehicle;

        /// <summary>
        /// Indexed by joint: 0 swing, 1 boom, 2 arm, 3 rear bucket, and an optional 4 combined with
        /// 3 for the bucket; OnCollision needs at least four.
        /// </summary>
        private CollisionChecker[] collisionCheckers;

        /// <summary>
        /// Identities currently blocking; duplicates are not added, so one SetBlocked(x, false)
        /// undoes any number of SetBlocked(x, true).
        /// </summary>
        private List<object> blockersList;
        /// <summary>
        /// One rate per identity; entries are never removed, so a caller sets its rate back to 1 to
        /// stop limiting.
        /// </summary>
        private Dictionary<object, float> rateModifiersDict;

        /// <summary>
        /// Product of every value in rateModifiersDict; 1 while it is empty.
        /// </summary>
        private float overallSpeedRate = 1.0f;
        /// <summary>
        /// False while parameter editing is on; then no rate or gravity is written to the control.
        /// </summary>
        private bool enablePhysicsModify = true;

        /// <summary>
        /// Subscribes to every collision checker, inactive ones included, and caches joint values;
        /// calling it twice would subscribe OnCollision twice.
        /// </summary>
        protected void SetVehicleInParent(Vehicle _vehicle)
        {
            engine = _vehicle.GetInteriorComponent<IEngine>();
            excavatorControl = _vehicle.VehicleBase.GetComponent<ExcavatorLoaderControl>();
            collisionCheckers = _vehicle.VehicleBase.GetComponentsInChildren<CollisionChecker>(true);
            foreach (CollisionChecker checker in collisionCheckers)
                checker.OnCollision += OnCollision;
            blockersList = new List<object>();
            rateModifiersDict = new Dictionary<object, float>();
            vehicle = _vehicle;
            CacheJointsInfo(vehicle);
        }

        protected void SetSettings(ExcavatorSettings _settings)
        {
            settings = _settings;
        }

        /// <param name="value"> rate modifier </param>
        public void SetSwingSpeedRate(float value)
        {
            // Stores the modifier even when writing is off, so it applies once editing ends; swing
            // uses only the extend base rate.
            SwingValues.modifiedSpeedRate = value;
            if (enablePhysicsModify)
                excavatorControl.swingRate = SwingValues.baseExtendRate * SwingValues.modifiedSpeedRate * overallSpeedRate;
        }

        /// <param name="value"> rate modifier </param>
        public void SetBoomSpeedRate(float value)
        {
            // Both contract and extend rates get the same modifier.
            BoomValues.modifiedSpeedRate = value;
            if (enablePhysicsModify)
            {
                excavatorControl.boomContractRate = BoomValues.baseContractRate * BoomValues.modifiedSpeedRate * overallSpeedRate;
                excavatorControl.boomExtendRate = BoomValues.baseExtendRate * BoomValues.modifiedSpeedRate * overallSpeedRate;
            }
        }

        /// <param name="value"> rate modifier </param>
        public void SetArmSpeedRate(float value)
        {
            ArmValues.modifiedSpeedRate = value;
            if (enablePhysicsModify)
            {
                excavatorControl.armContractRate = ArmValues.baseContractRate * ArmValues.modifiedSpeedRate * overallSpeedRate;
                excavatorControl.armExtendRate = ArmValues.baseExtendRate * ArmValues.modifiedSpeedRate * overallSpeedRate;
            }
        }

        public bool AguilonMode { get; private set; } = false;
        public void SetAguilonMode(bool _enable) => AguilonMode = _enable;

        /// <param name="blocker"> identity of the object that is setting it as blocked </param>
        /// <param name="blocked"> enable or disable blocking from this instance by identity </param>
        public void SetBlocked(object blocker, bool blocked)
        {
            if (blocked)
            {
                if(!blockersList.Contains(blocker))
                    blockersList.Add(blocker);
            }
            else
            {
                if (blockersList.Contains(blocker))
                    blockersList.Remove(blocker);
            }

            if(isBlocked != (blockersList.Count > 0))
                isBlocked = blockersList.Count > 0;
        }

        /// <summary>
        /// Sets the overall movement limiter of the excavator
        /// </summary>
        /// <param name="identity"> a unique identifier used for changing its entry on the rates list </param>
        /// <param name="rate"> the value of the rate modifier </param>
        public void SetOverallSpeedRate(object identity, float rate)
        {
            // control overall rate
            if (!rateModifiersDict.ContainsKey(identity))
                rateModifiersDict.Add(identity, rate);
            else
                rateModifiersDict[identity] = rate;

            // Recomputed from scratch as a product: modifiers 0.5 and 0.8 give 0.4, so a swing
            // base rate of 2 with joint modifier 1 becomes 0.8, and any 0 freezes all rates.
            overallSpeedRate = 1.0f;
            foreach (var value in rateModifiersDict.Values)
                overallSpeedRate *= value;

            if (enablePhysicsModify)
            {
                excavatorControl.swingRate = SwingValues.baseExtendRate * SwingValues.modifiedSpeedRate * overallSpeedRate;
                excavatorControl.boomContractRate = BoomValues.baseContractRate * BoomValues.modifiedSpeedRate * overallSpeedRate;
                excavatorControl.boomExtendRate = BoomValues.baseExtendRate * BoomValues.modifiedSpeedRate * overallSpeedRate;
                excavatorControl.armContractRate = ArmValues.baseContractRate * ArmValues.modifiedSpeedRate * overallSpeedRate;
                excavatorControl.armExtendRate = ArmValues.baseExtendRate * ArmValues.modifiedSpeedRate * overallSpeedRate;
            }
        }

        /// <summary>
        /// Turning editing on stops writes and restores the cached base values; turning it off
        /// re-caches whatever the control now holds as the new base and resets the per-joint
        /// modifiers to 1.
        /// </summary>
        public void EnableParametersEditing(bool enable)
        {
            enablePhysicsModify = !enable;
            if (enable)
            {
                //  to setup new changes
                ResetJointsValuesToBaseState();
            }
            else
                CacheJointsInfo(vehicle);
        }

        public float GetSwingInput() => excavatorControl.swingInput;
        public float GetBoomInput() => excavatorControl.boomInput;
        public float GetArmInput() => excavatorControl.armInput;

        public float SwingPosition => excavatorControl.swingPosition;
        public float BoomPosition => excavatorControl.boomPosition;
        public float ArmPosition => excavatorControl.armPosition;

        public Quaternion SwingLocalRotation => excavatorControl.swingJoint.transform.localRotation;
        public Quaternion BoomLocalRotation => excavatorControl.boomJoint.transform.localRotation;
        public Quaternion ArmLocalRotation => excavatorControl.armJoint.transform.localRotation;

        public bool IsSwingWorking() => SwingValues.isWorking;
        public bool IsBoomWorking() => BoomValues.isWorking;
        public bool IsArmWorking() => ArmValues.isWorking;
        public bool IsBucketWorking() => RearBucketValues.isWorking;

        protected bool IsOn() => engine.IsWorking();
        /// <summary>
        /// The settings flag overrides the stored AguilonMode.
        /// </summary>
        protected bool IsAguilonModeResolve()
        {
            if (settings.isAguilonModeAlwaysActive)
                return true;
            return AguilonMode;
        }
        /// <summary>
        /// Applies the scalar RoundToZero per component.
        /// </summary>
        protected Vector3 RoundToZero(Vector3 value) => new Vector3(RoundToZero(value.x), RoundToZero(value.y), RoundToZero(value.z));

        /// <summary>
        /// Ramps a joint's compression level while input is held and returns its square as an input
        /// scale; for example input 0.5 raises the level by 0.5 per second, so it reaches 1 after
        /// two seconds, and at level 0.5 the scale is 0.25.
        /// </summary>
        protected float HydraulicCompresionFactor(float input, ref JointPhysicsValues joint)
        {
            input = Mathf.Abs(input);
            // Input below 0.1 in magnitude resets the ramp, so releasing the control restarts it
            // from zero.
            if (input < 0.1f)
                joint.hydraulicCompressionLevel = 0.0f;
            else
                joint.hydraulicCompressionLevel = Mathf.Clamp01(joint.hydraulicCompressionLevel + (input * Time.deltaTime));
            return Mathf.Pow(joint.hydraulicCompressionLevel, 2);
        }

        /// <summary>
        /// Reads the control's current values as the base state; the four direction transforms come
        /// from the first four VPPIntegration miscellaneous transforms, in joint order.
        /// </summary>
        private void CacheJointsInfo(Vehicle vehicle)
        {
            SwingValues.baseExtendRate = excavatorControl.swingRate;
            SwingValues.baseGravityFactor = excavatorControl.swingInputGravity;
            SwingValues.directionTransform = vehicle.VehicleBase.GetComponent<VPPIntegration>().miscellaneousTransforms[0];
            // Setting the modifier to 1 also writes the effective rate, since writing is on
            // whenever this runs.
            SetSwingSpeedRate(1.0f);

            BoomValues.baseExtendRate = excavatorControl.boomExtendRate;
            BoomValues.baseContractRate = excavatorControl.boomContractRate;
            BoomValues.baseGravityFactor = excavatorControl.boomInputGravity;
            BoomValues.directionTransform = vehicle.VehicleBase.GetComponent<VPPIntegration>().miscellaneousTransforms[1];
            SetBoomSpeedRate(1.0f);

            ArmValues.baseExtendRate = excavatorControl.armExtendRate;
            ArmValues.baseContractRate = excavatorControl.armContractRate;
            ArmValues.baseGravityFactor = excavatorControl.armInputGravity;
            ArmValues.directionTransform = vehicle.VehicleBase.GetComponent<VPPIntegration>().miscellaneousTransforms[2];
            SetArmSpeedRate(1.0f);

            RearBucketValues.baseExtendRate = excavatorControl.rearBucketExtendRate;
            RearBucketValues.baseContractRate = excavatorControl.rearBucketContractRate;
            RearBucketValues.baseGravityFactor = excavatorControl.rearBucketInputGravity;
            RearBucketValues.directionTransform = vehicle.VehicleBase.GetComponent<VPPIntegration>().miscellaneousTransforms[3];

            // The front bucket gets no direction transform and no speed modifier.
            FrontBucketValues.baseExtendRate = excavatorControl.frontBucketExtendRate;
            FrontBucketValues.baseContractRate = excavatorControl.frontBucketContractRate;
            FrontBucketValues.baseGravityFactor = excavatorControl.frontBucketInputGravity;
        }

        /// <summary>
        /// Runs with writing already off, so the three speed-rate calls below only reset the stored
        /// modifiers to 1 without touching the control.
        /// </summary>
        private void ResetJointsValuesToBaseState()
        {
            // will create the base state
            // next time will be changed by the cache function

            excavatorControl.swingRate = SwingValues.baseExtendRate;
            excavatorControl.swingInputGravity = SwingValues.baseGravityFactor;

            excavatorControl.boomExtendRate = BoomValues.baseExtendRate;
            excavatorControl.boomContractRate = BoomValues.baseContractRate;
            excavatorControl.boomInputGravity = BoomValues.baseGravityFactor;

            excavatorControl.armExtendRate = ArmValues.baseExtendRate;
            excavatorControl.armContractRate = ArmValues.baseContractRate;
            excavatorControl.armInputGravity = ArmValues.baseGravityFactor;

            excavatorControl.rearBucketExtendRate = RearBucketValues.baseExtendRate;
            excavatorControl.rearBucketContractRate = RearBucketValues.baseContractRate;
            excavatorControl.rearBucketInputGravity = RearBucketValues.baseGravityFactor;

            excavatorControl.frontBucketExtendRate = FrontBucketValues.baseExtendRate;
            excavatorControl.frontBucketContractRate = FrontBucketValues.baseContractRate;
            excavatorControl.frontBucketInputGravity = FrontBucketValues.baseGravityFactor;

            SetSwingSpeedRate(1.0f);
            SetBoomSpeedRate(1.0f);
            SetArmSpeedRate(1.0f);
        }

        /// <summary>
        /// Copies each checker's hit into its joint record; a zero point means no hit.
        /// </summary>
        private void OnCollision()
        {
            SwingValues.collisionPoint = collisionCheckers[0].CollisionPoint;
            SwingValues.collisionNormal = collisionCheckers[0].CollisionNormal;

            BoomValues.collisionPoint = collisionCheckers[1].CollisionPoint;
            BoomValues.collisionNormal = collisionCheckers[1].CollisionNormal;

            ArmValues.collisionPoint = collisionCheckers[2].CollisionPoint;
            ArmValues.collisionNormal = collisionCheckers[2].CollisionNormal;

            RearBucketValues.collisionPoint = collisionCheckers[3].CollisionPoint;
            RearBucketValues.collisionNormal = collisionCheckers[3].CollisionNormal;
            // With a fifth checker the bucket uses the midpoint of both hits and the normalized
            // sum of both normals.
            if (collisionCheckers.Length == 5)
            {
                RearBucketValues.collisionPoint = CalculateMidPoint(collisionCheckers[3].CollisionPoint, collisionCheckers[4].CollisionPoint);
                RearBucketValues.collisionNormal += collisionCheckers[4].CollisionNormal;
                RearBucketValues.collisionNormal.Normalize();
            }

            // change joints gravity if is colliding
            CollisionFriction(SwingValues.collisionPoint + BoomValues.collisionPoint + ArmValues.collisionPoint + RearBucketValues.collisionPoint != Vector3.zero);
        }

        /// <summary>
        /// Tests the bucket's hit first and then each joint nearer the base, stopping at the
        /// checking joint, so moving a joint considers hits on itself and every joint beyond it:
        /// swing checks all four, bucket only its own.
        /// </summary>
        protected bool IsAffectedByCollision(Vector3 directionToCheck, Joint checkingJoint, Transform directionTransform)
        {
            if (JointAffectedByCollision(directionToCheck, RearBucketValues.collisionPoint,
                    RearBucketValues.collisionNormal, directionTransform))
                return true;

            if (checkingJoint == Joint.Bucket)
                return false;

            if (JointAffectedByCollision(directionToCheck, ArmValues.collisionPoint,
                    ArmValues.collisionNormal, directionTransform))
                return true;

            if (checkingJoint == Joint.Arm)
                return false;

            if (JointAffectedByCollision(directionToCheck, BoomValues.collisionPoint,
                    BoomValues.collisionNormal, directionTransform))
                return true;

            if (checkingJoint == Joint.Boom)
                return false;

            if (JointAffectedByCollision(directionToCheck, SwingValues.collisionPoint,
                    SwingValues.collisionNormal, directionTransform))
                return true;

            return false;
        }

        /// <summary>
        /// Builds the direction from the joint toward the hit, bent away from the surface by
        /// subtracting the normal, converts it to the joint's local space and reports a hit when
        /// its sign agrees with the requested direction on any tested axis.
        /// </summary>
        private bool JointAffectedByCollision(Vector3 _direction, Vector3 _collisionPoint, Vector3 _collisionNormal, Transform _transform)
        {
            // A zero point is the no-collision marker, so a hit exactly at the world origin is
            // ignored.
            if (_collisionPoint == Vector3.zero) { return false; }
            Vector3 current = Vector3.Normalize(_collisionPoint - _transform.position);
            Vector3 newDir = Vector3.Normalize(current - _collisionNormal);

            // Editor debug rays: blue for the bent direction, red for the direct one, yellow for
            // the inverted normal.
            Debug.DrawRay(_transform.position, newDir, Color.blue);
            Debug.DrawRay(_transform.position, current, Color.red);
            Debug.DrawRay(_transform.position, -_collisionNormal, Color.yellow);
            Vector3 directionToCheck = _transform.InverseTransformDirection(newDir);
            // The x test uses the product of x and z, so a sideways direction only counts when its
            // forward component has the matching sign.
            if (directionToCheck.x * directionToCheck.z * _direction.x > 0f) { return true; }
            if (directionToCheck.y * _direction.y > 0f) { return true; }
            if (directionToCheck.z * _direction.z > 0f) { return true; }
            return false;
        }

        // changing the gravity of the joint to slow down based on collision
        private void CollisionFriction(bool enable)
        {
            // Gravity 100 while colliding, otherwise the cached base factor; skipped while editing
            // is on.
            if (enablePhysicsModify)
            {
                excavatorControl.swingInputGravity = enable ? 100f : SwingValues.baseGravityFactor;
                excavatorControl.armInputGravity = enable ? 100f : ArmValues.baseGravityFactor;
                excavatorControl.boomInputGravity = enable ? 100f : BoomValues.baseGravityFactor;
                excavatorControl.rearBucketInputGravity = enable ? 100f : RearBucketValues.baseGravityFactor;
                excavatorControl.frontBucketInputGravity = enable ? 100f : FrontBucketValues.baseGravityFactor;
            }

            // Compression restarts on every collision for all joints but swing, so creeping boom
            // input begins again from zero.
            if (enable)
            {
                ArmValues.hydraulicCompressionLevel = 0.0f;
                BoomValues.hydraulicCompressionLevel = 0.0f;
                RearBucketValues.hydraulicCompressionLevel = 0.0f;
                FrontBucketValues.hydraulicCompressionLevel = 0.0f;
            }
        }

        /// <summary>
        /// Values with magnitude 0.1 or less become 0: 0.05 gives 0, 0.2 stays 0.2.
        /// </summary>
        private float RoundToZero(float value) => Mathf.Abs(value) > 0.1f ? value : 0.0f;

        /// <summary>
        /// Averages only the non-zero points: (2,0,0) and zero give (2,0,0); (2,0,0) and (4,0,0)
        /// give (3,0,0); two zeros give zero.
        /// </summary>
        private Vector3 CalculateMidPoint(Vector3 vectorOne, Vector3 VectorTwo)
        {
            float divider = 0.0f;
            divider += vectorOne != Vector3.zero ? 1.0f : 0.0f;
            divider += VectorTwo != Vector3.zero ? 1.0f : 0.0f;
            return divider > 0.0f ? (vectorOne + VectorTwo) / divider : Vector3.zero;
        }
    }
}
