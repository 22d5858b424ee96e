using System;
using System.Linq;
using Obi;
using TellaDor.Services.DeformableTerrains;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A scene built as the example builds it: the solver, emitter and manager on one object, and a terrain
    /// of 8 x 8 m with a sample every 0.5 m, 10 m of maximum height, flat at 2 m unless told otherwise.
    /// </summary>
    class TerrainScene
    {
        public readonly ObiSolver Solver;
        public readonly ObiEmitter Emitter;
        public readonly Manager Manager;
        public readonly DeformableTerrain Terrain;

        public TerrainScene(Func<int, int, float> height = null)
        {
            Host.Clear();
            var managerObject = new GameObject("Manager");
            Solver = managerObject.AddComponent<ObiSolver>();
            Emitter = managerObject.AddComponent<ObiEmitter>();
            Manager = managerObject.AddComponent<Manager>();
            Terrain = AddTerrain(Vector3.zero, height ?? ((x, z) => 0.2f));
        }

        public DeformableTerrain AddTerrain(Vector3 position, Func<int, int, float> height, int layer = 0)
        {
            var data = new TerrainData { heightmapResolution = 17, size = new Vector3(8, 10, 8) };
            var heights = new float[17, 17];
            for (int x = 0; x < 17; x++)
                for (int z = 0; z < 17; z++)
                    heights[z, x] = height(x, z);
            data.SetHeights(0, 0, heights);
            var terrainObject = new GameObject("Terrain") { layer = layer };
            terrainObject.transform.position = position;
            terrainObject.AddComponent<Terrain>().terrainData = data;
            terrainObject.AddComponent<TerrainCollider>().terrainData = data;
            var terrain = terrainObject.AddComponent<DeformableTerrain>();
            terrain._obiSolver = Solver;
            return terrain;
        }

        public static BoxCollider AddBox(Vector3 position, Vector3 size)
        {
            var box = new GameObject("Box").AddComponent<BoxCollider>();
            box.transform.position = position;
            box.size = size;
            return box;
        }

        public static T AddBox<T>(Vector3 position, Vector3 size) where T : Component => AddBox(position, size).gameObject.AddComponent<T>();

        /// <summary>One frame, whose physics step is the solver's with these contacts.</summary>
        public void Step(params Contact[] contacts)
        {
            Host.RunFrame(0.02f, () => Solver.Step(contacts));
        }

        public static int ColliderId(Component collider) => ObiColliderBase.idToCollider.First(pair => pair.Value == collider).Key;

        public Contact TerrainContact(int particle) => new Contact { particle = particle, other = ColliderId(Terrain.Collider), distance = -0.01f };

        /// <summary>Emits a column of particles of the given height (m) on a sample through the terrain, and returns the first.</summary>
        public int EmitColumn(int x, int z, float height)
        {
            int first = Manager.GetNActiveParticles();
            Terrain.CreateParticleColumn(Manager.PendingParticlesData, x, z, height, false);
            Step();
            return Manager.GetActiveParticle(first);
        }

        public float[] ParticleVolumes() => Enumerable.Range(0, Manager.GetNActiveParticles()).Select(i => Manager.GetParticleVolume(Manager.GetActiveParticle(i))).ToArray();

        public float TerrainVolume()
        {
            float volume = 0;
            for (int x = 0; x < Terrain.NumSamplesX; x++)
                for (int z = 0; z < Terrain.NumSamplesZ; z++)
                    volume += Terrain.GetNewHeight(x, z, false) * Terrain.SampleSizeX * Terrain.SampleSizeZ;
            return volume;
        }
    }
}
