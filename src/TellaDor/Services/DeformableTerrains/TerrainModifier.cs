using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Something that modifies the deformable terrains it touches, through its collider: a cutter (a bucket,
    /// a blade) cuts the samples under it down to its bottom, a compactor (a wheel, a roller) presses them.
    /// It registers itself in the scene's Manager.
    /// </summary>
    public class TerrainModifier : MonoBehaviour
    {
        public enum Type
        {
            CUTTER,
            COMPACTOR
        }

        public delegate void TerrainCutHandler(DeformableTerrain terrain, int x, int z, float height);
        public event TerrainCutHandler OnTerrainCut;

        [Tooltip("A cutter removes the soil under it, turning it into particles. A compactor presses the soil.")]
        public Type modifierType = Type.CUTTER;

        private Collider _collider;
        private Vector3 _lastPosition;
        private Vector3 _velocity;

        public Type ModifierType            { get { return modifierType; } }
        public Vector3 Velocity             { get { var body = GetComponent<Rigidbody>(); return body != null ? body.velocity : _velocity; } }
        public Manager Manager              { get; set; }
        public bool IsInitialized           { get; set; }

        void Awake()
        {
            _collider = GetComponent<Collider>();
            _lastPosition = transform.position;
        }

        void Start()
        {
            var managers = FindObjectsOfType<Manager>();
            if (managers.Length > 0) managers[0].RegisterTerrainModifier(this);
        }

        void OnDestroy()
        {
            if (Manager != null) Manager.UnregisterTerrainModifier(this);
        }

        /// <summary>
        /// Each physics step, a cutter marks the samples under it as under a modifier while it is near enough,
        /// and cuts those whose surface is above its bottom.
        /// </summary>
        void FixedUpdate()
        {
            if (!IsInitialized || modifierType != Type.CUTTER) return;

            DeformableTerrain terrain = Manager.GetNearestTerrain(_collider);
            if (terrain == null) return;

            Bounds bounds = _collider.bounds;
            int maxX = terrain.GetNearestSampleX(bounds.max.x);
            int maxZ = terrain.GetNearestSampleZ(bounds.max.z);
            for (int x = terrain.GetNearestSampleX(bounds.min.x); x <= maxX; ++x)
            {
                for (int z = terrain.GetNearestSampleZ(bounds.min.z); z <= maxZ; ++z)
                {
                    Vector3 surface = terrain.GetPositionFromSample(x, z, true, true);
                    if (surface.x < bounds.min.x || surface.x > bounds.max.x || surface.z < bounds.min.z || surface.z > bounds.max.z) continue;
                    if (bounds.min.y - surface.y > terrain.maxActiveDistance) continue;

                    terrain.SetSampleStatus(x, z, DeformableTerrain.SampleStatus.UnderModifier, true);
                    if (surface.y > bounds.min.y && OnTerrainCut != null)
                        OnTerrainCut(terrain, x, z, bounds.min.y - terrain.transform.position.y);
                }
            }
        }

        /// <summary>
        /// Keeps the velocity of the frame for modifiers moved without a rigidbody.
        /// </summary>
        public void EndOfFrameActions()
        {
            _velocity = (transform.position - _lastPosition) / Time.deltaTime;
            _lastPosition = transform.position;
        }
    }
}
