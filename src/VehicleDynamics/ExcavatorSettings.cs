namespace VehicleDynamics
{
    public class ExcavatorSettings
    {
        /// <summary>
        /// With aguilon mode always active, the boom stops at a collision whether or not aguilon mode is set.
        /// </summary>
        public bool isAguilonModeAlwaysActive;
    }
}
