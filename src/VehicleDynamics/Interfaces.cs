/*
 * Declares the contracts that vehicle code uses to reach a machine's parts: engine, hauler brakes,
 * cruise control, dump body, loader arm, backhoe seat and excavator joints. A part that needs its
 * vehicle, or that vehicle's VPP physics, implements IVehicleReliant or IVehiclePhysicsReliant and
 * is handed it through the setter. Engine is one of these: it reads rpm and working state from the
 * VehicleBase it receives, so its getters fail until SetVehiclePhysics has run. The example
 * reaches the parts through Vehicle.GetInteriorComponent<T>.
 */
namespace VehicleDynamics
{
    using UnityEngine;
    using VehiclePhysics;
    using VehiclePhysics.Specialized;

    /// <summary>
    /// Interior component that needs the vehicle it is part of.
    /// </summary>
    public interface IVehicleReliant
    {
        void SetVehicle(Vehicle vehicle);
    }

    /// <summary>
    /// Interior component that needs the physics of the vehicle it is part of.
    /// </summary>
    public interface IVehiclePhysicsReliant
    {
        /// <summary>
        /// Engine keeps the VehicleBase passed here and reads the engine settings and data bus from
        /// it.
        /// </summary>
        void SetVehiclePhysics(VehicleBase vehiclebase);
    }

    public interface IEngine
    {
        /// <summary>
        /// Engine returns the data bus value divided by 1000, because the bus holds rpm in
        /// thousandths.
        /// </summary>
        float Rpm();
        float IdleRpm { get; }
        float MaxRpm { get; }
        /// <summary>
        /// Engine returns true for any non-zero EngineWorking value on the data bus.
        /// </summary>
        bool IsWorking();
    }

    public interface IRigidFrameHaulerBrakes
    {
        float ServiceBrake { get; set; }
        float RetarderPedal { get; set; }
        bool ParkingBrake { get; set; }
        bool LoadDumpBrake { get; set; }
        bool BlockedBrakes { get; set; }
    }

    public interface IAutoSpeedMode
    {
        /// <summary>
        /// Uses the mode type of VPDieselElectricController, so a mode passed to SetMode can be
        /// compared with that controller's own autoSpeedMode.
        /// </summary>
        VPDieselElectricController.AutoSpeedMode AutoSpeedModeSwitch { get; }
        bool IsSpeedSetActive { get; }
        float TargetSpeed { get; }
        bool IsSpeedSettable { get; }
        bool AutoSpeedDisabled { get; set; }
        void SetCurrentSpeed();
        void SetLastSpeed();
        void SetMode(VPDieselElectricController.AutoSpeedMode newMode);
        void ModifySpeed(float value);
        void Update();
    }

    public interface IDumper
    {
        void SetDumpInput(float input);
        Quaternion DumpLocalRotation { get; }
        float DumpPosition { get; }
        bool FloatingDump { get; set; }
        bool FixedDump { get; set; }
        bool IsDumpGoingUp { get; set; }
        bool IsDumpGoingDown { get; set; }
    }

    public interface IWheelLoader
    {
        bool ArmEnabled { get; set; }
    }

    public interface IBackhoeLoader
    {
        BackhoeLoader.SeatPositionType SeatPosition { get; }
        void SetSeatPosition(BackhoeLoader.SeatPositionType position);
    }

    public interface IExcavator
    {
        bool Enabled { get; set; }
        bool AguilonMode { get; }
        void SetSwingSpeedRate(float value);
        void SetBoomSpeedRate(float value);
        void SetArmSpeedRate(float value);
        void SetAguilonMode(bool _enable);
        void SetBlocked(object blocker, bool blocked);
        /// <summary>
        /// The rate is passed together with an identity object; the example passes a string.
        /// </summary>
        void SetOverallSpeedRate(object identity, float rate);
        void EnableParametersEditing(bool enable);
        float GetSwingInput();
        float GetBoomInput();
        float GetArmInput();
        float SwingPosition { get; }
        float BoomPosition { get; }
        float ArmPosition { get; }
        Quaternion SwingLocalRotation { get; }
        Quaternion BoomLocalRotation { get; }
        Quaternion ArmLocalRotation { get; }
        bool IsSwingWorking();
        bool IsBoomWorking();
        bool IsArmWorking();
        bool IsBucketWorking();
    }

    public interface IExcavatorBackhoe
    {
        bool Enabled { get; set; }
        void SetSwingInput(float input);
        void SetBoomInput(float input);
        void SetArmInput(float input);
        void SetBucketInput(float input);
        float GetBucketInput();
        float BucketPosition { get; }
        Quaternion BucketLocalRotation { get; }
        Excavator.Type ExcavatorType();
    }
}
