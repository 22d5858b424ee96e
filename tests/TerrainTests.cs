/*
 * Tests the deformable terrain system through a TerrainScene fixture: each test builds a scene,
 * adds boxes, modifiers or detectors, advances it with Step (sometimes with a solver Contact) and
 * checks heights, particles, volumes and events through the manager and the terrain. From the
 * asserts, the default terrain has 17 by 17 samples spaced 0.5 m apart with a flat surface at
 * height 2. Sample (i, j) therefore sits at world (i*0.5, j*0.5) and covers an area of 0.25.
 * Terrains register and initialize only once a Step has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obi;
using TellaDor.Services.DeformableTerrains;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TerrainTests
    {
        [Fact]
        public void RegisteredTerrainsAreInitializedFoundAndForgotten()
        {
            var scene = new TerrainScene();
            var loaded = new List<int>();
            int unloaded = -1;
            bool initialized = false;
            scene.Manager.OnInitialized += (sender, e) => initialized = true;
            scene.Manager.OnTerrainLoaded += id => loaded.Add(id);
            scene.Manager.OnTerrainUnloaded += id => unloaded = id;
            scene.Step();
            // The second terrain is placed at x 20 with a flat normalized height of 0.2. It is
            // added after the first Step, so it loads on the next Step with id 1.
            var second = scene.AddTerrain(new Vector3(20, 0, 0), (x, z) => 0.2f);
            scene.Step();

            Assert.True(initialized);
            Assert.Equal(new[] { 0, 1 }, loaded);
            // The expected resolution is 0.2 cubed, which is 0.008.
            Assert.Equal(Mathf.Pow(1f / (10f * 0.5f), 3f), scene.Emitter.EmitterMaterial.resolution, 6);
            Assert.Same(second, scene.Manager.GetTerrain(1));
            // World point (24, 4) lies over the terrain at x 20. Point (14, 4) falls in the gap
            // between the two terrains, so no terrain is found there.
            Assert.Same(second, scene.Manager.GetUnderneathTerrain(new Vector3(24, 0, 4)));
            Assert.Null(scene.Manager.GetUnderneathTerrain(new Vector3(14, 0, 4)));
            // A unit box centred 5 m up is nearest to the second terrain but doesn't touch it.
            // Lowering it to y 2 makes it collide.
            var box = TerrainScene.AddBox(new Vector3(24, 5, 4), new Vector3(1, 1, 1));
            Assert.Same(second, scene.Manager.GetNearestTerrain(box));
            Assert.Null(scene.Manager.GetCollidingTerrain(box));
            box.transform.position = new Vector3(24, 2, 4);
            Assert.Same(second, scene.Manager.GetCollidingTerrain(box));

            // A particle on the second terrain merges into it while it is registered, and is left alone after
            second.CreateParticleColumn(scene.Manager.PendingParticlesData, 2, 2, 0.5f, false);
            scene.Step();
            // The column made one particle, taken here as active index 0. A contact with negative
            // distance counts as penetrating the terrain collider.
            int particle = scene.Manager.GetActiveParticle(0);
            var contact = new Contact { particle = particle, other = TerrainScene.ColliderId(second.Collider), distance = -0.01f };
            scene.Step(contact);
            float volume = scene.Manager.GetParticleVolume(particle);
            // The column particle starts at 0.125. A merge moves part of that volume into the
            // sample.
            Assert.True(volume < 0.125f);

            // Unregistering fires the unloaded event at once, before any Step.
            scene.Manager.UnregisterTerrain(second);
            Assert.Equal(1, unloaded);
            Assert.Null(scene.Manager.GetTerrain(1));
            scene.Step(contact);
            // Once the terrain is unregistered, the same contact leaves the volume unchanged.
            Assert.Equal(volume, scene.Manager.GetParticleVolume(particle));
        }

        [Fact]
        public void CutLowersTheSamplesUnderTheModifierIntoParticlesOfTheSameVolume()
        {
            var scene = new TerrainScene();
            // The 1.2 m box centred at x 4 spans 3.4 to 4.6, which covers samples 7, 8 and 9 on
            // each axis. Its bottom at y 1 cuts those 9 samples from 2 down to 1.
            TerrainScene.AddBox<TerrainModifier>(new Vector3(4, 1.5f, 4), new Vector3(1.2f, 1, 1.2f));
            scene.Step();

            for (int x = 0; x < 17; x++)
                for (int z = 0; z < 17; z++)
                    Assert.Equal(x >= 7 && x <= 9 && z >= 7 && z <= 9 ? 1f : 2f, scene.Terrain.GetHeight(x, z, false), 4);
            // The 9 cut samples give 18 particles, two per sample. Together they hold the removed
            // volume, 9 × 0.25 × 1 = 2.25.
            Assert.Equal(18, scene.Manager.GetNActiveParticles());
            Assert.Equal(9 * 0.25f * 1f, scene.ParticleVolumes().Sum(), 4);
            int particle = scene.Manager.GetActiveParticle(0);
            Assert.Equal(0.25f, scene.Manager.GetParticleRadius(particle));
            // The first particle sits at y 1, the new surface height.
            Assert.Equal(1f, scene.Manager.GetParticlePosition(particle).y, 4);
        }

        [Fact]
        public void ModifierAboveTheSurfaceCutsNothing()
        {
            var scene = new TerrainScene();
            // The box bottom is at 2.5, above the surface at 2, so nothing is cut.
            TerrainScene.AddBox<TerrainModifier>(new Vector3(4, 3f, 4), new Vector3(1.2f, 1, 1.2f));
            scene.Step();

            Assert.Equal(2f, scene.Terrain.GetHeight(8, 8, false), 4);
            Assert.Equal(0, scene.Manager.GetNActiveParticles());
        }

        [Theory]
        [InlineData(1f, true)]
        [InlineData(0f, false)]
        public void CutRaisesDustWithItsProbability(float probability, bool dust)
        {
            var scene = new TerrainScene();
            scene.Terrain.dustParticleSystem = new GameObject("Dust").AddComponent<ParticleSystem>();
            scene.Terrain.dustProbabilityOnCut = probability;
            // The 0.4 m box spans 3.8 to 4.2 and covers only sample (8, 8). The dust is expected
            // at the new surface height, 1.
            TerrainScene.AddBox<TerrainModifier>(new Vector3(4, 1.5f, 4), new Vector3(0.4f, 1, 0.4f));
            scene.Step();

            var raised = scene.Terrain.GetComponentsInChildren<ParticleSystem>();
            Assert.Equal(dust ? 1 : 0, raised.Length);
            if (dust) Assert.True(raised[0].isPlaying);
            if (dust) Assert.Equal(new Vector3(4, 1, 4), raised[0].transform.position);
        }

        [Fact]
        public void SmallCutsAccumulateUntilTheyMakeAParticleAndKeepTheVolume()
        {
            var scene = new TerrainScene();
            // The modifier starts 20 m up, so the first Step cuts nothing.
            var modifier = TerrainScene.AddBox<TerrainModifier>(new Vector3(4, 20, 4), new Vector3(0.4f, 1, 0.4f));
            scene.Step();
            for (int cut = 1; cut <= 4; cut++)
            {
                // The box bottom is 2 - 0.3 × cut, giving 1.7, 1.4, 1.1 and 0.8. Each cut removes
                // 0.3 m from sample (8, 8), which is 0.075 of volume.
                modifier.transform.position = new Vector3(4, 2.5f - 0.3f * cut, 4);
                scene.Step();
                // The bucket carries the particles away from the sample
                for (int i = 0; i < scene.Manager.GetNActiveParticles(); i++) scene.Solver.positions[scene.Manager.GetActiveParticle(i)] = new Vector3(4, 50, 4);
            }

            Assert.Equal(0.8f, scene.Terrain.GetHeight(8, 8, false), 4);
            Assert.Equal(2, scene.Manager.GetNActiveParticles());
            // In total 1.2 m × 0.25 = 0.3 of volume leaves the sample. It ends up in 2 particles
            // whose volumes add up to the same amount.
            Assert.Equal(1.2f * 0.25f, scene.ParticleVolumes().Sum(), 4);
        }

        [Fact]
        public void NewColumnStartsAboveTheParticlesStandingOnTheSample()
        {
            var scene = new TerrainScene();
            scene.Step();
            // A 1 m column at sample (2, 2) makes two particles.
            scene.EmitColumn(2, 2, 1f);
            // The new 1.5 m column becomes one particle. It starts at 2 + 1 = 3, above the 1 m
            // already standing there, and holds 0.25 × 1.5 = 0.375 of volume.
            int particle = scene.EmitColumn(2, 2, 1.5f);

            Assert.Equal(3, scene.Manager.GetNActiveParticles());
            Assert.Equal(2f + 1f, scene.Manager.GetParticlePosition(particle).y, 4);
            Assert.Equal(0.25f * 1.5f, scene.Manager.GetParticleVolume(particle), 4);
        }

        [Theory]
        [InlineData(45, true)]
        [InlineData(70, false)]
        public void ErosionSlumpsSlopesPastTheThresholdAndKeepsTheVolume(int slopeThreshold, bool erodes)
        {
            var scene = new TerrainScene();
            scene.Terrain.slopeThreshold = slopeThreshold;
            scene.Terrain.erosionWaitTime = 0.1f;
            // The cut leaves a 1 m step between the pit edge at sample 9 and the rim at sample 10,
            // over one 0.5 m spacing. That slope falls between the 45 and 70 thresholds.
            var modifier = TerrainScene.AddBox<TerrainModifier>(new Vector3(4, 1.5f, 4), new Vector3(1.2f, 1, 1.2f));
            scene.Step();
            float volume = scene.TerrainVolume();
            // The modifier is lifted out of the way so erosion can act on the pit walls over the
            // following frames.
            modifier.transform.position = new Vector3(4, 30, 4);
            for (int frame = 0; frame < 8; frame++) scene.Step();

            // When erosion happens, the rim samples 10 and 6 drop below 2, the edge sample 9 rises
            // above 1, and total terrain volume stays within 3 decimals.
            Assert.Equal(erodes, scene.Terrain.GetNewHeight(10, 8, false) < 2f);
            Assert.Equal(erodes, scene.Terrain.GetNewHeight(9, 8, false) > 1f);
            Assert.Equal(erodes, scene.Terrain.GetNewHeight(6, 8, false) < 2f);
            Assert.Equal(volume, scene.TerrainVolume(), 3);
        }

        [Fact]
        public void CompactorPressingTheTerrainLowersTheSampleAndItsVoidRatio()
        {
            var scene = new TerrainScene();
            scene.Step();
            // Press sends a single contact at sample (4, 4) from a 2 kg body moving down.
            var compactor = Press(scene, TerrainModifier.Type.COMPACTOR);

            // The expected height is 2 - 0.008 = 1.992.
            Assert.Equal(2f - 0.2f * 0.02f * 0.5f * (2f / 0.5f), scene.Terrain.GetNewHeight(4, 4, false), 5);
            // Untouched samples keep a compaction ratio of 0.5, as sample (5, 5) shows. Only the
            // pressed sample drops below it.
            Assert.True(scene.Terrain._compactor.GetCompactionRatio(4, 4) < 0.5f);
            Assert.Equal(0.5f, scene.Terrain._compactor.GetCompactionRatio(5, 5));

            // A body touching more than a hundred samples at once compacts each of them
            var points = Enumerable.Range(0, 17 * 17).Select(i => new ContactPoint(new Vector3(i % 17 * 0.5f, 2, i / 17 * 0.5f), Vector3.down)).ToArray();
            scene.Terrain.gameObject.SendMessage("OnCollisionStay", new Collision(compactor.GetComponent<Collider>(), compactor.GetComponent<Rigidbody>(), points));
            // Sample (16, 16) is the last point in the list. It is compacted too, so every point
            // in the collision was handled.
            Assert.True(scene.Terrain._compactor.GetCompactionRatio(16, 16) < 0.5f);
        }

        [Theory]
        [InlineData(TerrainModifier.Type.CUTTER, true)]
        [InlineData(TerrainModifier.Type.COMPACTOR, false)]
        public void NoCompactionByACutterOrWithCompactionDisabled(TerrainModifier.Type type, bool enableCompaction)
        {
            var scene = new TerrainScene();
            scene.Terrain.enableCompaction = enableCompaction;
            scene.Step();
            Press(scene, type);

            // Both a cutter with compaction on and a compactor with compaction off leave the
            // height at 2 and the ratio at 0.5.
            Assert.Equal(2f, scene.Terrain.GetNewHeight(4, 4, false), 5);
            Assert.Equal(0.5f, scene.Terrain._compactor.GetCompactionRatio(4, 4));
        }

        // A modifier of 2 kg moving down at 1 m/s touches the terrain at (2, 2), the sample (4, 4)
        static TerrainModifier Press(TerrainScene scene, TerrainModifier.Type type)
        {
            // The box sits 30 m up so only the hand-built collision touches the terrain. Calling
            // OnCollisionStay through SendMessage skips the physics step.
            var modifier = TerrainScene.AddBox<TerrainModifier>(new Vector3(2, 30, 2), new Vector3(1, 1, 1));
            modifier.modifierType = type;
            var body = modifier.gameObject.AddComponent<Rigidbody>();
            body.mass = 2;
            body.velocity = Vector3.down;
            scene.Terrain.gameObject.SendMessage("OnCollisionStay", new Collision(modifier.GetComponent<Collider>(), body, new ContactPoint(new Vector3(2, 2, 2), Vector3.down)));
            return modifier;
        }

        [Fact]
        public void ParticleAtRestMergesIntoTheSampleAndDiesWhenTooSmall()
        {
            var scene = new TerrainScene();
            scene.Step();
            // A 0.5 m column gives one particle of volume 0.125 and radius 0.25.
            int particle = scene.EmitColumn(2, 2, 0.5f);
            scene.Step(scene.TerrainContact(particle));

            // Each merge moves 5% of the particle's volume, 0.125 × 0.05 = 0.00625. Over the 0.25
            // sample area this raises the height by 0.025, to 2.025.
            float merged = 0.125f * 0.05f;
            Assert.Equal(2f + merged / 0.25f, scene.Terrain.GetNewHeight(2, 2, false), 5);
            Assert.Equal(0.125f - merged, scene.Manager.GetParticleVolume(particle), 5);
            // The radius follows the cube root of the volume ratio, 0.25 × 0.95^(1/3) ≈ 0.2458.
            Assert.Equal(0.25f * Mathf.Pow(0.95f, 1f / 3f), scene.Manager.GetParticleRadius(particle), 5);

            // That radius is now below the 0.249 minimum. The next merge kills the particle and
            // puts its whole 0.125 into the sample, making the height 2 + 0.5 = 2.5.
            scene.Terrain.mergeMinParticleRadius = 0.249f;
            scene.Step(scene.TerrainContact(particle));
            Assert.True(scene.Manager.IsParticleDead(particle));
            Assert.Equal(2f + 0.125f / 0.25f, scene.Terrain.GetNewHeight(2, 2, false), 4);
            scene.Step();
            // A killed particle stays counted until the next Step removes it.
            Assert.Equal(0, scene.Manager.GetNActiveParticles());
        }

        [Theory]
        [InlineData("under modifier")]
        [InlineData("merge disabled")]
        [InlineData("moving")]
        public void ParticleDoesNotMerge(string reason)
        {
            var scene = new TerrainScene();
            scene.Step();
            int particle = scene.EmitColumn(2, 2, 0.5f);
            // The box over world (1, 1) marks sample (2, 2) as under a modifier. Its bottom at 2.5
            // doesn't cut the surface at 2.
            if (reason == "under modifier") TerrainScene.AddBox<TerrainModifier>(new Vector3(1, 3f, 1), new Vector3(1, 1, 1));
            if (reason == "merge disabled") scene.Terrain.enableMerge = false;
            // A particle moving at 1 m/s isn't at rest, so it doesn't merge.
            if (reason == "moving") scene.Solver.velocities[particle] = new Vector3(1, 0, 0);
            scene.Step(scene.TerrainContact(particle));

            Assert.Equal(2f, scene.Terrain.GetNewHeight(2, 2, false), 5);
            Assert.Equal(0.125f, scene.Manager.GetParticleVolume(particle), 5);
        }

        [Fact]
        public void DetectorGathersTheVolumeOfTouchingParticlesAndDestroysThem()
        {
            var scene = new TerrainScene();
            var detector = TerrainScene.AddBox<ParticleDetector>(new Vector3(30, 1, 0), new Vector3(1, 1, 1));
            // The second detector is never registered as a particle collider. It still receives
            // the cargo density below.
            var otherDetector = TerrainScene.AddBox<ParticleDetector>(new Vector3(40, 1, 0), new Vector3(1, 1, 1));
            scene.Manager.RegisterParticleCollider(detector.GetComponent<Collider>());
            scene.Step();
            int particle = scene.EmitColumn(2, 2, 0.5f);
            scene.Step(new Contact { particle = particle, other = TerrainScene.ColliderId(detector.GetComponent<Collider>()), distance = -0.01f });

            // The detector gathers the sphere volume for radius 0.25, about 0.06545, not the 0.125
            // column volume the particle carries.
            Assert.Equal(4f / 3f * Mathf.PI * Mathf.Pow(0.25f, 3), detector.Volume, 5);
            Assert.True(scene.Manager.IsParticleDead(particle));
            scene.Step();
            Assert.Equal(0, scene.Manager.GetNActiveParticles());

            scene.Manager.CargoDensity = 1.8f;
            scene.Manager.SetCargoDensityToAllParticleDetectors();
            Assert.Equal(1.8f, detector.density);
            Assert.Equal(1.8f, otherDetector.density);
        }

        [Theory]
        [InlineData(false, true, -0.01f)]
        [InlineData(true, false, -0.01f)]
        [InlineData(true, true, 0.01f)]
        public void DetectorOptionsAndContactsWithoutPenetration(bool gatherVolume, bool destroy, float distance)
        {
            var scene = new TerrainScene();
            var detector = TerrainScene.AddBox<ParticleDetector>(new Vector3(30, 1, 0), new Vector3(1, 1, 1));
            detector.gatherVolume = gatherVolume;
            detector.destroyParticlesOnContact = destroy;
            scene.Manager.RegisterParticleCollider(detector.GetComponent<Collider>());
            scene.Step();
            int particle = scene.EmitColumn(2, 2, 0.5f);
            int id = TerrainScene.ColliderId(detector.GetComponent<Collider>());
            // A positive distance means the particle touches without penetrating. In that case it
            // neither adds volume nor dies, whatever the options are.
            scene.Step(new Contact { particle = particle, other = id, distance = distance });

            Assert.Equal(gatherVolume && distance < 0 ? 0.06545f : 0f, detector.Volume, 4);
            Assert.Equal(destroy && distance < 0, scene.Manager.IsParticleDead(particle));
        }

        [Fact]
        public void ModifiedSamplesAreNotifiedAndLODUpdatesAreDelayedUntilReset()
        {
            var scene = new TerrainScene();
            scene.Terrain.LODUpdateDelay = 0.1f;
            var notified = new List<DeformableTerrain.ModifiedTerrainData>();
            // The samples are copied into a new list, so the record keeps what was sent even if
            // the passed collection changes later.
            scene.Terrain.OnTerrainModified += data => notified.Add(new DeformableTerrain.ModifiedTerrainData(data.id, data.modifiedSamples.ToList()));
            var modifier = TerrainScene.AddBox<TerrainModifier>(new Vector3(4, 20, 4), new Vector3(1.2f, 1, 1.2f));
            scene.Step();
            scene.Step();
            modifier.transform.position = new Vector3(4, 1.5f, 4);
            // The cut happens on the third Step, after the modifier moves down from 20 m. Exactly
            // one notification follows.
            scene.Step();

            // Expected indices are z × 17 + x for samples 7 to 9, with z in the outer loop.
            var expected = new List<int>();
            for (int z = 7; z <= 9; z++)
                for (int x = 7; x <= 9; x++)
                    expected.Add(z * 17 + x);
            Assert.Single(notified);
            Assert.Equal(0, notified[0].id);
            Assert.Equal(expected, notified[0].modifiedSamples);

            var data = scene.Terrain.GetComponent<Terrain>().terrainData;
            Assert.True(data.HasDelayedLODUpdate);
            // With a delay of 0.1, the delayed LOD update is cleared within three more Steps.
            for (int frame = 0; frame < 3; frame++) scene.Step();
            Assert.False(data.HasDelayedLODUpdate);

            // A reset puts every height back to 2. The raw terrain data reads the matching
            // normalized value of 0.2.
            scene.Manager.ResetAllTerrains();
            Assert.Equal(2f, scene.Terrain.GetHeight(8, 8, false), 4);
            Assert.Equal(2f, scene.Terrain.GetNewHeight(8, 8, false), 4);
            Assert.Equal(0.2f, data.GetHeights(8, 8, 1, 1)[0, 0], 4);
        }

        [Fact]
        public void ParticlesAreReadAndChangedThroughTheManager()
        {
            var scene = new TerrainScene();
            scene.Manager.DefaultObiCollisionMaterial = new ObiCollisionMaterial();
            scene.Step();
            int first = scene.EmitColumn(2, 2, 1f);
            // The 1 m column made two particles. The one at active index 1 stands at world (1,
            // 2.5, 1), above sample (2, 2).
            int second = scene.Manager.GetActiveParticle(1);

            Assert.Equal(0.5f, scene.Manager.GetDefaultParticleDiameter());
            Assert.Equal(2, scene.Manager.GetNActiveParticles());
            Assert.Equal(new Vector3(1, 2.5f, 1), scene.Manager.GetParticlePosition(second));
            Assert.Equal(Vector3.zero, scene.Manager.GetParticleVelocity(first));
            scene.Manager.SetParticleRadius(first, 0.2f);
            scene.Manager.SetParticleVolume(first, 0.1f);
            Assert.Equal(0.2f, scene.Manager.GetParticleRadius(first));
            // Setting the radius also writes the actor's principal radius. The solver's
            // particleToActor index finds that entry.
            Assert.Equal(0.2f, scene.Emitter.principalRadii[scene.Solver.particleToActor[first].indexInActor].x);
            Assert.Equal(0.1f, scene.Manager.GetParticleVolume(first));

            scene.Manager.KillParticle(first);
            Assert.True(scene.Manager.IsParticleDead(first));
            Assert.False(scene.Manager.IsParticleDead(second));
            scene.Step();
            Assert.Equal(1, scene.Manager.GetNActiveParticles());
            // After the Step removes the killed particle, the survivor moves up to active index 0.
            Assert.Equal(second, scene.Manager.GetActiveParticle(0));

            var box = TerrainScene.AddBox(new Vector3(30, 1, 0), new Vector3(1, 1, 1));
            scene.Manager.RegisterParticleCollider(box);
            // Registering a plain collider gives it an ObiCollider with the default material and a
            // solver id.
            Assert.Same(scene.Manager.DefaultObiCollisionMaterial, box.GetComponent<ObiCollider>().CollisionMaterial);
            Assert.Same(box, ObiColliderBase.idToCollider[TerrainScene.ColliderId(box)]);
        }

        [Fact]
        public void GrowthUnderAModifierStopsAtTheGrowStoppingLayers()
        {
            var scene = new TerrainScene();
            scene.Terrain.growStoppingLayers = 1 << 8;
            // The layer-8 box's bottom is at 2.3, over world (2, 2), which is sample (4, 4).
            TerrainScene.AddBox(new Vector3(2, 2.8f, 2), new Vector3(1, 1, 1)).gameObject.layer = 8;
            scene.Step();
            scene.Terrain.SetSampleStatus(4, 4, DeformableTerrain.SampleStatus.UnderModifier, true);

            // Growth there is capped at the 0.3 gap minus a 0.001 margin, so 0.299. Sample (10,
            // 10) at world (5, 5) lies outside the box and grows by the full 1.
            Assert.Equal(0.3f - 0.001f, scene.Terrain.SetHeightOffset(4, 4, 1f, false), 4);
            Assert.Equal(1f, scene.Terrain.SetHeightOffset(10, 10, 1f, false), 4);
        }

        // Error paths
        static List<string> ErrorsLoggedBy(Action action)
        {
            var errors = new List<string>();
            // Only messages logged at Error level are collected.
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Error) errors.Add(message); };
            Application.logMessageReceived += log;
            try
            {
                action();
            }
            finally
            {
                // Unsubscribing in finally stops the handler from outliving the call even when the
                // action throws.
                Application.logMessageReceived -= log;
            }
            return errors;
        }

        [Fact]
        public void TerrainOfAnotherLayerIsRegisteredWithAnErrorLogged()
        {
            var scene = new TerrainScene();
            var errors = ErrorsLoggedBy(() =>
            {
                scene.Step();
                // The terrain on layer 9 still registers with id 1. Only an error mentioning "same
                // layer" is logged.
                scene.AddTerrain(new Vector3(20, 0, 0), (x, z) => 0.2f, layer: 9);
                scene.Step();
            });

            Assert.NotNull(scene.Manager.GetTerrain(1));
            Assert.Contains(errors, e => e.Contains("same layer"));
        }

        [Fact]
        public void DefaultParticleDiameterWithoutTerrainsLogsAnErrorAndIsOne()
        {
            var scene = new TerrainScene();
            float diameter = 0;
            // No Step has run, so no terrain is registered. The call falls back to 1 and logs
            // exactly one error.
            var errors = ErrorsLoggedBy(() => diameter = scene.Manager.GetDefaultParticleDiameter());

            Assert.Equal(1f, diameter);
            Assert.Single(errors);
        }

        [Theory]
        [InlineData(-1, 0)]
        [InlineData(0, 17)]
        public void SampleDensityAndVolumeRefuseAnIndexOutOfRange(int x, int z)
        {
            var scene = new TerrainScene();
            scene.Step();

            // Index -1 is below the grid and z 17 is one past the last of the 17 samples. Both
            // getters throw.
            Assert.Throws<IndexOutOfRangeException>(() => scene.Terrain.GetSampleDensity(x, z));
            Assert.Throws<IndexOutOfRangeException>(() => scene.Terrain.GetSampleVolume(x, z));
        }
    }
}
