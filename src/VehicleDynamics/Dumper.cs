/*
 * Wraps the physics dump-body control so that dump input only acts with the engine running and the
 * dump moves faster at higher engine rpm. CreateIfDumper builds the wrapper only when the vehicle
 * base has a DumperControl, capturing its extend and contract rates as the baseline. Each
 * SetDumpInput call rescales those baseline rates by the current rpm before forwarding the input.
 * The remaining properties either read the dump body's state or store flags that this class does
 * not itself act on.
 */
using UnityEngine;
using VehiclePhysics;
using VehiclePhysics.Specialized;

namespace VehicleDynamics
{
    public class Dumper : IDumper
    {
        DumperControl dumperControl;
        IEngine engine;

        bool floatingDump;

        private float initialDumpContractRate;
        private float initialDumpExtendRate;

        /// <summary>
        /// Upper bound of the rpm multiplier; the lower bound is 1.
        /// </summary>
        private const float MaxRpmPowerBoostModifier = 1.4f;

        /// <summary>
        /// Returns null when the vehicle base has no DumperControl.
        /// </summary>
        public static Dumper CreateIfDumper(Vehicle vehicle)
        {
            var dumpControl = vehicle.VehicleBase.GetComponent<DumperControl>();
            if(dumpControl != null)
            {
                var engine = vehicle.GetInteriorComponent<IEngine>();
                return new Dumper(dumpControl, engine);
            }
            return null;
        }
        private Dumper(DumperControl dumperControl, IEngine engine)
        {
            this.engine = engine;
            this.dumperControl = dumperControl;
            initialDumpExtendRate = dumperControl.extendRate;
            initialDumpContractRate = dumperControl.contractRate;
        }
        public void SetDumpInput(float input)
        {
            // Passes the idle-to-max rpm range and the 1-to-MaxRpmPowerBoostModifier range to
            // MathUtils.Scale to get the rate multiplier.
            float rpmPercentage = MathUtils.Scale(engine.Rpm(), engine.IdleRpm, engine.MaxRpm, 1, MaxRpmPowerBoostModifier);
            // Scales the rates cached at construction, not the current ones, so repeated calls
            // never compound the multiplier.
            dumperControl.contractRate = initialDumpContractRate * rpmPercentage;
            dumperControl.extendRate = initialDumpExtendRate * rpmPercentage;
            // Input is zeroed while the engine is not working, although the rates are still
            // rescaled.
            dumperControl.input = engine.IsWorking() ? input : 0.0f;
        }

        public Quaternion DumpLocalRotation => dumperControl.dumpBodyJoint.transform.localRotation;
        public float DumpPosition => dumperControl.position;
        public bool FloatingDump
        {
            get => floatingDump;
            set
            {
                floatingDump = value;
            }
        }
        public bool FixedDump { get; set; }
        public bool IsDumpGoingUp { get; set; }
        public bool IsDumpGoingDown { get; set; }
    }
}
