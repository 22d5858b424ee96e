namespace VehicleDynamics
{
    /// <summary>
    /// The front loader arm of a machine; a backhoe loader disables it while the driver sits facing the backhoe.
    /// </summary>
    public class WheelLoader : IWheelLoader
    {
        public bool ArmEnabled { get; set; } = true;
    }
}
