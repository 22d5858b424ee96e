// Stand-in for the Unity engine (UnityEngine): terrains, particle systems, materials and meshes. Nothing is drawn.
namespace UnityEngine
{
    public class Material : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class ParticleSystem : Component
    {
        private float _startLifetime = 5f;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);

        public void Play()
        {
            isPlaying = true;
        }

        public struct MinMaxCurve
        {
            public float constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constant = constant };
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }

            public MinMaxCurve startLifetime
            {
                get { return _system._startLifetime; }
                set { _system._startLifetime = value.constant; }
            }
        }
    }

    /// <summary>The height field of a terrain: heights 0..1 of size.y, indexed [z, x] as Unity does.</summary>
    public class TerrainData : Object
    {
        private float[,] _heights = new float[0, 0];
        private int _resolution;

        public Vector3 size;

        /// <summary>True while heights set with SetHeightsDelayLOD wait for the terrain's delayed update.</summary>
        public bool HasDelayedLODUpdate { get; internal set; }

        public int heightmapResolution
        {
            get { return _resolution; }
            // Takes any value as it is and starts with all heights at zero; Unity rounds the
            // resolution to a power of two plus one.
            set { _resolution = value; _heights = new float[value, value]; }
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++)
                    result[z, x] = _heights[yBase + z, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int z = 0; z < heights.GetLength(0); z++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    _heights[yBase + z, xBase + x] = Mathf.Clamp01(heights[z, x]);
        }

        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] heights)
        {
            SetHeights(xBase, yBase, heights);
            HasDelayedLODUpdate = true;
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData;

        /// <summary>
        /// Only clears the flag; Unity also brings the terrain's level of detail up to date with
        /// the heights set through SetHeightsDelayLOD.
        /// </summary>
        public void ApplyDelayedHeightmapModification()
        {
            terrainData.HasDelayedLODUpdate = false;
        }
    }
}
