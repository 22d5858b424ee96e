using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Merges back into the terrain the particles that touch it nearly at rest: each contact moves a part
    /// of the particle's volume into the sample underneath, shrinking the particle until it is too small
    /// and dies, giving the rest of its volume to the sample.
    /// </summary>
    public class ParticleMerger
    {
        private DeformableTerrain _terrain;
        private IParticleManager _particleManager;

        public ParticleMerger(DeformableTerrain terrain, IParticleManager particleManager)
        {
            _terrain = terrain;
            _particleManager = particleManager;
            _terrain.OnParticleContact += OnParticleContact;
        }

        private void OnParticleContact(IParticleManager particleMgr, Manager.ContactData[] contactData, int[] contactIndices, int start, int end)
        {
            if (!_terrain.enableMerge || _terrain.mergeThreshold < 0) return;

            for (int i = start; i <= end; ++i)
            {
                int particle = contactIndices[i];
                if (_particleManager.IsParticleDead(particle)) continue;

                Vector3 position = _particleManager.GetParticlePosition(particle);
                int x = _terrain.GetNearestSampleX(position.x);
                int z = _terrain.GetNearestSampleZ(position.z);
                if (_terrain.GetSampleStatus(x, z, DeformableTerrain.SampleStatus.UnderModifier)) continue;

                // Kinetic energy of the particle, with the mass of its volume of soil
                float volume = _particleManager.GetParticleVolume(particle);
                Vector3 velocity = _particleManager.GetParticleVelocity(particle);
                float energy = 0.5f * volume * _terrain.GetSampleDensity(x, z) * Vector3.Dot(velocity, velocity);
                if (energy > _terrain.mergeThreshold) continue;

                MergeParticle(particle, x, z, volume);
            }
        }

        private void MergeParticle(int particle, int x, int z, float volume)
        {
            float sampleArea = _terrain.SampleSizeX * _terrain.SampleSizeZ;
            float merged = _terrain.SetHeightOffset(x, z, volume * _terrain.mergeSpeed / sampleArea, false) * sampleArea;
            float remaining = volume - merged;
            float newRadius = _particleManager.GetParticleRadius(particle) * Mathf.Pow(remaining / volume, 1f / 3f);

            if (newRadius < _terrain.mergeMinParticleRadius)
            {
                _terrain.SetHeightOffset(x, z, remaining / sampleArea, false);
                _particleManager.KillParticle(particle);
            }
            else
            {
                _particleManager.SetParticleVolume(particle, remaining);
                _particleManager.SetParticleRadius(particle, newRadius);
            }
        }
    }
}
