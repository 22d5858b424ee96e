/*
 * Gives terrain code, such as ParticleMerger, access to the solver's soil particles: position,
 * radius, volume, velocity and death, all keyed by solver index.
 */
using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Access to the soil particles of the solver: indices are solver indices unless said otherwise.
    /// </summary>
    public interface IParticleManager
    {
        int GetMaxParticles();
        Vector3 GetParticlePosition(int solverIndex);
        Quaternion GetParticleOrientation(int solverIndex);
        float GetDefaultParticleDiameter();
        float GetParticleRadius(int solverIndex);
        void SetParticleRadius(int solverIndex, float newRadius);
        Material GetParticleMaterial();
        Mesh GetParticleMesh();
        int GetNActiveParticles();
        /// <summary>
        /// Takes an actor index from 0 to GetNActiveParticles() - 1 and returns the solver index
        /// that the other members expect.
        /// </summary>
        int GetActiveParticle(int actorIndex);
        float GetParticleVolume(int solverIndex);
        void SetParticleVolume(int solverIndex, float newVolume);
        Vector3 GetParticleVelocity(int solverIndex);
        void KillParticle(int solverIndex);
        bool IsParticleDead(int solverIndex);
    }
}
