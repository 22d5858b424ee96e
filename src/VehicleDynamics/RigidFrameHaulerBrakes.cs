namespace VehicleDynamics
{
    /// <summary>
    /// The brakes of a rigid-frame hauler: pedals from 0 to 1 and brake switches, as the driver's controls set them.
    /// </summary>
    public class RigidFrameHaulerBrakes : IRigidFrameHaulerBrakes
    {
        public float ServiceBrake { get; set; }
        public float RetarderPedal { get; set; }
        public bool ParkingBrake { get; set; }
        public bool LoadDumpBrake { get; set; }
        public bool BlockedBrakes { get; set; }
    }
}
