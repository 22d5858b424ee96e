// Stand-in for Vehicle Physics Pro (VehiclePhysics): the vehicle's data bus, its speed and engine settings,
// and the specialized controls of haulers, dumpers and excavators as fields the project reads and writes.
// Nothing is simulated: the host sets what the vehicle would report.
using UnityEngine;

namespace VehiclePhysics
{
    public static class Channel
    {
        public const int Input = 0;
        public const int Vehicle = 1;
    }

    public static class InputData
    {
        public const int Throttle = 0;
        public const int Key = 1;
    }

    public static class VehicleData
    {
        public const int EngineRpm = 1;
        public const int EngineWorking = 3;
    }

    /// <summary>Integer values by channel and index: throttle in 1/10000, rpm in 1/1000, key -1 off, 0 on.</summary>
    public class DataBus
    {
        private readonly int[][] _values = { new int[16], new int[16] };

        public int Get(int channel, int index) => _values[channel][index];
        public void Set(int channel, int index, int value) => _values[channel][index] = value;
    }

    public class VehicleBase : MonoBehaviour
    {
        public class EngineSettings
        {
            public float idleRpm = 800f;
            public float maxRpm = 2200f;
        }

        public DataBus data = new DataBus();
        public EngineSettings engine = new EngineSettings();

        /// <summary>Forward speed in m/s.</summary>
        public float speed;
    }
}

namespace VehiclePhysics.Specialized
{
    public class VPDieselElectricController : VehicleBase
    {
        public enum AutoSpeedMode { Off, Cruise, Retarder }

        public AutoSpeedMode autoSpeedMode = AutoSpeedMode.Off;
        public float cruiseControlSpeedKph;
        public float autoRetarderSpeedKph;
    }

    public class DumperControl : MonoBehaviour
    {
        public float input;
        public float extendRate = 1f;
        public float contractRate = 1f;
        public float position;
        public Transform dumpBodyJoint;
    }

    public class ExcavatorLoaderControl : MonoBehaviour
    {
        public float swingInput;
        public float boomInput;
        public float armInput;
        public float frontBucketInput;

        public float swingRate = 1f;
        public float boomExtendRate = 1f;
        public float boomContractRate = 1f;
        public float armExtendRate = 1f;
        public float armContractRate = 1f;
        public float rearBucketExtendRate = 1f;
        public float rearBucketContractRate = 1f;
        public float frontBucketExtendRate = 1f;
        public float frontBucketContractRate = 1f;

        public float swingInputGravity = 1f;
        public float boomInputGravity = 1f;
        public float armInputGravity = 1f;
        public float rearBucketInputGravity = 1f;
        public float frontBucketInputGravity = 1f;

        public float swingPosition;
        public float boomPosition;
        public float armPosition;
        public float frontBucketPosition;

        public Transform swingJoint;
        public Transform boomJoint;
        public Transform armJoint;
        public Transform frontBucketJoint;
    }
}
