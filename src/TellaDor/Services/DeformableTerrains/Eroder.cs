using UnityEngine;
using System.Collections.Generic;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Moves height from a sample to its lower neighbours wherever the drop exceeds the slope
    /// threshold. The sample loses exactly the sum its neighbours accepted.
    /// </summary>
    public class Eroder
    {

        private DeformableTerrain _terrain;
        private int _nSamplesX;
        private int _nSamplesZ;
        /// <summary>
        /// 3x3 scratch grid reused across calls, with the centre cell never used. Cells outside the
        /// terrain keep stale values, but both loops walk the same clipped range, so those cells
        /// are never read.
        /// </summary>
        private float[,] downhillSampleHeights = new float[3, 3];

        private float _timeCounter;
        private float _maxHeightDifferenceWithoutErosion;
        private float _maxHeightDifferenceWithoutErosionDiagonal;
        private float _erosionSpeed;

        /// <summary>
        /// Class that handles the erosion performed by particles on a target terrain.
        /// 
        /// It simulates erosion by computing downhill flow rates based on angle of gradient
        /// on a cell by cell basis. Flow rates are obviously proportionate to friction, so
        /// cells with higher GetSampleFriction values will flow less downhill.
        /// aka heightmap downhill flow.
        /// </summary>
        public Eroder(DeformableTerrain terrain, int slope, float erosionSpeed)
        {
            // slope is in degrees, and only SampleSizeX is used for both axes. Example: slope 45
            // with SampleSizeX 0.5 gives 0.5 for straight neighbours and about 0.707 for diagonal
            // ones.
            _terrain = terrain;
            // Set the bounds on which we can have a difference between neighbour terrain samples
            _maxHeightDifferenceWithoutErosion = Mathf.Tan(Mathf.Deg2Rad * slope) * _terrain.SampleSizeX ;            
            _maxHeightDifferenceWithoutErosionDiagonal = Mathf.Tan(Mathf.Deg2Rad * slope) * Mathf.Sqrt(2) * _terrain.SampleSizeX ;
            _erosionSpeed = erosionSpeed;

            _nSamplesX = _terrain.NumSamplesX;
            _nSamplesZ = _terrain.NumSamplesZ;
        }

        /// <summary>
        /// Initiates erosion on the terrain by eroding the given samples.
        /// </summary>
        public void ErodeTerrain(List<DeformableTerrain.Sample> needErosionSampleList)
        {
            foreach (var p in needErosionSampleList)
            {

                // Samples flagged UnderModifier are skipped, so erosion never moves ground where a
                // modifier is in contact.
                if (!_terrain.GetSampleStatus(p.x, p.z, DeformableTerrain.SampleStatus.UnderModifier))
                {
                    ErodeSample(p.x, p.z);
                }
            }
        }

        /// <summary>
        /// Gets the downhill bus of a given terrain sample—a height change to apply
        /// to downhill terrain samples—and then subtracts it from the sample while
        /// adding it to downhill neighbours.
        /// </summary>
        /// <param name="sampleX"></param>
        /// <param name="sampleZ"></param>
        public void ErodeSample(int sampleX, int sampleZ)
        {

            // Read once, so every neighbour difference below is measured against the height before
            // this erosion step.
            float currentSampleHeight = _terrain.GetHeight(sampleX, sampleZ, false, false);

            // The maximum height to erode from the current sample
            float maxHeightToErode = 0;

            // The total sum to erode from the current sample
            float sum = 0;

            // Find the neighbouring sample with the largest amount downhill
            for (int neighbourX = Mathf.Max(0, sampleX - 1); neighbourX <= Mathf.Min(sampleX + 1, _terrain.NumSamplesX - 1); neighbourX++)
            {
                for (int neighbourZ = Mathf.Max(0, sampleZ - 1); neighbourZ <= Mathf.Min(sampleZ + 1, _terrain.NumSamplesZ - 1); neighbourZ++)
                {
                    // Exclude the current sample
                    if (neighbourX != sampleX || neighbourZ != sampleZ)
                    {
                        // The local grid is between [0,0]-[2,2]. Center of the grid
                        // represents the current sample.
                        var neighbour = new Vector2Int()
                        {
                            x = -sampleX + 1 + neighbourX,
                            y = -sampleZ + 1 + neighbourZ
                        };

                        var neighbourSampleHeight = _terrain.GetHeight(neighbourX, neighbourZ, false, false);
                        // The difference of heights between current sample and the
                        // neighbour.
                        var heightDifference = currentSampleHeight - neighbourSampleHeight;

                        // This angle determines where erosion should propagate, and at which
                        // height it should.
                        float heightDiffThresholdForNeighbourSample = (neighbourX != sampleX && neighbourZ != sampleZ) ?
                           _maxHeightDifferenceWithoutErosionDiagonal : _maxHeightDifferenceWithoutErosion;

                        // Only propagate the erosion if the height difference is bigger than the erosive threshold.
                        var heightDifferenceLimit = Mathf.Clamp(heightDifference - heightDiffThresholdForNeighbourSample, 0, 
                            float.PositiveInfinity);

                        downhillSampleHeights[neighbour.x, neighbour.y] = heightDifferenceLimit;

                        sum += heightDifferenceLimit;
                        maxHeightToErode = Mathf.Max(maxHeightToErode, heightDifferenceLimit);
                    }
                }
            }
            // Is there no watter elevation drop? Don't need to update anything...
            if (maxHeightToErode <= 0.0001f) return;

            // The total amount of terrain height that is gonna be reallocated
            float erodedHeight = ErodeToNeighbours(sampleX, sampleZ, maxHeightToErode, sum);

            // Select the height to erode only by the resulting eroded height distribution.
            // This guarantees that no ground will be added from erosion (only particles), 
            // and no materials will be created or deleted by this way - assuming that particle management
            // system works correctly.
            _terrain.SetHeightOffset(sampleX, sampleZ, -erodedHeight, false);                        
        }
        

        private float ErodeToNeighbours(int sampleX, int sampleZ, float heightToErode, float sum)
        {
            var erodedHeight = 0f;
            for (int neighbourX = Mathf.Max(0, sampleX - 1); neighbourX <= Mathf.Min(sampleX + 1, _terrain.NumSamplesX - 1); neighbourX++)
            {
                for (int neighbourZ = Mathf.Max(0, sampleZ - 1); neighbourZ <= Mathf.Min(sampleZ + 1, _terrain.NumSamplesZ - 1); neighbourZ++)
                {
                    // Exclude the current sample
                    if (neighbourX != sampleX || neighbourZ != sampleZ)
                    {
                        // The local grid is between [0,0]-[2,2]. Center of the grid
                        // represents the current sample.
                        var neighbour = new Vector2Int()
                        {
                            x = -sampleX + 1 + neighbourX,
                            y = -sampleZ + 1 + neighbourZ
                        };

                        if (downhillSampleHeights[neighbour.x, neighbour.y] > 0)
                        {
                            // Each neighbour gets its share of the total excess, scaled by
                            // _erosionSpeed. Example: excesses 0.3 and 0.1 with speed 0.5 send 0.3
                            // * 0.75 * 0.5 = 0.1125 and 0.3 * 0.25 * 0.5 = 0.0375.
                            var ratio = (downhillSampleHeights[neighbour.x, neighbour.y] / sum) * _erosionSpeed;

                            // Reapply the stored extra bus of height to the neighbour
                            // sample.
                            erodedHeight += _terrain.SetHeightOffset(neighbourX, neighbourZ, heightToErode * ratio, false);
                        }
                    }
                }
            }

            return erodedHeight;
        }
    }

}
