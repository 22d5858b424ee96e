using System;
using System.Collections;
using System.Collections.Generic;
using Obi;
using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{

    /// <summary>
    /// Although the word "manager" is frequently a "antipattern" used by 
    /// software architects to contain disordered code or a "godclass", here it
    /// is really used as a manager for physical simulation elements, because it
    /// does manage solvers and particles on it and also contains the methods to
    /// add new (registered) deformable terrains.
    /// </summary>
    [RequireComponent(typeof(ObiInstancedParticleRenderer))]
    [RequireComponent(typeof(ObiSolver))]
    [RequireComponent(typeof(ObiEmitter))]
    public class Manager : MonoBehaviour, IParticleManager
    {        
        /// <summary>
        /// Handlers receive the Id assigned in RegisterTerrain, starting at 0.
        /// </summary>
        public delegate void TerrainLoadedHandler(int id);
        public event TerrainLoadedHandler OnTerrainLoaded;
        public event TerrainLoadedHandler OnTerrainUnloaded;
        public event EventHandler OnInitialized;

        [Tooltip("When we register pieces to collide with particles on runtime, they will have this collision material set on the new Obi Collider")]
        public ObiCollisionMaterial DefaultObiCollisionMaterial;

        [Tooltip("Multiply the calculated mass by this value to change the value by a scaled fake one")]
        public float CargoDensity = 1;

		public bool IsInitialized { get { return _isInitialized; } }

        private List<TerrainModifier> _terrainModifiers = new List<TerrainModifier>();
        private List<DeformableTerrain> _deformableTerrains = new List<DeformableTerrain>();
        
        /// <summary>
        /// -1 means no terrain has been registered yet. The first registered terrain fixes the
        /// layer.
        /// </summary>
        private int terrainsLayer = -1;
        private int lastTerrainId = -1;
        /// <summary>
        /// Caches the last Obi collider id, together with its component and TerrainCollider, so
        /// that runs of contacts against the same collider skip the dictionary lookup.
        /// </summary>
        private int lastContactId = -1;
        private bool _isInitialized = false;
        private ObiSolver _obiSolver;
        private ObiEmitter _obiEmitter;
        private ObiInstancedParticleRenderer _obiParticleRenderer;

        protected internal ObiEmitterShape _obiEmitterShape;

        

        /// <summary>
        /// Data to be retrieved from the contact to apply terrain compaction and terrain
        /// erosion (with particles).
        /// </summary>
        public struct ContactData
        {
            public DeformableTerrain terrain;
            public float distance;

            public ContactData(DeformableTerrain terrain, float distance)
            {
                this.terrain = terrain;
                this.distance = distance;
            }
        }

        #region Unity Contacts        
        /// <summary>
        /// Indexed by solver particle index. After ClearContactInfo, an entry with a null terrain
        /// and a distance of float.MaxValue means no terrain contact this step.
        /// </summary>
        private ContactData[] _contacts;
        /// <summary>
        /// After slicing, holds the particle indices grouped by terrain, one contiguous slice per
        /// TerrainContactData.
        /// </summary>
        private int[] _contactIndices;        
        private float[] _particleVolumes;
        private TerrainContactData lastTerrainData;
        private TerrainCollider lastContactTerrainCollider;
        private Component lastContactComponent;

        private float _maxCommonParticleRadius = 0;

        // This class manages the contacts from several terrains. Depending on activation
        // of several deformable terrains on the scene, there might be several contacts
        // per frame that have to be resolved. This class offers a database of the terrain
        // contacts for both erosion / deform and compaction methods, to manage more than a single
        // deformable terrain. It basically restrict the method to the contacts with that given terrain.
        // Looks ugly but we believe this is the way to go.
        private class TerrainContactData
        {
            public DeformableTerrain terrain;
            public TerrainCollider collider;
            public int counter;
            public int sliceStart;
            public int sliceEnd;

            public TerrainContactData(DeformableTerrain terrain, TerrainCollider collider)
            {
                this.terrain = terrain;
                this.collider = collider;

            }
        }

        private List<TerrainContactData> _terrainAndContactsDB = new List<TerrainContactData>();
        
        #endregion
        
        #region Unity lifecycle        

        // Initialization
        void Awake()
        {
            // Obi properties initialization
            _obiSolver = this.GetComponent<ObiSolver>();
            // Both arrays are indexed by solver particle index, so they need maxParticles entries.
            _contacts = new ContactData[_obiSolver.maxParticles];
            _contactIndices = new int[_obiSolver.maxParticles];
            // These subscriptions are removed in OnDestroy.
            _obiSolver.OnCollision += OnSolverCollisionEvent;
			_obiSolver.OnStepBegin += OnSolverStepBegan;

            _obiEmitter = GetComponent<ObiEmitter>();
            _obiEmitter.OnKillParticle += OnParticleKilled;
            _obiParticleRenderer = GetComponent<ObiInstancedParticleRenderer>();

            _particleVolumes = new float[_obiSolver.maxParticles];

            // Debug only
            if (FindObjectsOfType<Manager>().Length > 1) Debug.LogError("There is more than one Deformable Terrain Manager on the scene. There can be only one, otherwise errors and repeated computation will happen.");

            // Obi Emitter shape needed to be instanced in order to add and remove particles through Obi callback result
            _obiEmitterShape = _obiEmitter.GetComponent<ObiEmitterShapeBasic>();
            if (_obiEmitterShape == null)
            {
                _obiEmitterShape = _obiEmitter.gameObject.AddComponent<ObiEmitterShapeBasic>();
                _obiEmitterShape.Emitter = _obiEmitter;
            }

            // -1 means nothing has been emitted. The value rises with each emission and falls in
            // OnParticleKilled.
            _currentParticle = -1;

            // Start the late update
            StartCoroutine(EndOfFrameActions());
        }




        private void OnSolverStepBegan(object sender, EventArgs e)
        {
            foreach (var terrain in _deformableTerrains)
            {
                // Runs at the start of each solver step. Dirty terrains refresh first, and then
                // the particles queued by cuts are emitted.
                terrain.UpdateTerrainIfDirty();
            }

            EmitPendingParticles();
        }


        // This method is quite important, since checks the registered terrains and perform deformation and erosion
        // on those we've found to found a contact to.
        private void OnSolverCollisionEvent(object sender, ObiSolver.ObiCollisionEventArgs e)
        {                        
            // Found contacts with particles
            var nContacts = e.contacts.Count;
            if (nContacts == 0) return;

            var contacts = e.contacts.Data;
            for (int i = 0; i < nContacts; i++)
            {
                
                var particle = contacts[i].particle;

                TerrainCollider collider = null;
                // Consecutive contacts usually hit the same collider, so the resolved collider is
                // reused.
                if (contacts[i].other == lastContactId)
                {
                    collider = lastContactTerrainCollider;
                }
                else
                {
                    ObiColliderBase.idToCollider.TryGetValue(contacts[i].other, out lastContactComponent);
                    collider = lastContactComponent as TerrainCollider;
                    lastContactTerrainCollider = collider;
                    lastContactId = contacts[i].other;
                }

                // The contact point is not a terrain collider
                if (collider == null)
                {
                    // What about the particle detectors?
                    var detector = lastContactComponent.GetComponent<ParticleDetector>();
                    // Only penetrating contacts, with negative distance, reach a detector.
                    // Contacts with other non-terrain colliders are dropped.
                    if (detector != null && contacts[i].distance < 0)
                    {

                        int actorIndex = _obiSolver.particleToActor[particle].indexInActor;

                        // Acumulate volume
                        if (detector.gatherVolume && _obiEmitter.life[actorIndex] > 0)
                        {
                            float r = _obiSolver.principalRadii[particle].x;
                            // Sphere volume from the x principal radius. Example: r = 0.1 gives
                            // about 0.00419.
                            float vol = 4f * Mathf.PI * r * r * r / 3f;                   
                            detector.ChangeVolume(vol);
                        }

                        // Particle is destroyed
                        if (detector.destroyParticlesOnContact) KillParticle(particle);
                    }

                    continue;
                }

                // Penetration must be positive
                var contactPenetration = contacts[i].distance < 0 ? -contacts[i].distance : contacts[i].distance;
                // Discard information if it is a contact distance that we knew before
                if (contactPenetration >= Mathf.Abs(_contacts[particle].distance)) continue;


                // Check we are not processing a new "lastTerrainData" for the same terrain all the time
                TerrainContactData terrainData = null;
                // Find the probable last terrain data contact
                if (lastTerrainData != null && lastTerrainData.collider == collider)
                {
                    terrainData = lastTerrainData;
                }
                else
                {
                    // Find any new terrain data contact
                    foreach (var data in _terrainAndContactsDB)
                    {
                        if (collider == data.collider)
                        {
                            terrainData = data;
                            lastTerrainData = data;
                            break;
                        }
                    }
                }
                
                // A terrain collider with no registered terrain has no contacts to resolve
                if (terrainData == null) continue;

                // Counter won't grow unbounded since terrain collision data is resetted every frame
                // But number is important because below (after this loop), terrain positions will be assigned a slice of the array
                // so that each slice only contains info from same particle
                if (_contacts[particle].distance >= float.MaxValue) terrainData.counter++;
                // A closer contact with another terrain moves the particle's count to that terrain
                else if (_contacts[particle].terrain != terrainData.terrain)
                {
                    terrainData.counter++;
                    foreach (var data in _terrainAndContactsDB)
                    {
                        if (data.terrain == _contacts[particle].terrain) data.counter--;
                    }
                }
                _contacts[particle] = new ContactData(terrainData.terrain, contacts[i].distance);                
            }

            // With no registered terrains there are no slices to build, so only the per-step reset
            // runs.
            if (_terrainAndContactsDB.Count == 0)
            {
                ClearContactInfo();
                return;
            }

            // Compute the slice for each group we have
            int start = 0;
            int end = 0;
            foreach (var td in _terrainAndContactsDB)
            {
                // Example: counters 3 and 2 give slices [0, 2] and [3, 4]. A counter of 0 gives an
                // end of start - 1, which is an empty slice.
                end = start + td.counter - 1;

                td.sliceStart = start;
                td.sliceEnd = end;

                // Reset so the fill loop below can reuse counter as the write offset.
                td.counter = 0;

                start = end + 1;                
            }

            // Every one of the maxParticles entries is scanned on each step that has contacts.
            for (var j = 0; j < _contacts.Length; ++j)
            {
                var contact = _contacts[j];
                if (contact.terrain == null) continue;

                // Find the right terrain data
                TerrainContactData tdata = null;
                foreach (var data in _terrainAndContactsDB)
                {
                    if (data.terrain == contact.terrain)
                    {
                        tdata = data;
                        break;
                    }
                }

                // Each particle with a terrain lands once, at its terrain's slice start plus the
                // running cursor.
                _contactIndices[tdata.sliceStart + tdata.counter] = j;
                tdata.counter++;
            }


            // For all terrains, the slice contains a direct map of positions contacting them with particles
            foreach (var data in _terrainAndContactsDB)
            {
                // The slice bounds are inclusive. A sliceEnd below sliceStart means this terrain
                // had no contacts.
                data.terrain.NotifyParticlesImpact(this, _contacts, _contactIndices, data.sliceStart, data.sliceEnd);

            }

            // Cleared after notifying, so the next step starts with every particle back at the
            // float.MaxValue sentinel.
            ClearContactInfo();
        }

        void ClearContactInfo()
        {
            for (var i = 0; i < _contacts.Length; ++i)
            {
                // This sentinel is what the closest-contact test and the first-contact count in
                // OnSolverCollisionEvent compare against.
                _contacts[i] = new ContactData(null, float.MaxValue);
            }
            for (var i = 0; i < _contactIndices.Length; ++i) _contactIndices[i] = -1;
            foreach (var data in _terrainAndContactsDB)
            {
                data.counter = 0;
                data.sliceStart = 0;
                data.sliceEnd = 0;
            }
        }

        #endregion






        #region Obi Properties Methods

        // Solver Properties
        public int GetMaxParticles()
        {
            return _obiSolver.maxParticles;
        }

        public Vector3 GetParticlePosition(int solverIndex)
        {
			return _obiSolver.positions[solverIndex];
        }

        public Quaternion GetParticleOrientation(int solverIndex)
        {
            return _obiSolver.orientations[solverIndex];
        }

        public float GetDefaultParticleDiameter()
        {
            if (_deformableTerrains.Count <= 0)
            {
                Debug.LogError("Trying to gather the particle size without having registered any terrain. Returning size 1");
                return 1;
            }

			// For now, only supports 1 terrain, hardcoded 0 index
            return _deformableTerrains[0].ParticleDiameter;
        }




        // Particle Properties
        public float GetParticleRadius(int solverIndex)
        {
            return _obiSolver.principalRadii[solverIndex].x;
        }

        public void SetParticleRadius(int solverIndex, float newRadius)
        {
            // Written to both the solver and the emitter actor so that both keep the same radius.
            _obiSolver.principalRadii[solverIndex] = new Vector3(newRadius, newRadius, newRadius);
            _obiEmitter.principalRadii[_obiSolver.particleToActor[solverIndex].indexInActor] = new Vector3(newRadius, newRadius, newRadius);
        }

        public Material GetParticleMaterial()
        {
            return _obiParticleRenderer.material;
        }

        public Mesh GetParticleMesh()
        {
            return _obiParticleRenderer.mesh;
        }

        public int GetNActiveParticles()
        {
            return _obiEmitter.ActiveParticles;
        }

        public int GetActiveParticle(int actorIndex)
        {
            return _obiEmitter.particleIndices[actorIndex];
        }

        public float GetParticleVolume(int solverIndex)
        {
            return _particleVolumes[solverIndex];
        }

        public void SetParticleVolume(int solverIndex, float newVolume)
        {
            _particleVolumes[solverIndex] = newVolume;
        }

        public Vector3 GetParticleVelocity(int solverIndex)
        {
            return _obiSolver.velocities[solverIndex];
        }

        public void KillParticle(int solverIndex)
        {
            int actorIndex = _obiSolver.particleToActor[solverIndex].indexInActor;

            // A life of 0 marks the particle as dead. IsParticleDead tests for 0 or less.
            _obiEmitter.life[actorIndex] = 0;
        }

        public bool IsParticleDead(int solverIndex)
        {
            int actorIndex = _obiSolver.particleToActor[solverIndex].indexInActor;
            return _obiEmitter.life[actorIndex] <= 0;
        }



        private int _currentParticle = -1;



        // Emission
        private List<BornParticleData> _pendingParticlesData = new List<BornParticleData>();
        public List<BornParticleData> PendingParticlesData { get { return _pendingParticlesData; } }

        public struct BornParticleData
        {
            public bool startSmall;
            public float volume;
            public float maxParticleSize;

            public BornParticleData(float vol, bool small, float goalSize)
            {
                volume = vol;
                startSmall = small;
                maxParticleSize = goalSize;
            }
        }

        private void EmitPendingParticles()
        {
            // Distribution point i is paired with _pendingParticlesData[i]. ParticleGenerator adds
            // to both lists together, so that list must hold at least as many entries as the
            // distribution.
            int nPendingParticles = _obiEmitterShape.distribution.Count;
            if (nPendingParticles <= 0) return;

            for (var i = 0; i < nPendingParticles; ++i)
            {
                // When the emitter buffer is full the loop stops early, and the pending entries
                // left over are dropped by the clears below.
                if (_currentParticle >= _obiEmitter.NumParticles - 1) break;

                _obiEmitter.EmitParticle(0);

                var info = _pendingParticlesData[i];
                // Pre-increment: _currentParticle is the slot of the newest active particle in
                // particleIndices.
                var particleIndex = _obiEmitter.particleIndices[++_currentParticle];

                // set the particle's weight per volume.			
                _particleVolumes[particleIndex] = info.volume;

                // randomize orientation
                var newRot = UnityEngine.Random.rotation;
                _obiSolver.orientations[particleIndex] = newRot;
                _obiSolver.restOrientations[particleIndex] = newRot;

                // maxParticleSize is applied as the principal radius on all three axes.
                var maxSize = new Vector3(info.maxParticleSize, info.maxParticleSize, info.maxParticleSize);
                _obiSolver.principalRadii[particleIndex] = maxSize;
                _obiEmitter.principalRadii[_obiSolver.particleToActor[particleIndex].indexInActor] = maxSize;
            }

            // Reload the positions, orientations and principal radii that have been changed manually
            _obiEmitter.PushDataToSolver(ParticleData.POSITIONS);
            

            // Clear the distribution
            _obiEmitterShape.distribution.Clear();
            _pendingParticlesData.Clear();
        }

        #endregion

        /// <summary>
        /// Adds an OBI collider to an existing collider that doesn't have one yet.
        /// This collider addition is done in a script for performance.
        /// </summary>
        /// <param name="collider"></param>
        public void RegisterParticleCollider(Collider collider)
        {
            // Add the Obi collider
            ObiCollider obiCollider = collider.gameObject.AddComponent<ObiCollider>();
            // Try again if it failed
            if (obiCollider == null)
            {
                obiCollider = collider.gameObject.AddComponent<ObiCollider>();
            }
            if (obiCollider == null)
            {
                Debug.LogError("Cannot register this collider (" + collider.gameObject.name + " as a particle collider for Obi on DeformableTerrains");
                return;
            }

            // Set obi collision material
            if (DefaultObiCollisionMaterial != null) obiCollider.CollisionMaterial = DefaultObiCollisionMaterial;
        }

        public void SetCargoDensityToAllParticleDetectors()
        {
            var detectors = FindObjectsOfType<ParticleDetector>();
            foreach (var d in detectors)
            {
                d.density = CargoDensity;
            }
        }

        private void OnParticleKilled(object sender, ObiEmitter.ObiParticleEventArgs e)
        {
            // Pairs with the increment in EmitPendingParticles, so the slot count follows kills.
            _currentParticle--;
        }




        #region Late Update


        void OnDestroy()
        {
            _terrainAndContactsDB.Clear();
            _obiSolver.OnCollision -= OnSolverCollisionEvent;
            _obiSolver.OnStepBegin -= OnSolverStepBegan;
            _obiEmitter.OnKillParticle -= OnParticleKilled;
            StopAllCoroutines();
        }

        /// <summary>
        /// Methods to be executed at the end of the frame (by a routine called from LateUpdate yields)
        /// 
        /// Specifically we need to check if the system has to be "deactivated" since there is no terrains
        /// registered anymore in the scene root's layer set.
        /// </summary>
        IEnumerator EndOfFrameActions()
        {
            while (true)
            {
                // Wait initially once the frame is completely executed
                yield return new WaitForEndOfFrame();

                // Deformable Terrains end of frame
                foreach (var terrain in _deformableTerrains) terrain.EndOfFrameActions();

                // Terrain modifiers end of frame
                foreach (var modifier in _terrainModifiers) modifier.EndOfFrameActions();
            }
        }

        #endregion

        #region Terrains registration

        public void ResetAllTerrains()
        {
            foreach (var terrain in _deformableTerrains)
            {
                terrain.Reset();
            }
        }

        public void RegisterTerrain(DeformableTerrain terrain)
        {
            // All the registered terrains must share the same layer
            if (terrainsLayer == -1)
            {
                terrainsLayer = terrain.gameObject.layer;
            }
            else if (terrain.gameObject.layer != terrainsLayer)
            {
                Debug.LogError("All deformable terrains registered in this Deformable Terrains Manager should have the same layer set. " + terrain.gameObject.name + " should have " + LayerMask.LayerToName(terrainsLayer));
            }

            _deformableTerrains.Add(terrain);
            // Pre-increment: the first terrain gets Id 0.
            terrain.Initialize(this, _obiSolver, _obiEmitter, ++lastTerrainId);

            if (_deformableTerrains.Count > 1)
            {
                // This compares against the radius from before this terrain, which is updated
                // further below.
                if (!Mathf.Approximately(terrain.ParticleRadius, _maxCommonParticleRadius))
                {
                    Debug.LogWarning("Particle Radius is different for each deformable terrain associated with the same Solver. This will give differences of volume calculation until this is fixed.");
                }
            }
            else
            {
                // The first terrain sets the emitter material resolution
                var emitterMaterial = Instantiate(_obiEmitter.EmitterMaterial);
                // Example: a diameter of 0.1 gives a resolution of 1, and 0.05 gives 8. The
                // material is instantiated first so that changing it leaves the shared asset
                // untouched.
                float resolution = Mathf.Pow(1f / (10f * terrain.ParticleDiameter), 3f);
                emitterMaterial.resolution = resolution;
                _obiEmitter.EmitterMaterial = emitterMaterial;
                emitterMaterial.CommitChanges();

                _isInitialized = true;
                OnInitialized?.Invoke(null, null);
            }

            // Holds the smallest radius among the registered terrains. The first terrain sets it
            // directly.
            _maxCommonParticleRadius = _deformableTerrains.Count > 1 ? Mathf.Min(_maxCommonParticleRadius, terrain.ParticleRadius) : terrain.ParticleRadius;
            _terrainAndContactsDB.Add(new TerrainContactData(terrain, terrain.Collider));
            // Puts every contact entry at the sentinel distance before the next collision event
            // reads them.
            ClearContactInfo();

            OnTerrainLoaded?.Invoke(terrain.Id);
        }

        public void UnregisterTerrain(DeformableTerrain terrain)
        {
            TerrainContactData terrainData = null;
            foreach (var data in _terrainAndContactsDB)
            {
                if (data.terrain == terrain)
                {
                    terrainData = data;
                }
            }

            // The cached lookup is dropped as well, so it cannot return the removed terrain.
            if (terrainData != null) _terrainAndContactsDB.Remove(terrainData);
            if (lastTerrainData == terrainData) lastTerrainData = null;

            OnTerrainUnloaded?.Invoke(terrain.Id);
            _deformableTerrains.Remove(terrain);
        }

        public DeformableTerrain GetNearestTerrain(Collider collider)
        {
            foreach (var terrain in _deformableTerrains)
            {
                // Returns the first match in registration order when bounds overlap.
                if (terrain.MaximumBounds.Intersects(collider.bounds)) return terrain;
            }
            return null;
        }

        public DeformableTerrain GetUnderneathTerrain(Vector3 position)
        {
            foreach (var terrain in _deformableTerrains)
            {
                if (terrain.IsPositionOverTerrain(position.x, position.z)) return terrain;
            }
            return null;
        }

        public DeformableTerrain GetCollidingTerrain(Collider collider)
        {
            foreach (var terrain in _deformableTerrains)
            {
                if (terrain.Bounds.Intersects(collider.bounds)) return terrain;
            }
            return null;
        }

        public DeformableTerrain GetTerrain(int id)
        {
            foreach (var terrain in _deformableTerrains)
            {
                if (terrain.Id == id) return terrain;
            }
            return null;
        }

        public void RegisterTerrainModifier(TerrainModifier modifier)
        {
            _terrainModifiers.Add(modifier);
            // Cuts queue into the shared pending list, which is consumed at the next solver step.
            modifier.OnTerrainCut += OnTerrainCut;
            modifier.Manager = this;
            modifier.IsInitialized = true;
        }

        public void UnregisterTerrainModifier(TerrainModifier modifier)
        {
            _terrainModifiers.Remove(modifier);
        }

        private void OnTerrainCut(DeformableTerrain terrain, int x, int z, float distance)
        {
            terrain.Cut(_pendingParticlesData, x, z, distance, false);
        }

        #endregion
    }


}
