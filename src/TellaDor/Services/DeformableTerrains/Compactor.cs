using UnityEngine;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Keeps the remaining void ratio of every terrain sample and turns rigidbody contacts into
    /// height loss. Each OnContact call first buckets the contacts, keeping only the deepest per
    /// sample, and then applies each dirty sample exactly once.
    /// </summary>
    public class Compactor
    {
        /// <summary>
        /// The compaction state of the terrain is saved in this array. It
        /// represents the remaining void ratio at each sample of the terrain.
        /// A value of 1 represents the initial state of the terrain, nothing
        /// has happened to it. A value of 0 would indicate the terrain sample
        /// is completely compacted, no more void ratio left.
        /// Initially will be set as the initialVoidRatio parameter.
        /// </summary>
        private float[,] _compactionRatio;

        /// <summary>
        /// This array stores the maximum contact found between a rigidbody and
        /// a terrain sample. It will store the height the body is overlapping
        /// the deformable terrain.
        /// </summary>
        private float[,] _bucketingBestContacts;

        /// <summary>
        /// This array stores the samples that have been found to be contacted
        /// by rigidbodies on the scene with the deformable terrain.
        /// </summary>
        private Vector2[] _bucketingListOfDirtySamples;

        /// <summary>
        /// Counter for the number of terrain samples that have been contacted
        /// by rigidbodies.
        /// </summary>
        private int _bucketingSampleCounter;

        private DeformableTerrain _terrain;

        private int _nSamplesX;
        private int _nSamplesZ;

        

        #region Constructors

        /// <summary>
        /// Sample counts are copied from the terrain once, and every array here is sized from those
        /// copies. initialVoidRatio fills every sample. A value of 0 or less makes
        /// TestCompactSample skip all samples from the start.
        /// </summary>
        public Compactor(DeformableTerrain terrain, float initialVoidRatio)
        {
            _terrain = terrain;
            _nSamplesX = _terrain.NumSamplesX;
            _nSamplesZ = _terrain.NumSamplesZ;

            _compactionRatio = new float[_nSamplesX, _nSamplesZ];
            for (int k = 0; k < _nSamplesX; k++)
                for (int j = 0; j < _nSamplesZ; j++)
                    _compactionRatio[k, j] = initialVoidRatio;

            // A best contact of 0 means the sample is not in the dirty list. TestCompactSample
            // relies on this to list each sample only once per call.
            _bucketingBestContacts = new float[_nSamplesX, _nSamplesZ];
            for (int k = 0; k < _nSamplesX; k++)
                for (int j = 0; j < _nSamplesZ; j++)
                    _bucketingBestContacts[k, j] = 0;

            // We tag the list with big enough size to avoid any resize reallocation:
            // one entry per terrain sample, as each is listed once per collision
            _bucketingListOfDirtySamples = new Vector2[_nSamplesX * _nSamplesZ];
            for (int i = 0; i < _bucketingListOfDirtySamples.Length; i++)
                _bucketingListOfDirtySamples[i] = Vector2.zero;
        }

        #endregion

        public float GetCompactionRatio(int x, int z)
        {
            return _compactionRatio[x, z];
        }

        /// <summary>
        /// Handle the compaction when there are contacts between the terrain
        /// modifier and the deformable terrain.
        /// Given a rigidbody velocity vector, compressive it when happens through
        /// the terrain and compact it proportionally. A 10% of the velocity in
        /// the Y Axis results in a 10% of compaction.
        ///
        /// This is a highly simplified in respect a SPH approach, where exist
        /// strong dependence between pressure and density of the terrain or a
        /// solidification process.
        ///
        /// This implementations are considered a plus of physical realism but
        /// not mandatory for gameplay purposes. A SPH solver will push the
        /// performance budget to big levels in Unity.
        /// </summary>
        /// <param name="modifier">The terrain modifier to test collisions with</param>
        /// <param name="collision">Unity contact information</param>
        public void OnContact(TerrainModifier modifier, Collision collision)
        {

            // With no contacts there is nothing to compact, and the bucketing state is left as it
            // was.
            if (collision.contactCount <= 0) return;

            // A new array is allocated on every call, sized to contactCount so that GetContacts
            // fills all of it.
            ContactPoint[] contacts = new ContactPoint[collision.contactCount];
            collision.GetContacts(contacts);

            var rigidbodyVelocity = modifier.Velocity;
            // collision.rigidbody is dereferenced directly, so the colliding object is expected to
            // carry a Rigidbody.
            var rbMass = collision.rigidbody.mass;

            // The actual displaced height cannot be greater or equal than
            // the Y axis velocity times the time elapsed of one step.
            var maxHeightDisplacement = Vector3.Dot(Vector3.down, rigidbodyVelocity * Time.fixedDeltaTime);

            // Example for the limit above: velocity (0, -2, 0) with fixedDeltaTime 0.02 gives
            // 0.04. A body moving upwards gives a negative limit, so every contact of that call is
            // skipped by the checks below.
            foreach (var contact in contacts)
            {

                // The angle has no impact on the contact resolution. The projection
                // of the normal with the velocity direction matters. Fragile or hard
                // materials will produce sharper shapes (basically a snowball
                // impact region is round while a sand impact will produce shaper
                // profiles).
                var normalizedMagnitude = Vector3.Dot(rigidbodyVelocity, contact.normal);                

                // The deformable terrain uses a bilinear interpolation mesh, so
                // we need to compute both the sample and the lepr factor for
                // x and z axis
                int sampleX;
                int sampleZ;
                float k, j;

                // k and j are the fractions between sampleX and sampleX + 1 and between sampleZ
                // and sampleZ + 1. The four weights below sum to 1. For example, k = 0.25 and j =
                // 0.5 give 0.375, 0.125, 0.125 and 0.375.
                MathUtils.GetBilinealInterpolationInfo(_terrain, contact.point.x, contact.point.z, out sampleX, out sampleZ, out k, out j);

                // The height to compact is an implementation a factor of the 
                // current height, a general compactionSpeed value for the deformable
                // terrain, the projected velocity with the contact normal, and a
                // factor of the compression.
                var heightToCompact = (_terrain.compactionSpeed * Time.fixedDeltaTime * normalizedMagnitude);
                // The clamp comes before the sign test. A negative limit therefore forces a
                // negative height, and the contact is dropped.
                if (heightToCompact > maxHeightDisplacement) heightToCompact = maxHeightDisplacement;                
                if (heightToCompact < 0) continue;

                // A bilinear filtering will compute heights of the neighbours taking
                // into consideration the height obtained.
                TestCompactSample(sampleX, sampleZ, heightToCompact * (1 - k) * (1 - j), rbMass);
                // On the last row or column these neighbours fall outside the grid, and
                // TestCompactSample ignores them.
                TestCompactSample(sampleX + 1, sampleZ, heightToCompact * k * (1 - j), rbMass);
                TestCompactSample(sampleX + 1, sampleZ + 1, heightToCompact * k * j, rbMass);
                TestCompactSample(sampleX, sampleZ + 1, heightToCompact * (1 - k) * j, rbMass);
            }

            // After tested a batch of compaction samples, it's time to apply
            // compaction to them. This allow early check of the heights prior to
            // make any actual change on the terrain.
            for (int i = 0; i < _bucketingSampleCounter; i++)
            {
                // Indices round-trip through Vector2 floats and back to int. This is exact for any
                // sample count that fits in a float mantissa.
                Vector2 sampleCoord = _bucketingListOfDirtySamples[i];
                CompactSample((int)sampleCoord.x, (int)sampleCoord.y, _bucketingBestContacts[(int)sampleCoord.x, (int)sampleCoord.y]);
                _bucketingListOfDirtySamples[i] = Vector2.zero;
                // Returning the best contact to 0 lets this sample be listed again in a later
                // call.
                _bucketingBestContacts[(int)sampleCoord.x, (int)sampleCoord.y] = 0;
            }

            // Buckets list is cleared
            _bucketingSampleCounter = 0;
        }

        /// <summary>
        /// Simple tests of a compaction of a terrain sample. This method is 
        /// supposed to be called several times to test the neighbours of a
        /// terrain sample impacted.
        /// </summary>
        /// <param name="sampleX">X index of the deformable terrain sample</param>
        /// <param name="sampleZ">Z index of the deformable terrain index</param>
        /// <param name="height">Estimated height of the temporal contact</param>
        /// <param name="rbMass">Rigidbody associated mass to estimate volume compaction</param>
        private void TestCompactSample(int sampleX, int sampleZ, float height, float rbMass)
        {

            // Out of bounds returns an ignore of the sample.
            if (sampleX < 0 || sampleX >= _terrain.NumSamplesX || sampleZ < 0 || sampleZ >= _terrain.NumSamplesZ) return;

            // If the sample has no remaining void ratio, no compaction will be
            // done on such sample.
            float remainingCompaction = _compactionRatio[sampleX, sampleZ];
            // A fully compacted sample, with ratio 0, never enters the dirty list again.
            if (remainingCompaction <= 0) return;

            // Quite similar of the estimations we did to the particles height,
            // estimating initially the volume that compaction would produce.
            // The compaction is also proportional so heavier objects will
            // produce more compaction than lighter ones.
            float density = _terrain.GetSampleDensity(sampleX, sampleZ);
            // Heavier bodies or lighter ground scale the height up. For example, mass 200 over
            // density 100 gives a factor of 2.
            float massFactor = rbMass / density;
            height *= remainingCompaction * massFactor; 

            // We cannot decrease more amount of "void" than there is left on
            // the deformable terrain sample.
            float maxCompactableHeight = remainingCompaction * _terrain.GetHeight(sampleX, sampleZ, false, false);
            // Example: a remaining ratio of 0.5 on a sample of height 2 allows at most 1 unit of
            // compaction.
            if (height > maxCompactableHeight) height = maxCompactableHeight;

            // Generates a "dirty list" of samples where there is a potential
            // compaction to do thanks to the rigidbody collisions.
            if (_bucketingBestContacts[sampleX, sampleZ] < height)
            {
                // An entry is appended only when the sample goes from 0 to a positive height. This
                // caps the list at one entry per sample, which matches the array length of
                // NumSamplesX * NumSamplesZ.
                if (_bucketingBestContacts[sampleX, sampleZ] <= 0) _bucketingListOfDirtySamples[_bucketingSampleCounter++] = new Vector2(sampleX, sampleZ);
                _bucketingBestContacts[sampleX, sampleZ] = height;
            }
        }

        /// <summary>
        /// Actually do the compaction of a dirty terrain sample estimated 
        /// before. This method usually is called several times when there is
        /// a contact between the deformable terrain and the rigidbodies.
        /// </summary>
        /// <param name="sampleX">X index of the deformable terrain sample</param>
        /// <param name="sampleZ">Z index of the deformable terrain sample</param>
        /// <param name="height">Height of the compaction</param>
        private void CompactSample(int sampleX, int sampleZ, float height)
        {

            // Given a current sample X Z position of the terrain, change the
            // offset of the sample height (see SetHeightOffset). Negative offset
            // indicates the sample height is lower than it was, positive the 
            // sample height is greater than it was.
            _terrain.SetHeightOffset(sampleX, sampleZ, -height, false);

            // This value indicates that the terrain sample has a very little void
            // left, and then it is considered completely fulfilled with "mass"
            // to display and interact with the particules.
                     
            float remainingCompaction = _compactionRatio[sampleX, sampleZ];
            // Worked example: solid 10 and ratio 0.8 give void 2 and ratio times solid 8. If the
            // compacted volume is 2, the previous volume is 6 and the new ratio is 6 / (6 + 2) =
            // 0.75.
            float solidVolume = _terrain.GetSampleVolume(sampleX, sampleZ, float.MaxValue);
            float voidVolume = (1 - remainingCompaction) * solidVolume;
            float previousVolume = remainingCompaction * solidVolume - _terrain.GetSampleVolume(sampleX, sampleZ, height);
            // Once the compacted volume reaches ratio times solid, the ratio is pinned to 0
            // instead of going negative.
            if (previousVolume <= 0)
            {
                // Remove any compaction possibility since is completely compacted
                _compactionRatio[sampleX, sampleZ] = 0;

                return;
            }

            float newCompaction = previousVolume / (previousVolume + voidVolume);
            _compactionRatio[sampleX, sampleZ] = newCompaction;                       
        }
    }
}
