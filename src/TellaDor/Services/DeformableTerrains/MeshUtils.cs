using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{
    public static class MeshUtils
    {
        /// <summary>
        /// How far above the surface of a sample a new column of particles must start so that it doesn't
        /// overlap the active particles standing on that sample. 0 when there are none.
        /// </summary>
        public static float FindMinParticleHeightWithNoCollision(DeformableTerrain terrain, float radius, int sampleX, int sampleZ, int nSamplesX, int nSamplesZ)
        {
            if (sampleX < 0 || sampleZ < 0 || sampleX >= nSamplesX || sampleZ >= nSamplesZ) return 0;

            float surface = terrain.GetPositionFromSample(sampleX, sampleZ, true, true).y;
            float minHeight = 0;
            var emitter = terrain._obiEmitter;
            for (int i = 0; i < emitter.ActiveParticles; ++i)
            {
                if (emitter.life[i] <= 0) continue;

                int particle = emitter.particleIndices[i];
                Vector3 position = terrain._obiSolver.positions[particle];
                if (terrain.GetNearestSampleX(position.x) != sampleX || terrain.GetNearestSampleZ(position.z) != sampleZ) continue;

                minHeight = Mathf.Max(minHeight, position.y + terrain._obiSolver.principalRadii[particle].x + radius - surface);
            }
            return minHeight;
        }
    }
}
