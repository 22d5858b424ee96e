/*
 * Drives the diesel-electric controller's cruise and auto-retarder modes from a selected mode, a
 * target speed and per-frame cancel checks. A caller picks a mode with SetMode, which switches the
 * controller's auto mode off, then arms it with SetCurrentSpeed (target taken from the present
 * speed) or SetLastSpeed (stored target reused); both hand the mode to the controller and mark it
 * settable, but neither marks it active. Update runs the cancel checks and then the apply step,
 * and only the apply step sets IsSpeedSetActive. SetVehiclePhysics and SetVehicle must both run
 * first, since the methods read the controller or the brakes.
 */
using UnityEngine;
using VehiclePhysics;

namespace VehicleDynamics
{
    public class AutoSpeedMode : IAutoSpeedMode, IVehiclePhysicsReliant, IVehicleReliant
    {
        /// <summary>
        /// Controller whose autoSpeedMode and stored cruise and retarder speeds (km/h) this class
        /// reads and writes; set by SetVehiclePhysics.
        /// </summary>
        VehiclePhysics.Specialized.VPDieselElectricController VPvehicle;
        /// <summary>
        /// Brake state read each Update for the pedal cancels and the parking or load-dump
        /// suspension; set by SetVehicle.
        /// </summary>
        IRigidFrameHaulerBrakes brakes;

        /// <summary>
        /// The mode the driver selected, kept apart from VPvehicle.autoSpeedMode, which is switched
        /// off and on again without changing this selection.
        /// </summary>
        public VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode AutoSpeedModeSwitch { get; private set; } = VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off;
        /// <summary>
        /// True only after the apply step in Update has pushed the selected mode to the controller;
        /// DisableAutoSpeed does nothing while this is false.
        /// </summary>
        public bool IsSpeedSetActive { get; private set; }
        public float TargetSpeed { get; private set; } = 0f;
        /// <summary>
        /// Marks that a target has been armed for the selected mode; the apply step in Update
        /// re-engages the controller only while this is true.
        /// </summary>
        public bool IsSpeedSettable { get; private set; } = false;
        /// <summary>
        /// While true, each Update cancels an active auto speed, the same way a pedal press does.
        /// </summary>
        public bool AutoSpeedDisabled { get; set; } = false;

        /// <summary>
        /// Arms the selected mode at the vehicle's present speed; for Off it only clears both
        /// flags.
        /// </summary>
        public void SetCurrentSpeed()
        {
            switch (AutoSpeedModeSwitch)
            {
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off:
                    IsSpeedSetActive = false;
                    IsSpeedSettable = false;
                    break;
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Cruise:
                    // Converts m/s to km/h: a speed of 5 m/s stores a 18 km/h target.
                    VPvehicle.cruiseControlSpeedKph = VPvehicle.speed * 3.6f;
                    TargetSpeed = VPvehicle.cruiseControlSpeedKph;
                    VPvehicle.autoSpeedMode = VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Cruise;
                    IsSpeedSettable = true;
                    break;
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Retarder:
                    VPvehicle.autoRetarderSpeedKph = VPvehicle.speed * 3.6f;
                    TargetSpeed = VPvehicle.autoRetarderSpeedKph;
                    VPvehicle.autoSpeedMode = VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Retarder;
                    IsSpeedSettable = true;
                    break;
            }
        }

