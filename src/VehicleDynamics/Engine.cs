using VehiclePhysics;

namespace VehicleDynamics
{
    /// <summary>
    /// The engine as VPP reports it on the vehicle's data bus (rpm in thousandths), with the idle and
    /// maximum rpm of the VPP vehicle's engine settings.
    /// </summary>
    public class Engine : IEngine, IVehiclePhysicsReliant
    {
        VehicleBase vehicleBase;

        public float IdleRpm => vehicleBase.engine.idleRpm;
        public float MaxRpm => vehicleBase.engine.maxRpm;

        public float Rpm() => vehicleBase.data.Get(Channel.Vehicle, VehicleData.EngineRpm) / 1000.0f;
        public bool IsWorking() => vehicleBase.data.Get(Channel.Vehicle, VehicleData.EngineWorking) != 0;

        public void SetVehiclePhysics(VehicleBase vehiclebase)
        {
            vehicleBase = vehiclebase;
        }
    }
}
