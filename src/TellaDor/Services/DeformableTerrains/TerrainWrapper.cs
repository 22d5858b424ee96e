using System;
using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Wraps the Unity terrain beside it for the deformable terrain: its resolution, sample sizes and heights.
    /// Heights are kept normalized (0 to 1 of the maximum height) in two buffers: the heights that the
    /// collider has, and the new heights being edited until they are handed to the terrain data.
    /// </summary>
    public class TerrainWrapper : MonoBehaviour
    {
        private Terrain _terrain;
        private int _resolution;
        private float[,] _heights;
        private float[,] _newHeights;
        private float[,] _startHeights;

        void Awake()
        {
            _terrain = GetComponent<Terrain>();
            _resolution = _terrain.terrainData.heightmapResolution;
            _heights = Transpose(_terrain.terrainData.GetHeights(0, 0, _resolution, _resolution));
            _newHeights = (float[,])_heights.Clone();
            _startHeights = (float[,])_heights.Clone();
        }

        public int GetWidthResolution()
        {
            return _resolution;
        }

        public int GetHeightResolution()
        {
            return _resolution;
        }

        public float GetSampleSizeX()
        {
            return _terrain.terrainData.size.x / (_resolution - 1);
        }

        public float GetSampleSizeZ()
        {
            return _terrain.terrainData.size.z / (_resolution - 1);
        }

        public float GetMaxHeight()
        {
            return _terrain.terrainData.size.y;
        }

        public float GetHeight(int x, int z)
        {
            return _heights[x, z];
        }

        public float GetNewHeight(int x, int z)
        {
            return _newHeights[x, z];
        }

        public void SetHeight(int x, int z, float height)
        {
            _newHeights[x, z] = height;
        }

        /// <summary>
        /// Hands the edited heights to the terrain data, so that the collider has them. The LOD and vegetation
        /// update is delayed until UpdateLODandVegetation.
        /// </summary>
        public void UpdateCollider(float delay)
        {
            _terrain.terrainData.SetHeightsDelayLOD(0, 0, Transpose(_newHeights));
        }

        /// <summary>
        /// Makes the edited heights the current ones.
        /// </summary>
        public void SwapHeightBuffers()
        {
            Array.Copy(_newHeights, _heights, _heights.Length);
        }

        public void UpdateLODandVegetation()
        {
            _terrain.ApplyDelayedHeightmapModification();
        }

        /// <summary>
        /// Restores the heights that the terrain had at start.
        /// </summary>
        public void Reset()
        {
            Array.Copy(_startHeights, _heights, _heights.Length);
            Array.Copy(_startHeights, _newHeights, _newHeights.Length);
            _terrain.terrainData.SetHeights(0, 0, Transpose(_startHeights));
        }

        /// <summary>
        /// World space bounds of the current terrain surface.
        /// </summary>
        public Bounds GetBounds()
        {
            float min = 1.0f;
            float max = 0.0f;
            foreach (float height in _heights)
            {
                min = Mathf.Min(min, height);
                max = Mathf.Max(max, height);
            }
            Vector3 size = _terrain.terrainData.size;
            var bounds = new Bounds();
            bounds.SetMinMax(transform.position + new Vector3(0, min * size.y, 0), transform.position + new Vector3(size.x, max * size.y, size.z));
            return bounds;
        }

        /// <summary>
        /// World space bounds of the terrain up to its maximum height.
        /// </summary>
        public Bounds GetMaximumBounds()
        {
            var bounds = new Bounds();
            bounds.SetMinMax(transform.position, transform.position + _terrain.terrainData.size);
            return bounds;
        }

        // Unity terrain data is indexed [z, x], the heights here [x, z]: the one turns into the other
        private float[,] Transpose(float[,] heights)
        {
            var transposed = new float[_resolution, _resolution];
            for (int x = 0; x < _resolution; ++x)
            {
                for (int z = 0; z < _resolution; ++z)
                {
                    transposed[z, x] = heights[x, z];
                }
            }
            return transposed;
        }
    }
}
