using Obi;
using UnityEngine;
using System.Collections.Generic;

using Debug = UnityEngine.Debug;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Class that generates particles from the samples of a deformable terrain.
    /// </summary>
    public class ParticleGenerator
    {
        public delegate void ParticlesAddedEventHandler(float volume, bool startSmall);

        private ObiSolver _obiSolver;
        private DeformableTerrain _terrain;        
        private float _particleRadius;
        private float _particleDiameter;
        private ObiEmitter _obiEmitter;
        private ObiEmitterShape _obiEmitterShape;

        /// <summary>
        /// Diameter and radius are copied from the terrain once, when the generator is constructed.
        /// </summary>
        public ParticleGenerator(ObiSolver solver, DeformableTerrain terrain, ObiEmitter emitter)
        {
            _terrain = terrain;
            _obiEmitter = emitter;
            _obiSolver = solver;
            
            _particleDiameter = _terrain.ParticleDiameter;
            _particleRadius = _terrain.ParticleRadius;
            _obiEmitterShape = emitter.GetComponent<ObiEmitterShape>();
        }

        #region Particle creation

        /// <summary>
        /// Creates a column of particles at a specific sample coordinate. The height
        /// can exceed the maximum height of the terrain (then creates multiple
        /// particles on top to achieve the same height).
        /// </summary>
        /// <param name="sampleX">The sample X position of the terrain to start displacing the column from</param>
        /// <param name="sampleZ">The sample Z position of the terrain to start displacing the column from</param>
        /// <param name="height">The height to separate in particle from the given sample</param>
        /// <param name="accumulatedHeightPercentage">An extra value in 0-1 range, when we want to combinate this value to another calculation for the same sample</param>
        /// <param name="isNormalized">Is the height we are trying to displace normalized or an absolute value?</param>
        /// <param name="heightOffset">An offset we want to apply to the new particle locations before emitting it</param>
        /// <returns>THe final potential offset we want to accumulate for the next gathering of terrain</returns>
        public float CreateParticleColumn(List<Manager.BornParticleData> particleData, int sampleX, int sampleZ, float height, float accumulatedHeightPercentage = 0, bool isNormalized = true, float heightOffset = 0)
        {
            // Solver disabled? We must avoid the method execution
            if (!_obiSolver.enabled || height <= 0) return accumulatedHeightPercentage;

            // If the height is normalized, transform it first as a real distance
            if (isNormalized) height *= _terrain.MaxSizeY;

            // There might be overlapping with another terrains, so for the new terrain we must take into
            // consideration other previuously emitted particles, and start "over" their inactive volume.
            float minHeight = 
                MeshUtils.FindMinParticleHeightWithNoCollision(_terrain, _particleRadius, sampleX, sampleZ, _terrain.NumSamplesX, _terrain.NumSamplesZ);
            
            // If there is an overlapping, we need to compute how many particles instead of how much "extra height"
            // we should start with.
            var overlappingParticles = height > _particleDiameter ? 
                (Mathf.Approximately(minHeight, 0) ? 0 : Mathf.FloorToInt(minHeight / _particleDiameter)) : 0;

            // Use the extra accumulated height calculated in previous particle displacements
            float accumulatedHeightCalc = accumulatedHeightPercentage * _terrain.ParticleDiameter;
            height += accumulatedHeightCalc;

            // We store the current amount of percentage left in height
            float remainingHeightPercentage = (height % _particleDiameter) / _particleDiameter;


            // Calculates the number of particles
            int nParticles = Mathf.FloorToInt(height / _particleDiameter) - overlappingParticles;
            if (nParticles > 0)
            {

                // Don't exceed the maximum number of particles available in the emitter buffer
                if (_obiEmitter.ActiveParticles + nParticles > _obiEmitter.NumParticles) nParticles = _obiEmitter.NumParticles - _obiEmitter.ActiveParticles;

                // Calculate the particle volume as terrain.sampleSizeXZ * heightUsed, where heightUsed is a possible exceed
                // value we cannot include in the previous particle creation
                float volPerParticle = _terrain.SampleSizeX * _terrain.SampleSizeZ * height / nParticles;
                remainingHeightPercentage = 0;

                Vector3 firstParticleBaseLocation = _terrain.GetPositionFromSample(sampleX, sampleZ, true, true);
                firstParticleBaseLocation.y += minHeight;
                firstParticleBaseLocation.y += heightOffset;
                // Distribution points are relative to the emitter, so only its position is
                // subtracted. Rotation and scale are not applied.
                firstParticleBaseLocation -= _obiEmitter.transform.position;

                for (int i = 0; i < nParticles; ++i)
                {
                    var localParticleLocation = firstParticleBaseLocation + new Vector3(0f, i * _particleDiameter, 0f);                    
                    _obiEmitterShape.distribution.Add(new ObiEmitterShape.DistributionPoint(localParticleLocation, Vector3.zero, _obiEmitterShape.color));
                    // One data entry per distribution point, in the same order, as
                    // EmitPendingParticles requires. Only the topmost particle starts small.
                    particleData.Add(new Manager.BornParticleData(volPerParticle, (i < nParticles - 1 ? false : true), _terrain.ParticleRadius));                    
                }

            }


            // Return the new height standing
            return remainingHeightPercentage;
        }

        /// <summary>
        /// nParticles is a float, so the loop runs ceil(nParticles) times. Example: 2.5 emits 3
        /// particles, and only the last starts small. The + radius offset puts the first particle's
        /// bottom at pos.y.
        /// </summary>
        public void DebugCreateParticles(ref List<Manager.BornParticleData> particleData, Vector3 pos, float nParticles, float volumePerParticle)
        {
            // Solver disabled? We must avoid the method execution
            if (!_obiSolver.enabled) return;

            for (var i = 0; i < nParticles; ++i)
            {
                Vector3 localParticleLocation = pos + new Vector3(0f, i * _terrain.ParticleDiameter + _particleRadius, 0f);
                particleData.Add(new Manager.BornParticleData(volumePerParticle, (i < nParticles - 1 ? false : true), _terrain.ParticleRadius));
                _obiEmitterShape.distribution.Add(new ObiEmitterShape.DistributionPoint(localParticleLocation, Vector3.zero, _obiEmitterShape.color));
            }
        }

        #endregion
    }
}
