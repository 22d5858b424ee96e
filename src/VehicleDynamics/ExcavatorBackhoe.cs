/*
 * Backhoe form of the shared excavator logic, turning driver inputs for swing, boom, arm and
 * bucket into control inputs. Each setter passes input only when it is non-zero, the engine is on,
 * the arm is enabled and nothing blocks it; otherwise it zeroes the control input and marks the
 * joint idle. While working, it asks the shared collision test whether moving in the input's
 * direction would push into a hit, and stops the motion if so, except the boom, which may creep
 * under hydraulic compression.
 */
namespace VehicleDynamics
{
    using UnityEngine;

    public class ExcavatorBackhoe : Excavator, IExcavatorBackhoe, IExcavator, IVehicleReliant
    {

        private ExcavatorBackhoeSettings settings;

        /// <summary>
        /// Passes the same settings up so the shared code can read them.
        /// </summary>
        public ExcavatorBackhoe(ExcavatorBackhoeSettings _settings)
        {
            settings = _settings;
            SetSettings(_settings);
        }

        /// <summary>
        /// Must be called before any input setter, since they use the engine, control and joint
        /// transforms cached here.
        /// </summary>
        public void SetVehicle(Vehicle vehicle) => SetVehicleInParent(vehicle);

        public void SetSwingInput(float input)
        {
            if (input != 0.0f && IsOn() && Enabled && !isBlocked)
            {
                SwingValues.isWorking = true;
                // Aims the joint's direction transform at the bucket's, so the collision test's
                // local axes follow the joint-to-bucket line.
                SwingValues.directionTransform.LookAt(RearBucketValues.directionTransform);
                // will return true and stop movement if the joints are directing to collisions
                bool collisionAffected = ((input > 0.0f) && IsAffectedByCollision(Vector3.right, Joint.Swing, SwingValues.directionTransform)) ||
                        ((input < 0.0f) && IsAffectedByCollision(-Vector3.right, Joint.Swing, SwingValues.directionTransform));
                // will stop just if the machine is doing a movement for the checking joint or its sub-set joints
                excavatorControl.swingInput = (input == 0.0f || collisionAffected) ? 0.0f : input;
            }
            else
            {
                SwingValues.isWorking = false;
                excavatorControl.swingInput = 0.0f;
            }
        }

        public void SetBoomInput(float input)
        {
            if (input != 0.0f && IsOn() && Enabled && !isBlocked)
            {
                BoomValues.isWorking = true;
                BoomValues.directionTransform.LookAt(RearBucketValues.directionTransform);
                // Boom and arm check the local up axis; swing checks right.
                bool collisionAffected = ((input > 0.0f) && IsAffectedByCollision(Vector3.up, Joint.Boom, BoomValues.directionTransform)) ||
                        ((input < 0.0f) && IsAffectedByCollision(-Vector3.up, Joint.Boom, BoomValues.directionTransform));
                // With no collision the input passes through; with one, aguilon mode stops the
                // boom, otherwise it creeps at input times the compression factor, which starts at
                // zero and grows while input is held.
                excavatorControl.boomInput = !collisionAffected ? input : IsAguilonModeResolve() ? 0.0f : input * HydraulicCompresionFactor(input, ref BoomValues);
            }
            else
            {
                BoomValues.isWorking = false;
                excavatorControl.boomInput = 0.0f;
            }
        }

        public void SetArmInput(float input)
        {
            if (input != 0.0f && IsOn() && Enabled && !isBlocked)
            {
                ArmValues.isWorking = true;
                ArmValues.directionTransform.LookAt(RearBucketValues.directionTransform);
                bool collisionAffected = ((input > 0.0f) && IsAffectedByCollision(Vector3.up, Joint.Arm, ArmValues.directionTransform)) ||
                        ((input < 0.0f) && IsAffectedByCollision(-Vector3.up, Joint.Arm, ArmValues.directionTransform));
                excavatorControl.armInput = (input == 0.0f || collisionAffected) ? 0.0f : input;
            }
            else
            {
                ArmValues.isWorking = false;
                excavatorControl.armInput = 0.0f;
            }
        }

        public void SetBucketInput(float input)
        {
            // The bucket input is inverted first: a driver input of 1 is tested and sent as -1.
            input = -input;
            if (input != 0.0f && IsOn() && Enabled && !isBlocked)
            {
                RearBucketValues.isWorking = true;
                bool collisionAffected = ((input > 0.0f) && IsAffectedByCollision(Vector3.up, Joint.Bucket, RearBucketValues.directionTransform)) ||
                        ((input < 0.0f) && IsAffectedByCollision(-Vector3.up, Joint.Bucket, RearBucketValues.directionTransform));
                // The rear bucket's working flag and collision record drive the control's front
                // bucket channel.
                excavatorControl.frontBucketInput = (input == 0.0f || collisionAffected) ? 0.0f : input;
            }
            else
            {
                RearBucketValues.isWorking = false;
                excavatorControl.frontBucketInput = 0.0f;
            }
        }

        public float GetBucketInput() => excavatorControl.frontBucketInput;

        /// <summary>
        /// Read from the same front bucket channel that SetBucketInput writes.
        /// </summary>
        public float BucketPosition => excavatorControl.frontBucketPosition;
        public Quaternion BucketLocalRotation => excavatorControl.frontBucketJoint.transform.localRotation;

        public Excavator.Type ExcavatorType() => Type.Backhoe;
    }
}
