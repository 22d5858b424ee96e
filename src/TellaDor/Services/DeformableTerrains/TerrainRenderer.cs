using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Rendering settings of a deformable terrain. With visual merge, the surface is drawn lower so that
    /// merging particles seem to sink into it.
    /// </summary>
    public class TerrainRenderer : MonoBehaviour
    {
        public bool enableVisualMerge = false;
        public float visualMergeDistance = 0.1f;
    }
}
