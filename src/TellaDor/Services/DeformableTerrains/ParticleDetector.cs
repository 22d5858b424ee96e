using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// A collider that detects the soil particles touching it (a truck body, a hopper): it can gather their
    /// volume and destroy them. Register its collider with Manager.RegisterParticleCollider.
    /// </summary>
    public class ParticleDetector : MonoBehaviour
    {
        [Tooltip("Add the volume of the particles touching this detector")]
        public bool gatherVolume = true;

        [Tooltip("Destroy the particles that touch this detector")]
        public bool destroyParticlesOnContact = true;

        [Tooltip("Density of the gathered soil (see Manager.SetCargoDensityToAllParticleDetectors)")]
        public float density = 1;

        private float _volume = 0;

        public float Volume                 { get { return _volume; } }

        public void ChangeVolume(float volume)
        {
            _volume += volume;
        }
    }
}
