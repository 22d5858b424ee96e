using System;
using System.Collections.Generic;
using UnityEngine;
using Obi;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// This component is in charge of creating the obi collider and emitter for this game object, and
    /// taking care of the base operations for terrain deformation. It will create the emitter and if it is assigned a
    /// solver. An Id identifies the terrain managed. To retrieve terrain with an ID, the DeformableManager class is used.
    /// </summary>
    [RequireComponent(typeof(TerrainWrapper))]
    [RequireComponent(typeof(ObiCollider))]
	public class DeformableTerrain : MonoBehaviour
    {

        /// <summary>
        /// Probability to create dust when modifying the terrain
        /// </summary>
        [Tooltip("The probability from 0 (0%) to 1 (100%) that when cutting the terrain dust appears")]
        [Range(0.0f,1.0f)]
        public float dustProbabilityOnCut = 0.5f;
        [Header("EFFICIENCY AND STABILITY TWEAKS")]
        /// <summary>
        /// How many time to wait to perform effects like vegetation and LOD calculations.
        /// </summary>
        [Tooltip("LOD and vegetation calculation updates are delayed until this time has passed. It will make things faster. See if it affects.")]
        public float LODUpdateDelay = 3.0f;
        /// <summary>
        /// To do erosion and other features world is "activated" under something. When world is not
        /// active operations that modify the terrain stop. This variable governs how distance something needs
        /// to be away from the terrain to deactivate it. Useful stop merging particles if modifiers are far away.
        /// </summary>
        [Tooltip("Max distance at which the terrain is activated underneath, not allowing changes like particle merging. The smallest, the more efficient. Use debugUtils to debug this")]
        public float maxActiveDistance = 2.0f;
        /// <summary>
        /// Amount of samples that are activated around a modifier contact point marked as underModifier and
        /// to do unstable special operations like merge.
        /// </summary>
        [Tooltip("The number of samples to grow the area underneath a terrain modifier, bigger is slower but dissallows merging particles and other modifications around it")]
        [Range(0,5)]
        public int activeAreaOffsetSamples = 2;

        /// <summary>
        /// Assign an obi solver to the terrain. The terrain will create an emitter with this solver (If
        /// it has been created before the terrain will disable it). It will create particles using the
        /// solver while some stuff lacks custom messages to avoid the need for the solver.
        /// </summary>
        [Tooltip("The obi particle emitter must be attached to a solver. There can be a several solvers in the scene but one must manage everything that wants to interact.")]
        public ObiSolver _obiSolver;

        private int _id;
        private ObiCollider _obiCollider;
        private TerrainCollider _collider;
         private bool _isInitialized = false;
        private bool _isDirty = false;

        //Physics Engine

        protected internal ObiEmitter           _obiEmitter; //Emitter generates particles on the world and manages their life cycle.
        private TerrainRenderer            _terrainRenderer;
        protected internal ParticleMerger       _particleMerger; //Will merge particles if they stop at the terrain
        protected internal ParticleGenerator    _particleGenerator;
        protected internal Eroder               _eroder;
        protected internal Compactor            _compactor;


        /// <summary>
        /// This layers will make the terrain to NOT grow fully if something is at this layers is next to it
        /// </summary>
        [Tooltip("Objects on this layers will stop ground growing completely when it arrives next to them. Warning: Lost volume and efficiency affected")]
        public LayerMask                        growStoppingLayers;
        
        [Header("PARTICLE MERGING")]
        //true to enable merge else false
        /// <summary>
        /// Disable merge to let particles flow over the terrain even if they touch it. Disable for testing purposes
        /// </summary>
        [Tooltip("Disable merge to let particles flow over the terrain even if they touch it. Disable for testing purposes")]
        public bool enableMerge = true;
        /// <summary>
        /// This threshold limits the maximum energy that a particle can have to fit into the terrain. 
        /// Greater cinetic energy will make particles simply float above it.
        /// </summary>
        [Tooltip("The threshold to the maximum cinetic energy of a particle to merge into the terrain. Set to negative value to disable merge")]
        public float mergeThreshold = 0.01f;
        /// <summary>
        /// Higher values will make particles to sink faster into the terrain.
        /// </summary>
        [Tooltip("The amount of volume merged to the terrain on each frame. 0 is no merge at all")]
        [Range(0,1)]
        public float mergeSpeed = 0.05f;
        /// <summary>
        /// Particles will be removed if they are smaller than this threshold after reducing their radius with merge
        /// </summary>
        [Tooltip("The minimum particle size for a particle to be killed after merging")]
        public float mergeMinParticleRadius = 0.2f;

        //EROSION

        [Header("EROSION")]
        /// <summary>
        /// To disable erosion by setting this to false
        /// </summary>
        [Tooltip("Enable or disable erosion (movement of soil by itself without the effect of any modifier)")]
        public bool enableErosion = true;
        /// <summary>
        /// Number of seconds to wait for performing erosion of the samples selected each time the need a check
        /// </summary>
        [Tooltip("Number of seconds to wait until the terrain performs erosion on all samples marked for erosion.")]
        public float erosionWaitTime = 2.0f;
        /// <summary>
        /// Sets a threshold in degrees that marks which slopes of inclination should the soil move.
        /// </summary>
        [Tooltip("Degrees of inclination from which erosion is performed (higher will make terrain look more compact)")]
        [Range(0,90)]
        public int slopeThreshold = 45;
        /// <summary>
        /// Peercentage of soil that is moved on each erosion step
        /// </summary>
        [Tooltip("The percentage of soil that is moved each step. A very high number Near 1 will make the system unstable. Use lower values")]
        [Range(0, 0.8f)]
        public float erosionSpeed = 0.1f;

        //COMPACTION
        [Header("COMPACTION")]
        /// <summary>
        /// To disable compaction
        /// </summary>
        [Tooltip("Enable compaction if the soil can be pressed down to make it more compact. Otherwise it will not be changed unless cut")]
        public bool enableCompaction = true;                                                      //To enable or disable compaction in this terrain
        /// <summary>
        /// Velocity of the compaction
        /// </summary>
        [Tooltip("The speed at which the compaction is performed. This is a fake value, not based on reality")]
        public float compactionSpeed = 0.2f;
        /// <summary>
        /// Initial density of all the terrain
        /// </summary>
        [Tooltip("Not used in compaction right now. Density is Mass / Volume. It describes the amount of mass on each unit of volume. The more, the heavier the material.")]
        public float initialDensity = 0.5f;                                                      //Initial density of all the terrain
        /// <summary>
        /// Initial void ratio of all the terrain
        /// </summary>
        [Tooltip("Initial value from 0 to 1 of the void ratio. 0 means maximum compaction. It can never be 1 (meaning all is void! impossible)")]
        [Range(0,0.9f)]
        public float initialVoidRatio = 0.5f;

        TerrainWrapper _internalTerrain;
        [Header("DUST")]
        /// <summary>
        /// Will play this particle system (if not null) on the cut position to show up dust every time there is a cut
        /// </summary>
        [Tooltip("Optional particle system to play when we destroy terrain")]
        public ParticleSystem dustParticleSystem;

        float _sampleSizeX;
        float _sampleSizeZ;
        int _numSamplesX;
        int _numSamplesZ;
        float _minX;
        float _minZ;
        float _maxX;
        float _maxZ;
        float _particleDiameterNormalized;
        float _particleRadius;
        /// <summary>
        /// Indexed [x, z]. Every sample starts at initialDensity.
        /// </summary>
        float[,] _densities;
        SampleStatus[,] _sampleData;
        /// <summary>
        /// A fraction carried between cuts of the same sample and fed back to the particle
        /// generator.
        /// </summary>
        float[,] _accumulatedCutPercentages;

        /// <summary>
        /// Different activation states that determine what to do when a sample has a modification, neibors to a modification
        /// or needs erosion check.
        /// </summary>
        [Flags]
        public enum SampleStatus
        {
            /// <summary>
            /// The values are distinct bits, so a sample can carry several at once.
            /// </summary>
            None = 0,
            Modified = 1,
            NeedsErosionCheck = 2,
            UnderModifier = 4
        }

        /// <summary>
        /// Two dimensional sample index of the terrain.
        /// </summary>
        public struct Sample
        {
            public int x;
            public int z;
            public Sample(int x, int z)
            {
                this.x = x;
                this.z = z;
            }
        }

        List<Sample> _needErosionSamples;
        List<Sample> _underModifiedSamples;
        /// <summary>
        /// Holds one-dimensional indices, z * _numSamplesX + x. This list and the backup are
        /// swapped on every ProcessModifiedSamples call.
        /// </summary>
        List<int> _modifiedSamples;
        List<int> _modifiedSamplesBackup;
        public event InitializeEvent InitializedEvent;
        public event ParticleContactEventHandler OnParticleContact;
        public event TerrainModifiedHandler OnTerrainModified;
        public delegate void InitializeEvent();
        public delegate void ParticleContactEventHandler(IParticleManager particleMgr, Manager.ContactData[] contactData, int[] contactIndices, int start, int end);

        private float _maxSizeY;
        private List<int> particlesToGrow = new List<int>();

        /// <summary>
        /// Struct published with the terrain sample data (serialized as int) that have been modified and the ID of the terrain where they have occurred.
        /// </summary>
        public struct ModifiedTerrainData
        {
            readonly int _id;
            /// <summary>
            /// This is the terrain's own list, not a copy. It is cleared and refilled on the next
            /// ProcessModifiedSamples call, so subscribers must not keep it.
            /// </summary>
            public List<int> modifiedSamples;
            public int          id      { get { return _id;  } }
            public ModifiedTerrainData(int id, List<int> modifiedSamples)
            {
                _id = id;
                this.modifiedSamples = modifiedSamples;
            }
        }
        public delegate void TerrainModifiedHandler(ModifiedTerrainData data);


        public int NumSamplesX              { get { return _numSamplesX;    } }
        public int NumSamplesZ              { get { return _numSamplesZ;    } }
        public float SampleSizeX            { get { return _sampleSizeX;    } }
        public float SampleSizeZ            { get { return _sampleSizeZ;    } }
        /// <summary>
        /// Counts the gaps between samples. For example, 257 samples of size 2 give a width of 512.
        /// </summary>
        public float Width                  { get { return (_numSamplesX - 1) * _sampleSizeX; } }
        public float Depth                  { get { return (_numSamplesZ - 1) * _sampleSizeZ; } }
        public float MaxSizeY               { get { return _maxSizeY;       } }
        public float ParticleDiameter       { get { return _sampleSizeX;    } }
        public float ParticleRadius         { get { return _particleRadius; } }
        public Bounds MaximumBounds         { get { return _internalTerrain.GetMaximumBounds(); } }
        public Bounds Bounds                { get { return _internalTerrain.GetBounds(); } }
        public TerrainCollider Collider     { get { return _collider; } }
        public bool IsInitialized           { get { return _isInitialized; } }
        public int Id                       { get { return _id; } }

        /// <summary>
        /// Components are fetched here so that Initialize can read terrain data later.
        /// TerrainCollider and TerrainRenderer are not required components, so either may be null.
        /// </summary>
        void Awake()
        {

            _obiCollider = GetComponent<ObiCollider>();
            _collider = GetComponent<TerrainCollider>();
            _internalTerrain = GetComponent<TerrainWrapper>();
            _terrainRenderer = GetComponent<TerrainRenderer>();
            

            
        }

        void Start()
        {
            // _obiSolver must be assigned before Start, because the Manager is looked up on the
            // solver's game object.
            _obiSolver.GetComponent<Manager>().RegisterTerrain(this);
        }

        /// <summary>
        /// Replaces the solver set in the inspector with the one given. It relies on Awake having
        /// already fetched the TerrainWrapper.
        /// </summary>
        internal protected void Initialize(Manager manager, ObiSolver solver, ObiEmitter emitter, int id)
        {
            _obiSolver = solver;
         
         


            _obiEmitter = emitter;
            // With zero emission speed the emitter does not push the particles it places.
            _obiEmitter.speed = 0.0f;
            _id = id;

            _numSamplesX = _internalTerrain.GetWidthResolution();
            _numSamplesZ = _internalTerrain.GetHeightResolution();
            _sampleSizeX = _internalTerrain.GetSampleSizeX();
            _sampleSizeZ = _internalTerrain.GetSampleSizeZ();
            _maxSizeY = _internalTerrain.GetMaxHeight();

            // This is the width of one sample as a fraction of the terrain width, which reduces to
            // 1 / (_numSamplesX - 1). For example, 257 samples give 1/256.
            _particleDiameterNormalized = _sampleSizeX / ((_numSamplesX - 1) * _sampleSizeX);
            // A particle is as wide as one sample in x, so ParticleDiameter returns _sampleSizeX
            // and the radius is half of it.
            _particleRadius = _sampleSizeX / 2.0f;

            // The merge minimum is capped at the particle radius so that a merged particle can
            // never be required to be bigger than a new one.
            if (mergeMinParticleRadius > _particleRadius)
            {
                Debug.LogError("Particle minimum radius setting is bigger than particle radius. It has to be smaller. Please fix. Set to the same size. No merge animation will be performed.");
                mergeMinParticleRadius = _particleRadius;
            }


            Bounds terrainBounds = _internalTerrain.GetBounds();
            _minX = terrainBounds.min.x;
            _minZ = terrainBounds.min.z;
            _maxX = terrainBounds.max.x;
            _maxZ = terrainBounds.max.z;

            // Forces one collider and physics height sync before any modification happens.
            _isDirty = true;
            UpdateTerrainIfDirty();

            // All per-sample arrays are indexed [x, z] and sized to the terrain resolution.
            _densities = new float[_numSamplesX, _numSamplesZ];
            _sampleData = new SampleStatus[_numSamplesX, _numSamplesZ];
            _accumulatedCutPercentages = new float[_numSamplesX, _numSamplesZ];
            for (int x = 0; x < _numSamplesX; ++x)
            {
                for (int z = 0; z < _numSamplesZ; ++z)
                {
                    _densities[x, z] = initialDensity;
                    _sampleData[x, z] = SampleStatus.None;
                    _accumulatedCutPercentages[x, z] = 0.0f;
                }
            }
            _needErosionSamples = new List<Sample>();
            _underModifiedSamples = new List<Sample>();
            _modifiedSamples= new List<int>();
            _modifiedSamplesBackup = new List<int>();

            // The helpers are built only after the sample grid and lists exist. _isInitialized
            // becomes true only after that, so EndOfFrameActions does nothing until then.
            _particleGenerator = new ParticleGenerator(this._obiSolver, this, this._obiEmitter);
            _particleMerger = new ParticleMerger(this, manager);
            _eroder = new Eroder(this, slopeThreshold, erosionSpeed);
            _compactor = new Compactor(this, initialVoidRatio);

            // The flag is set before the event is raised, so handlers already see IsInitialized as
            // true.
            _isInitialized = true;
            if (InitializedEvent != null)
                InitializedEvent();

        }

        void ClearUnderModifierSamples()
        {
            // Clearing UnderModifier also queues NeedsErosionCheck, so every sample that was under
            // a modifier gets an erosion check.
            foreach (Sample sample in _underModifiedSamples)
            {
                SetSampleStatus(sample.x, sample.z, SampleStatus.UnderModifier, false);
            }
            _underModifiedSamples.Clear();
        }

        void ClearModifiedSamples()
        {
            foreach(int modifiedSample in _modifiedSamples)
            {

                // Decodes the row-major index. With _numSamplesX = 5, index 12 gives x = 2 and z =
                // 2.
                SetSampleStatus(modifiedSample % _numSamplesX, modifiedSample / _numSamplesX, SampleStatus.Modified, false);
            }
            _modifiedSamples.Clear();
        }

        void ClearNeedErosionSamples()
        {
            foreach(Sample sample in _needErosionSamples)
            {
                SetSampleStatus(sample.x, sample.z, SampleStatus.NeedsErosionCheck, false);
            }
            _needErosionSamples.Clear();
        }

        /// <summary>
        /// Updates the terrain collider and the physics height data if the terrain has been modified.
        /// </summary>
        public void UpdateTerrainIfDirty()
        {
            if (_isDirty)
            {
                // Runs only after SetHeight_Internal or Initialize marked the terrain dirty. The
                // ObiCollider tracker must be an ObiTerrainShapeTracker, because the cast below
                // yields null otherwise. The height buffers are swapped last.
                _internalTerrain.UpdateCollider(0.0f);
                (_obiCollider.Tracker as ObiTerrainShapeTracker).UpdateHeightData();
                _obiCollider.UpdateIfNeeded(this, null);
                _isDirty = false;
                _internalTerrain.SwapHeightBuffers();
            }
        }

        /// <summary>
        /// Converts a 2d index to a 1d sample index
        /// </summary>
        /// <param name="x">x index</param>
        /// <param name="z">z index</param>
        /// <returns>One dimensional sample index to use</returns>
        public int FromTwoToOneDimensionIndex(int x, int z)
        {
            // Row-major with no range check. With _numSamplesX = 5, (2, 3) gives 17.
            return z * _numSamplesX + x;
        }

        /// <summary>
        /// Converts a one dimensional sample index to a 2d index using two out parameters
        /// </summary>
        /// <param name="index">One dimensional index</param>
        /// <param name="x">out parameter x position</param>
        /// <param name="z">out parameter z position</param>
        public void FromOneToTwoDimensionIndex(int index, out int x, out int z)
        {
            // Inverse of FromTwoToOneDimensionIndex. With _numSamplesX = 5, 17 gives z = 3 and x =
            // 2.
            z = index / _numSamplesX;
            x = index % _numSamplesX;
        }

        public bool IsPositionOverTerrain(float x, float z)
        {
            // Both edges are inclusive.
            return (x >= _minX && x <= _maxX) && (z >= _minZ && z <= _maxZ);
        }

        /// <summary>
        /// Returns the x sample nearest to a certain ABSOLUTE position x in the world.
        /// </summary>
        /// <param name="posX">The absolute position x in world</param>
        /// <returns>The XSample as int</returns>
        public int GetNearestSampleX(float posX)
        {
            // Positions outside the terrain are clamped to its bounds first.
            posX = Mathf.Clamp(posX, _minX, _maxX);
            posX -= transform.position.x;
            // Adding half a sample before flooring rounds to the nearest sample. For example, with
            // a sample size of 2 and a relative x of 4.6, (4.6 + 1) / 2 = 2.8, which floors to 2.
            posX += _sampleSizeX / 2.0f;
            posX /= _sampleSizeX;
            return Mathf.FloorToInt(posX);

        }

        /// <summary>
        /// Returns the z sample nearest to a certain ABSOLUTE position z in the world.
        /// </summary>
        /// <param name="posZ">The absolute position z in world</param>
        /// <returns>The ZSample as int</returns>
        public int GetNearestSampleZ(float posZ)
        {
            posZ = Mathf.Clamp(posZ, _minZ, _maxZ);
            posZ -= transform.position.z;
            posZ += _sampleSizeZ / 2.0f;
            posZ /= _sampleSizeZ;
            return Mathf.FloorToInt(posZ);
        }

        public Vector2 GetSampleSize()
        {
            return new Vector2(_sampleSizeX, _sampleSizeZ);
        }

        /// <summary>
        /// Gets density of a certain sample. Indices have to be in valid range.
        /// </summary>
        /// <param name="x">x sample index</param>
        /// <param name="z">z sample index</param>
        /// <returns>Density of sample. See constructor and setter methods for information about what
        /// density is.
        /// </returns>
        public float GetSampleDensity(int x, int z)
        {
            if (x < 0 || x >= _numSamplesX || z < 0 || z >= _numSamplesZ)
            {
                throw new System.IndexOutOfRangeException("Sample density for an incorrect sample: x: " + x + " - z: " + z);                
            }

            return _densities[x, z];
        }

        /// <summary>
        /// Gets volume of a certain sample. Indices have to be in valid range.
        /// </summary>
        /// <param name="x">x sample index</param>
        /// <param name="z">z sample index</param>
        /// <returns>Volume of this sample (normalized volume)</returns>
        public float GetSampleVolume(int x, int z, float depth = Mathf.Infinity)
        {
            if (x < 0 || x >= _numSamplesX || z < 0 || z >= _numSamplesZ)
            {
                throw new System.IndexOutOfRangeException("Sample volume for an incorrect sample: x: " + x + " - z: " + z);
            }

            // Height in world units, so the volume scales with the terrain size.
            float height = _internalTerrain.GetHeight(x, z) * this._maxSizeY; //We calculate a normalized volume that will be consistent between worlds of different sizes.

            // The depth caps the column. The default of infinity leaves it uncapped. For example,
            // a normalized height of 0.25 with _maxSizeY 40 gives 10, a depth of 4 cuts that to 4,
            // and a 2 x 2 sample then gives 16.
            if (height > depth)
            {
                height = depth;
            }
            return height * _sampleSizeX * _sampleSizeZ;
        }

        public float GetAccumulatedCutPercentage(int x, int z)
        {
            // There is no range check here; bad indices throw from the array access.
            return _accumulatedCutPercentages[x, z];
        }

        /// <summary>
        /// Takes sample data and returns its real position in the world without the terrain samples. Normalized.
        /// </summary>
        /// <param name="sampleX">Sample x index</param>
        /// <param name="sampleZ">Sample z index</param>
        /// <param name="includeHeight">Include the terrain height in the position</param>
        /// <param name="worldSpace">Normalize the position from world or use terrain space</param>
        /// <returns>A position vector for a given sample</returns>
        public Vector3 GetPositionFromSample(int sampleX, int sampleZ, bool includeHeight = false, bool worldSpace = false)
        {
            if (sampleX >= _numSamplesX || sampleZ >= _numSamplesZ || sampleX < 0 || sampleZ < 0)
            {
                throw new System.ArgumentException("Sample index is out of range : " + sampleX + " - " + sampleZ);
            }

            // The position is relative to the terrain origin. The height comes from GetNewHeight,
            // so it includes changes not yet applied.
            Vector3 d = new Vector3(sampleX * _sampleSizeX, 0, sampleZ * _sampleSizeZ);

            if (includeHeight)
                d.y = GetNewHeight(sampleX, sampleZ, false);

            if (worldSpace)
                d += transform.position;
            return d;
        }

        /// <summary>
        /// Gets the sample and offset from a position. Sample frame of reference is the terrain space. Use absolute values
        /// either for further operations.
        /// </summary>
        /// <param name="position">World position</param>
        /// <param name="xSample">X sample of the position</param>
        /// <param name="zSample">Z sample of the position</param>
        /// <param name="xOffset">X offset from the position in sample space</param>
        /// <param name="zOffset">Z offset from the position in sample space</param>
        public void GetSampleFromPosition(Vector3 position, out int xSample, out int zSample, out float xOffset, out float zOffset)
        {
            // The sample indices are clamped to the terrain, but the offsets below come from the
            // unclamped position. Outside the bounds an offset can therefore exceed half a sample.
            xSample = GetNearestSampleX(position.x);
            zSample = GetNearestSampleZ(position.z);

            position -= transform.position;
            // The offset is measured in sample units from the nearest sample. For example, a
            // sample size of 2 and a relative x of 4.6 give sample 2 and an offset of 0.3.
            xOffset = position.x / _sampleSizeX - xSample;
            zOffset = position.z / _sampleSizeZ - zSample;
        }

        /// <summary>
        /// Sets height offset in samples
        /// </summary>
        /// <param name="sampleX">X sample index</param>
        /// <param name="sampleZ">Z sample index</param>
        /// <param name="heightOffset">heightOffset to add in sample space</param>
        /// <param name="normalizedValue">Is the offset normalized? Normalized: (0,1) realspace: (0,Terrain.Height)</param>
        /// <returns>Height offset that is set in the terrain sample</returns>
        public float SetHeightOffset(int sampleX, int sampleZ, float heightOffset, bool normalizedValue = true)
        {
            // A near-zero offset is returned as is, before the range check, and nothing is marked
            // as modified.
            if (Mathf.Approximately(heightOffset, 0.0f))
                return heightOffset;
            // Out-of-range samples are ignored and report that no offset was applied.
            if (sampleX >= _numSamplesX || sampleZ >= _numSamplesZ || sampleX < 0 || sampleZ < 0)
            {
                return 0.0f;
            }
            if (!normalizedValue)
                heightOffset /= _maxSizeY;

            // The base is the pending height, so several offsets in one frame add up.
            float previousHeight = GetNewHeight(sampleX, sampleZ, true);
            // Returns the offset actually applied after clamping. For example, a previous height
            // of 0.9 plus 0.2 clamps to 1.0, so 0.1 is returned.
            heightOffset = SetHeight_Internal(sampleX, sampleZ, heightOffset + previousHeight) - previousHeight;
        
            if (!normalizedValue)
                return heightOffset * _maxSizeY;

            return heightOffset;
        }

        /// <summary>
        /// Sets the height in a terrain sample.
        /// </summary>
        /// <param name="sampleX">X sample index</param>
        /// <param name="sampleZ">Z sample index</param>
        /// <param name="newHeight">newHeight</param>
        /// <param name="normalizedValue">Is the offset normalized? Normalized: (0,1) realspace: (0,Terrain.Height)</param>
        /// <returns>New height that is set in the sample.</returns>
        public float SetHeight(int sampleX, int sampleZ, float newHeight, bool normalizedValue = true)
        {
            // Out-of-range samples are ignored and return 0 in either unit.
            if (sampleX >= _numSamplesX || sampleZ >= _numSamplesZ || sampleX < 0 || sampleZ < 0)
            {
                return 0.0f;
            }

            if (!normalizedValue)
                newHeight /= _maxSizeY;

            newHeight = SetHeight_Internal(sampleX, sampleZ, newHeight);

            if (!normalizedValue)
                return newHeight * _maxSizeY;

            return newHeight;

        }


        float SetHeight_Internal(int x, int z, float height)
        {
            // Normalized heights stay between 0 and 1.
            height = Mathf.Clamp(height, 0.0f, 1.0f);

            float start = GetNewHeight(x, z);

            float difference = height - start;

            // An unchanged sample is neither written nor flagged as modified.
            if (Mathf.Approximately(difference, 0.0f))
                return height;

            // Only growth is limited, and only on samples under a modifier.
            if (difference > 0.0f)
            {
                bool isUnderModifier = GetSampleStatus(x, z, SampleStatus.UnderModifier);
                
                if (isUnderModifier)
                {
                    // The rise in world units, used as the length of the ray.
                    float actualHeightDif = (difference) * _internalTerrain.GetMaxHeight();
                    RaycastHit hit;
                    // The ray starts at the sample's pending surface in world space and points
                    // straight up.
                    if (Physics.Raycast(new Ray(GetPositionFromSample(x, z, true, true), Vector3.up), out hit, actualHeightDif, this.growStoppingLayers))
                    {
                        // Growth stops just below the hit object. For example, with a start of
                        // 0.5, a max height of 50, a target of 0.6 and a hit at 2, the new height
                        // is 0.5 + 1.999 / 50 ≈ 0.54.
                        difference = hit.distance - 0.001f;
                        height = start + difference / _internalTerrain.GetMaxHeight();
                    }
                }
            }
            _internalTerrain.SetHeight(x, z, height);
            _isDirty = true;
            // An index is appended on every change, so a sample changed twice in one frame is
            // listed twice until ProcessModifiedSamples runs.
            _modifiedSamples.Add(FromTwoToOneDimensionIndex(x, z));
            SetSampleStatus(x, z, SampleStatus.Modified, true);

            return height;

        }

        public bool GetSampleStatus(int x, int z, SampleStatus flag)
        {
            // True only when all bits of the flag are set. There is no range check.
            return (_sampleData[x,z] & flag) == flag;
        }

        public void SetSampleStatus(int x, int z, SampleStatus flag, bool newStatus)
        {
            // Out-of-range samples are ignored, so callers may pass neighbours at the edge.
            if (x < 0 || z < 0 || x >= _numSamplesX || z >= _numSamplesZ)
                return;

            // Nothing is done when the status is already as requested. The exception is setting
            // UnderModifier, which always re-marks the area around the sample.
            if (newStatus == GetSampleStatus(x, z, flag) && !(newStatus && flag == SampleStatus.UnderModifier))
                return;

            if (newStatus)
            {
                Sample newSample = new Sample(x, z);
                switch(flag)
                {
                    case DeformableTerrain.SampleStatus.UnderModifier:
                        // Marks a square of (2 * activeAreaOffsetSamples + 1)² samples. An offset
                        // of 2 gives 25.
                        ActivateUnderModifiedSample(x, z); //This will include the modifier sample as well.
                    break;
                    case DeformableTerrain.SampleStatus.NeedsErosionCheck:
                        // The list gets each sample only once while the flag stays set.
                        if (!GetSampleStatus(x,z, flag))
                            _needErosionSamples.Add(newSample);
                    break;
                    case DeformableTerrain.SampleStatus.Modified:
                    break;
                    
                }
                _sampleData[x, z] |= flag;
            }
            else
            {
                // This is reached only when all bits of the flag are set, so the XOR clears them.
                _sampleData[x, z] ^= flag;

                // Leaving a modifier, or having the height changed, queues an erosion check for
                // the sample.
                switch (flag)
                {
                    case SampleStatus.UnderModifier:
                        SetSampleStatus(x, z, SampleStatus.NeedsErosionCheck, true);
                    break;
                    case SampleStatus.Modified:
                        SetSampleStatus(x, z, SampleStatus.NeedsErosionCheck, true);
                    break;
                }

                

                
            }
        }

        void ActivateUnderModifiedSample(int in_x, int in_z)
        {
            for (int x = in_x - activeAreaOffsetSamples; x <= in_x + activeAreaOffsetSamples; ++x)
            {
                if (x >= 0 && x < _numSamplesX)
                {
                    for (int z = in_z - activeAreaOffsetSamples; z <= in_z + activeAreaOffsetSamples; ++z)
                    {
                        if (z >= 0 && z < _numSamplesZ)
                        {
                            // The square is clipped to the grid. A sample enters the list only on
                            // its first activation.
                            if (!GetSampleStatus(x, z, SampleStatus.UnderModifier)){
                                _underModifiedSamples.Add(new Sample(x, z));
                            }
                            _sampleData[x, z] |= SampleStatus.UnderModifier;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets height value.
        /// </summary>
        /// <param name="x">sample index in x axis.</param>
        /// <param name="z">sample index in z axis.</param>
        /// <param name="normalized">Normalize the height between 0 and 1 using maxHeight size? Or return bare a terrain heigth value.</param>
        /// <returns>Returns a height value between actual sample height.</returns>
        public float GetHeight(int x, int z, bool normalized = true, bool worldSpace = false)
        {
            // Reads the applied height, unlike GetNewHeight. There is no range check.
            float height = _internalTerrain.GetHeight(x, z);
            if (!normalized)
                height *= _maxSizeY;

            if (worldSpace)
                height += transform.position.y;
            return height;
        }

        /// <summary>
        /// Gets the new modified height value.
        /// </summary>
        /// <param name="x">sample index in x axis.</param>
        /// <param name="z">sample index in z axis.</param>
        /// <param name="normalized">Normalize the height between 0 and 1 using maxHeight size? Or return bare a terrain heigth value.</param>
        /// <returns>Returns a height value between actual sample height.</returns>
        public float GetNewHeight(int x, int z, bool normalized = true, bool worldSpace = false)
        {
            float height = _internalTerrain.GetNewHeight(x, z);
            if (!normalized)
                height *= _maxSizeY;

            if (worldSpace)
                height += transform.position.y;
            return height;
        }

        public float GetTerrainTopPos(bool worldPosition = false)
        {
            float height = _internalTerrain.GetBounds().max.y;
            if (worldPosition)
                height += transform.position.y;

            // When the renderer merges particles visually, the top is lowered by that distance.
            if (_terrainRenderer != null)
            {
                if (_terrainRenderer.enableVisualMerge)
                {
                    height -= _terrainRenderer.visualMergeDistance;
                }
            }
            return height;
        }

        /// <summary>
        /// Cut terrain in sample x, sample z to height specified. Operation changes terrain and particles accordingly.
        /// </summary>
        /// <param name="x">Sample x</param>
        /// <param name="z">Sample z</param>
        /// <param name="height">Height to cut</param>
        /// <param name="isNormalized">True if height is normalized between 0 and 1. False to absolute normalization between 0 and MaxHeight</param>
        public void Cut(List<Manager.BornParticleData> pendingParticlesData, int x, int z, float height, bool isNormalized = true)
        {
            float previousHeight = GetHeight(x, z, isNormalized);
            // Cut only lowers the terrain. A target at or above the applied height does nothing.
            if (previousHeight <= height)
                return;

            float newHeight = SetHeight(x, z, height, isNormalized);

            if (dustParticleSystem != null)
            {
                // Dust is created with probability dustProbabilityOnCut on each effective cut.
                float rnd = UnityEngine.Random.Range(0.0f, 1.0f);
                if (rnd < dustProbabilityOnCut)
                    CreateDust(x, z);
            }

            // The removed height becomes a column of particles. For example, going from 0.4 to 0.3
            // gives a 0.1 column. The returned percentage is stored for the next cut of this
            // sample.
            float newPercentage = _particleGenerator.CreateParticleColumn(pendingParticlesData, x, z, previousHeight - newHeight, _accumulatedCutPercentages[x,z], isNormalized);
            _accumulatedCutPercentages[x, z] = newPercentage;
        }

        public void CreateDust(int sampleX, int sampleZ)
        {
            // Dust is a child of the terrain, placed on the sample's pending surface in world
            // space.
            ParticleSystem ps = Instantiate(dustParticleSystem, GetPositionFromSample(sampleX, sampleZ, true, true), Quaternion.identity, transform);
            ParticleSystem.MainModule main = ps.main;
            // Only the constant part of the start lifetime is used, shifted by up to one second
            // either way.
            main.startLifetime = main.startLifetime.constant + UnityEngine.Random.Range(-1.0f, 1.0f);
            ps.Play();


        }

        public void CreateParticleColumn(List<Manager.BornParticleData> particleData ,int x, int z, float height, bool isNormalized = true, float heightOffset = 0.0f)
        {
            // Reads the sample's accumulated cut percentage but leaves it unchanged.
            _particleGenerator.CreateParticleColumn(particleData, x, z, height, _accumulatedCutPercentages[x,z], isNormalized, heightOffset);
        }

        public void NotifyParticlesImpact(IParticleManager particleMgr, Manager.ContactData[] contactData, int[] contactIndices, int start, int end)
        {
            // Contacts are forwarded only when there are subscribers.
            if (OnParticleContact != null)
                OnParticleContact(particleMgr, contactData, contactIndices, start, end);
        }

        void ProcessNeedErosionSamples()
        {
            // The counter grows by Time.fixedDeltaTime per call, so the wait is in seconds only if
            // this runs once per fixed step. With a wait of 2 and a step of 0.02, erosion runs
            // about every 101 calls.
            if (_erosionTimeCounter > erosionWaitTime)
            {
                // The counter resets even when nothing is queued, so the cycle keeps a fixed
                // period. Queued samples wait for the next cycle.
                _erosionTimeCounter = 0.0f;
                if (_needErosionSamples.Count > 0)
                {
                    _eroder.ErodeTerrain(_needErosionSamples);
                    ClearNeedErosionSamples();
                }
            }
            _erosionTimeCounter += Time.fixedDeltaTime;
        }

        void ProcessModifiedSamples()
        {
            // Removes the duplicate indices that SetHeight_Internal can append within one frame.
            MathUtils.RemoveDuplicatesAndSortList(_modifiedSamples);

            

            // After the swap, the list just filled is published. The one published on the previous
            // call is cleared below, so the Modified flags of the published samples stay set until
            // the next call.
            List<int> tempSamples = _modifiedSamples;
            _modifiedSamples = _modifiedSamplesBackup;
            _modifiedSamplesBackup = tempSamples;
            

            ClearModifiedSamples();

            // No event is raised for a frame with no changes.
            if (_modifiedSamplesBackup.Count > 0)
            {
                ModifiedTerrainData data = new ModifiedTerrainData(Id, _modifiedSamplesBackup);
                if (OnTerrainModified != null)
                    OnTerrainModified(data);
            }
        }

        public void EndOfFrameActions()
        {
            if (!_isInitialized)
                return;
            // Erosion runs before the flags are cleared. Checks queued by the clearing below
            // therefore wait for the next erosion cycle.
            if (enableErosion)
                ProcessNeedErosionSamples();                                                    //Performs erosion on needed selected samples on its time cycle, and clears the ones marked as to check.
            ClearUnderModifierSamples();                                                        //We clear the samples that are underneath a modifier.
            ProcessModifiedSamples();

            // The counter starts at 0, so the first call updates LOD and vegetation right away,
            // then once every LODUpdateDelay.
            _LODUpdateDelayCounter -= Time.fixedDeltaTime;
            if (_LODUpdateDelayCounter <= 0)
            {
                _LODUpdateDelayCounter = LODUpdateDelay;
                _internalTerrain.UpdateLODandVegetation();
            }

        }

        float _LODUpdateDelayCounter = 0;
        float _erosionTimeCounter = 0.0f;

        internal void Reset()
        {
            _internalTerrain.Reset();
        }

        /// <summary>
        /// Function launched when terrain finds another collider in the world above it.
        /// </summary>
        /// <param name="collision">Collision data.</param>
        void OnCollisionStay(Collision collision)
        {
            if (!enableCompaction)
                return;
            // Compaction applies only to colliders carrying a TerrainModifier of type COMPACTOR.
            TerrainModifier modifier = collision.collider.GetComponent<TerrainModifier>();

            //If its a modifier and it has a compactor, we process compaction of the ground.
            if (modifier != null && modifier.ModifierType == TerrainModifier.Type.COMPACTOR)
            { 
                _compactor.OnContact(modifier, collision);
            }
        }


        /// <summary>
        /// Destroys created material when program is shutting down
        /// </summary>
        void OnDestroy()
        {
            // The emitter is only set by Initialize, so a terrain that was never initialized has
            // nothing to destroy.
            if (_obiEmitter != null)
            {
                if (_obiEmitter.EmitterMaterial != null)
                    DestroyImmediate(_obiEmitter.EmitterMaterial);
            }
                
        }
    }
}