        /// <summary>
        /// Re-arms the selected mode with the target already stored in the controller, doing
        /// nothing when that target is 0 or below.
        /// </summary>
        public void SetLastSpeed()
        {
            switch (AutoSpeedModeSwitch)
            {
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off:
                    IsSpeedSetActive = false;
                    break;
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Cruise:
                    // A stored target of 0 or less is not reused, so IsSpeedSettable stays as it
                    // was.
                    if (VPvehicle.cruiseControlSpeedKph > 0)
                    {
                        TargetSpeed = VPvehicle.cruiseControlSpeedKph;
                        VPvehicle.autoSpeedMode = VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Cruise;
                        IsSpeedSettable = true;
                    }
                    break;
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Retarder:
                    if (VPvehicle.autoRetarderSpeedKph > 0)
                    {
                        TargetSpeed = VPvehicle.autoRetarderSpeedKph;
                        VPvehicle.autoSpeedMode = VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Retarder;
                        IsSpeedSettable = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// IsSpeedSettable is cleared only for Off; switching between Cruise and Retarder keeps it,
        /// so the next Update re-engages with the new mode's stored target.
        /// </summary>
        public void SetMode(VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode newMode)
        {
            if (newMode == VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off)
                IsSpeedSettable = false;
            AutoSpeedModeSwitch = newMode;
            IsSpeedSetActive = false;
            // The controller is switched off on every mode change, even when the new mode is not
            // Off.
            VPvehicle.autoSpeedMode = VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off;
        }

        /// <summary>
        /// Adds value (km/h, may be negative) to the selected mode's stored target; ignored when
        /// the mode is Off.
        /// </summary>
        public void ModifySpeed(float value)
        {
            switch (AutoSpeedModeSwitch)
            {
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off: break;
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Cruise:
                    // Only the lower bound matters: a 3 km/h target with value -5 gives 0, not -2.
                    VPvehicle.cruiseControlSpeedKph = Mathf.Clamp(VPvehicle.cruiseControlSpeedKph + value, 0, float.PositiveInfinity);
                    TargetSpeed = VPvehicle.cruiseControlSpeedKph;
                    break;
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Retarder:
                    VPvehicle.autoRetarderSpeedKph = Mathf.Clamp(VPvehicle.autoRetarderSpeedKph + value, 0, float.PositiveInfinity);
                    TargetSpeed = VPvehicle.autoRetarderSpeedKph;
                    break;
            }
        }

        /// <summary>
        /// Cancel checks run before the apply step in Update; each cancel only takes effect when
        /// the mode is active.
        /// </summary>
        private void CheckAutoSpeedDisabling()
        {
            // When the key input channel reads -1, the mode is cancelled and both stored targets
            // fall back to 10 km/h, so a later SetLastSpeed resumes at 10.
            if (VPvehicle.data.Get(Channel.Input, InputData.Key) == -1)
            {
                DisableAutoSpeed();
                ResetSettledSpeeds();
            }
            else
                if (AutoSpeedDisabled)
                DisableAutoSpeed();

            // Per-mode cancels: Cruise yields to either brake control, Retarder to throttle.
            switch (AutoSpeedModeSwitch)
            {
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off:
                    DisableAutoSpeed();
                    break;
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Cruise:
                    // Service brake or retarder pedal at 0.1 or more cancels cruise.
                    if (brakes.ServiceBrake >= 0.1f || brakes.RetarderPedal >= 0.1f)
                        DisableAutoSpeed();
                    break;
                case VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Retarder:
                    // The stored throttle is divided by 10000 before the 0.1 test, so a stored
                    // value of 1000 or more cancels the retarder.
                    if (VPvehicle.data.Get(Channel.Input, InputData.Throttle) / 10000.0f >= 0.1f)
                        DisableAutoSpeed();
                    break;
            }
        }

        /// <summary>
        /// Apply step: either suspends the controller's mode or pushes the selected mode to it and
        /// marks it active.
        /// </summary>
        private void CheckInnerAutoSpeedDisable()
        {
            // Suspends only with the parking or load-dump brake on, brakes not blocked and the
            // engine channel reading 0; IsSpeedSettable is kept, so the mode returns once this no
            // longer holds.
            if ((brakes.ParkingBrake || brakes.LoadDumpBrake) && (!brakes.BlockedBrakes && VPvehicle.data.Get(Channel.Vehicle, VehicleData.EngineWorking) == 0))
            {
                if (VPvehicle.autoSpeedMode != VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off)
                    VPvehicle.autoSpeedMode = VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off;
                IsSpeedSetActive = false;
            }
            else if (IsSpeedSettable)
            {
                // Runs every frame while settable, reasserting the selected mode on the
                // controller.
                VPvehicle.autoSpeedMode = AutoSpeedModeSwitch;
                IsSpeedSetActive = true;
            }
        }

        /// <summary>
        /// Both stored targets are reset together, whatever mode is selected.
        /// </summary>
        private void ResetSettledSpeeds()
        {
            VPvehicle.autoRetarderSpeedKph = 10f;
            VPvehicle.cruiseControlSpeedKph = 10f;
        }

        /// <summary>
        /// Clears both flags, so after a cancel the mode stays off until SetCurrentSpeed or
        /// SetLastSpeed arms it again.
        /// </summary>
        private void DisableAutoSpeed()
        {
            if (IsSpeedSetActive)
            {
                IsSpeedSetActive = false;
                IsSpeedSettable = false;
                VPvehicle.autoSpeedMode = VehiclePhysics.Specialized.VPDieselElectricController.AutoSpeedMode.Off;
            }
        }

        /// <summary>
        /// Order matters: cancels run first so a cancelled mode is not re-applied in the same
        /// frame, because the apply step needs IsSpeedSetActive's partner flag IsSpeedSettable,
        /// which DisableAutoSpeed clears.
        /// </summary>
        public void Update()
        {
            CheckAutoSpeedDisabling();
            CheckInnerAutoSpeedDisable();
        }

        /// <summary>
        /// The cast throws InvalidCastException if the vehicle base is not a
        /// VPDieselElectricController.
        /// </summary>
        public void SetVehiclePhysics(VehiclePhysics.VehicleBase vehiclebase)
        {
            VPvehicle = (VehiclePhysics.Specialized.VPDieselElectricController)vehiclebase;
        }

        /// <summary>
        /// Fetches the brake component from the vehicle's interior components.
        /// </summary>
        public void SetVehicle(Vehicle vehicle)
        {
            brakes = vehicle.GetInteriorComponent<IRigidFrameHaulerBrakes>();
        }

    }
}
