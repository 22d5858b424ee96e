// Stand-in for Obi, the particle physics asset: the solver's particle arrays and its step, the emitter's
// bookkeeping of active particles, emitter shapes and materials, and the colliders' ids. No physics is
// simulated: the host (the example) moves the particles and gives the solver the contacts of each step.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Obi
{
    [Flags]
    public enum ParticleData
    {
        POSITIONS = 1
    }

    public struct ParticleInActor
    {
        public int indexInActor;
    }

    /// <summary>A contact of a particle with a collider (its id in ObiColliderBase.idToCollider); negative distance is penetration.</summary>
    public struct Contact
    {
        public int particle;
        public int other;
        public float distance;
    }

    public class ObiList<T>
    {
        public T[] Data;
        public int Count;

        public ObiList(IList<T> items)
        {
            Data = new T[items.Count];
            items.CopyTo(Data, 0);
            Count = items.Count;
        }
    }

    public class ObiSolver : MonoBehaviour
    {
        public class ObiCollisionEventArgs : EventArgs
        {
            public ObiList<Contact> contacts;
        }

        public int maxParticles = 4096;
        public Vector3[] positions;
        public Quaternion[] orientations;
        public Quaternion[] restOrientations;
        public Vector3[] principalRadii;
        public Vector3[] velocities;
        public ParticleInActor[] particleToActor;

        public event EventHandler OnStepBegin;
        public event EventHandler<ObiCollisionEventArgs> OnCollision;

        internal readonly List<ObiEmitter> Emitters = new List<ObiEmitter>();

        void Awake()
        {
            positions = new Vector3[maxParticles];
            orientations = new Quaternion[maxParticles];
            restOrientations = new Quaternion[maxParticles];
            principalRadii = new Vector3[maxParticles];
            velocities = new Vector3[maxParticles];
            particleToActor = new ParticleInActor[maxParticles];
        }

        /// <summary>
        /// One simulation step: the emitters retire the particles that died, OnStepBegin is raised, and then
        /// OnCollision with the contacts that the host's physics found.
        /// </summary>
        public void Step(IList<Contact> contacts)
        {
            foreach (var emitter in Emitters) emitter.RetireDeadParticles();
            OnStepBegin?.Invoke(this, EventArgs.Empty);
            OnCollision?.Invoke(this, new ObiCollisionEventArgs { contacts = new ObiList<Contact>(contacts) });
        }
    }

    public class ObiEmitterMaterial : Object
    {
        public float resolution = 1f;

        /// <summary>Nothing to recompute in the stand-in: the solver reads the fields as they are.</summary>
        public void CommitChanges()
        {
        }
    }

    public class ObiEmitter : MonoBehaviour
    {
        public class ObiParticleEventArgs : EventArgs
        {
        }

        private ObiSolver _solver;

        public float speed = 1f;
        public ObiEmitterMaterial EmitterMaterial = new ObiEmitterMaterial();
        public int[] particleIndices;
        public float[] life;
        public Vector3[] principalRadii;
        public event EventHandler<ObiParticleEventArgs> OnKillParticle;

        public int NumParticles => particleIndices.Length;
        public int ActiveParticles { get; private set; }

        void Awake()
        {
            // The emitter's particles are all those of the solver it sits on
            _solver = GetComponent<ObiSolver>();
            _solver.Emitters.Add(this);
            particleIndices = new int[_solver.maxParticles];
            life = new float[_solver.maxParticles];
            principalRadii = new Vector3[_solver.maxParticles];
            for (int i = 0; i < particleIndices.Length; i++)
            {
                particleIndices[i] = i;
                _solver.particleToActor[i].indexInActor = i;
            }
        }

        /// <summary>Activates one particle at the next point of the shape's distribution; false when all are active.</summary>
        public bool EmitParticle(float offset)
        {
            var distribution = GetComponent<ObiEmitterShape>().distribution;
            if (ActiveParticles >= NumParticles || distribution.Count == 0) return false;
            var point = distribution[0];
            distribution.RemoveAt(0);

            int solverIndex = particleIndices[ActiveParticles];
            life[ActiveParticles] = float.PositiveInfinity;
            ActiveParticles++;
            _solver.positions[solverIndex] = transform.position + point.position;
            _solver.velocities[solverIndex] = point.velocity * speed;
            return true;
        }

        /// <summary>The stand-in's emitter writes the solver's arrays directly, so there is nothing to copy.</summary>
        public void PushDataToSolver(ParticleData data)
        {
        }

        // A dead particle swaps places with the last active one, so that the active ones stay first
        internal void RetireDeadParticles()
        {
            for (int i = ActiveParticles - 1; i >= 0; i--)
            {
                if (life[i] > 0) continue;
                int last = --ActiveParticles;
                (particleIndices[i], particleIndices[last]) = (particleIndices[last], particleIndices[i]);
                (life[i], life[last]) = (life[last], life[i]);
                (principalRadii[i], principalRadii[last]) = (principalRadii[last], principalRadii[i]);
                _solver.particleToActor[particleIndices[i]].indexInActor = i;
                _solver.particleToActor[particleIndices[last]].indexInActor = last;
                OnKillParticle?.Invoke(this, new ObiParticleEventArgs());
            }
        }
    }

    public abstract class ObiEmitterShape : MonoBehaviour
    {
        public struct DistributionPoint
        {
            public Vector3 position;
            public Vector3 velocity;
            public Color color;

            public DistributionPoint(Vector3 position, Vector3 velocity, Color color)
            {
                this.position = position;
                this.velocity = velocity;
                this.color = color;
            }
        }

        public List<DistributionPoint> distribution = new List<DistributionPoint>();
        public Color color = Color.white;
        public ObiEmitter Emitter;
    }

    public class ObiCollisionMaterial : Object
    {
    }

    public class ObiTerrainShapeTracker
    {
        /// <summary>The stand-in's solver keeps no copy of the height field to refresh.</summary>
        public void UpdateHeightData()
        {
        }
    }

    public class ObiColliderBase : MonoBehaviour
    {
        public static readonly Dictionary<int, Component> idToCollider = new Dictionary<int, Component>();
        private static int _lastId;

        public object Tracker { get; private set; }

        protected virtual void Awake()
        {
            var collider = GetComponent<Collider>();
            idToCollider[++_lastId] = collider;
            if (collider is TerrainCollider) Tracker = new ObiTerrainShapeTracker();
        }

        /// <summary>The stand-in's solver keeps no copy of the collider to refresh.</summary>
        public void UpdateIfNeeded(object sender, EventArgs e)
        {
        }
    }

    public class ObiCollider : ObiColliderBase
    {
        public ObiCollisionMaterial CollisionMaterial;
    }

    public class ObiInstancedParticleRenderer : MonoBehaviour
    {
        public Material material;
        public Mesh mesh;
    }
}
