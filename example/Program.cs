// The host's part, as Unity and its assets would do it: builds the objects of a scene, runs frames and gives
// the particle solver the contacts that the physics would find. What it prints is computed by the project's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Obi;
using TellaDor.Services.DeformableTerrains;
using TellaDor.Services.Network.Messages;
using UnityEngine;
using UnityEngine.Networking;
using VehicleDynamics;
using VehiclePhysics;
using VehiclePhysics.Specialized;

static class Program
{
    /// <summary>
    /// Terrains fills these, and Frame, Contacts, ParticlesVolume and TerrainVolume read them, so
    /// those helpers only work after Terrains has set them.
    /// </summary>
    static ObiSolver solver;
    static Manager manager;
    static DeformableTerrain terrain;
    static BoxCollider truckBody;

    /// <summary>
    /// Only the terrain demo uses the static fields; Machines and Messages build their own objects.
    /// </summary>
    static void Main()
    {
        Terrains();
        Machines();
        Messages();
    }

    static void Terrains()
    {
        Console.WriteLine("== Deformable terrain ==");
        var managerObject = new GameObject("Deformable terrains");
        solver = managerObject.AddComponent<ObiSolver>();
        managerObject.AddComponent<ObiEmitter>();
        manager = managerObject.AddComponent<Manager>();
        manager.OnTerrainLoaded += id => Console.WriteLine("terrain loaded, id " + id);

        // A flat terrain of 16 x 16 m, 2 m high of soil, a sample every 0.5 m
        var data = new TerrainData { heightmapResolution = 33, size = new Vector3(16, 10, 16) };
        // 33 samples across 16 m put samples 16 / 32 = 0.5 m apart, and a normalized height of 0.2
        // times the 10 m maximum gives 2 m of soil.
        var heights = new float[33, 33];
        // One flat index fills the 2D array: i / 33 gives the row and i % 33 the column, so i = 34
        // fills [1, 1].
        for (int i = 0; i < heights.Length; i++) heights[i / 33, i % 33] = 0.2f;
        data.SetHeights(0, 0, heights);
        var terrainObject = new GameObject("Terrain");
        terrainObject.AddComponent<Terrain>().terrainData = data;
        terrainObject.AddComponent<TerrainCollider>().terrainData = data;
        terrain = terrainObject.AddComponent<DeformableTerrain>();
        terrain._obiSolver = solver;
        terrain.OnTerrainModified += d => Console.WriteLine("terrain " + d.id + ": " + d.modifiedSamples.Count + " samples modified");

        // A bucket whose bottom is 1 m under the surface, and a truck body that gathers the soil
        var bucket = new GameObject("Bucket");
        // Up here the bucket's bottom is at 19.5 m, above the 2 m surface, so its cutter cuts
        // nothing on the first frame.
        bucket.transform.position = new Vector3(8, 20, 8);
        // A cutter touches only samples whose surface point lies inside its bounds; x and z from
        // 7.25 to 8.75 cover the samples at 7.5, 8 and 8.5 m, indices 15 to 17, which makes 3 x 3
        // = 9 samples.
        bucket.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1, 1.5f);
        // The modifier registers in Start with the first Manager it finds, so the manager object
        // must exist first.
        bucket.AddComponent<TerrainModifier>();
        var truck = new GameObject("Truck body");
        // At x 30 the truck stands off the 16 m terrain, so particles put in it are not over the
        // terrain.
        truck.transform.position = new Vector3(30, 1, 0);
        truckBody = truck.AddComponent<BoxCollider>();
        truckBody.size = new Vector3(4, 2, 4);
        truck.AddComponent<ParticleDetector>();
        manager.RegisterParticleCollider(truckBody);

        Frame();
        Console.WriteLine("height at (8, 8) before the cut: " + terrain.GetHeight(16, 16, false));
        // The bottom is now at 1.5 - 0.5 = 1 m, below the 2 m surface, so each of the 9 samples is
        // cut down to 1 m above the terrain's origin.
        bucket.transform.position = new Vector3(8, 1.5f, 8);
        Frame();
        Console.WriteLine("height at (8, 8) after the cut: " + terrain.GetHeight(16, 16, false));
        Console.WriteLine("particles emitted: " + manager.GetNActiveParticles() + ", volume " + ParticlesVolume() + " m3 (removed 9 samples x 0.25 m2 x 1 m)");

        // The bucket lifts the soil away and dumps two thirds of it into the truck; the rest spills on the terrain
        bucket.transform.position = new Vector3(8, 20, 8);
        // i is an actor index; GetActiveParticle turns it into the solver index that the positions
        // array uses.
        for (int i = 0; i < manager.GetNActiveParticles(); i++)
        {
            int p = manager.GetActiveParticle(i);
            // The first 12 particles go to the truck's center, inside its box. The rest form a row
            // 0.5 m apart starting at x 3 m, at y 2.24. With radius 0.25, their gap to the 2 m
            // surface is 2.24 - 0.25 - 2 = -0.01, under Contacts' 0.01 limit.
            solver.positions[p] = i < 12 ? truck.transform.position : new Vector3(3 + i * 0.5f, 2 + 0.24f, 3);
        }
        // The merged volume is taken as a difference, so whatever the samples held before cancels
        // out.
        float before = TerrainVolume();
        // 150 frames of 0.02 s give the particles 3 s to settle, merge or be gathered.
        for (int frame = 0; frame < 150; frame++) Frame();
        // A sphere of radius 0.25 m holds 4/3 x pi x 0.25^3 ≈ 0.0654 m3, so 12 of them hold about
        // 0.785 m3.
        Console.WriteLine("truck body gathered " + truck.GetComponent<ParticleDetector>().Volume + " m3 (the spheres of 12 particles of radius 0.25 m)");
        // ParticleMerger merges only gentle contacts: it skips a particle when 0.5 x volume x
        // density x speed squared exceeds the merge threshold, and it skips samples under a
        // modifier.
        Console.WriteLine("merged into the terrain: " + (TerrainVolume() - before) + " m3; particles left " + manager.GetNActiveParticles());
        // Sample 16 sits at 8 m, the center of the cut; sample 18 at 9 m lies just past cut
        // samples 15 to 17.
        Console.WriteLine("height at (8, 8) after erosion: " + terrain.GetHeight(16, 16, false) + ", at its rim (8, 9): " + terrain.GetHeight(16, 18, false));

        // A roller pressing down on the terrain compacts it
        var roller = new GameObject("Roller");
        roller.transform.position = new Vector3(12, 2, 12);
        var rollerCollider = roller.AddComponent<BoxCollider>();
        // TerrainModifier.FixedUpdate returns at once for a compactor, so the roller acts only
        // through the collision the terrain receives below.
        roller.AddComponent<TerrainModifier>().modifierType = TerrainModifier.Type.COMPACTOR;
        var rollerBody = roller.AddComponent<Rigidbody>();
        rollerBody.mass = 2;
        // Because a rigidbody is present, TerrainModifier.Velocity reads this velocity rather than
        // the one EndOfFrameActions keeps.
        rollerBody.velocity = new Vector3(0, -1, 0);
        // SendMessage calls OnCollisionStay on the terrain object's components, as the physics
        // would. The collision carries the roller's collider and body and one contact on the
        // surface at (12, 2, 12), with its normal pointing down.
        terrainObject.SendMessage("OnCollisionStay", new Collision(rollerCollider, rollerBody, new ContactPoint(new Vector3(12, 2, 12), Vector3.down)));
        Frame();
        // Sample 24 lies at 12 m, directly under the roller's contact.
        Console.WriteLine("height at (12, 12) under the roller: " + terrain.GetHeight(24, 24, false));

        manager.ResetAllTerrains();
        // This reads the same sample as the first print, so the two values can be compared.
        Console.WriteLine("after reset, height at (8, 8): " + terrain.GetHeight(16, 16, false));
    }

    // One frame of the host, whose physics step is the solver's step with the contacts of the particles
    static void Frame()
    {
        // The callback handed to Host.RunFrame is the physics step: the solver steps with contacts
        // gathered from the particle positions at that moment.
        Host.RunFrame(0.02f, () => solver.Step(Contacts()));
    }

    /// <summary>
    /// Builds the contacts the physics would find. A particle whose center is inside the truck body
    /// touches it at a fixed depth of -0.01. Otherwise, a particle over the terrain touches it when
    /// the gap between its bottom and the surface at its nearest sample is under 0.01. Any other
    /// particle gets no contact.
    /// </summary>
    static List<Contact> Contacts()
    {
        var contacts = new List<Contact>();
        for (int i = 0; i < manager.GetNActiveParticles(); i++)
        {
            int p = manager.GetActiveParticle(i);
            Vector3 position = manager.GetParticlePosition(p);
            float surface = terrain.GetHeight(terrain.GetNearestSampleX(position.x), terrain.GetNearestSampleZ(position.z), false, true);
            float distance = position.y - manager.GetParticleRadius(p) - surface;
            // A zero-size Bounds turns Intersects into a test of whether the particle's center is
            // inside the box.
            if (truckBody.bounds.Intersects(new Bounds(position, Vector3.zero)))
                contacts.Add(new Contact { particle = p, other = ColliderId(truckBody), distance = -0.01f });
            else if (terrain.IsPositionOverTerrain(position.x, position.z) && distance < 0.01f)
                contacts.Add(new Contact { particle = p, other = ColliderId(terrain.Collider), distance = distance });
        }
        return contacts;
    }

    /// <summary>
    /// Finds a collider's solver id by searching ObiColliderBase.idToCollider for it; First throws
    /// if the collider is not registered there.
    /// </summary>
    static int ColliderId(Component collider) => ObiColliderBase.idToCollider.First(pair => pair.Value == collider).Key;

    static float ParticlesVolume() => Enumerable.Range(0, manager.GetNActiveParticles()).Sum(i => manager.GetParticleVolume(manager.GetActiveParticle(i)));

    /// <summary>
    /// Gives the total soil volume as the sum of GetSampleVolume over every sample of the grid.
    /// </summary>
    static float TerrainVolume()
    {
        float volume = 0;
        for (int x = 0; x < terrain.NumSamplesX; x++)
            for (int z = 0; z < terrain.NumSamplesZ; z++)
                volume += terrain.GetSampleVolume(x, z);
        return volume;
    }

    static void Machines()
    {
        Console.WriteLine("== Machines ==");
        // A rigid-frame hauler with a dump body, engine running at 1500 rpm, driving at 10 m/s
        var haulerObject = new GameObject("Hauler");
        var hauler = haulerObject.AddComponent<VPDieselElectricController>();
        var dumpControl = haulerObject.AddComponent<DumperControl>();
        var haulerVehicle = haulerObject.AddComponent<Vehicle>();
        // Engine.IsWorking reads any non-zero value here as a working engine.
        hauler.data.Set(Channel.Vehicle, VehicleData.EngineWorking, 1);
        // The data bus holds rpm in thousandths, since Engine.Rpm divides by 1000, so 1500 rpm is
        // written as 1 500 000.
        hauler.data.Set(Channel.Vehicle, VehicleData.EngineRpm, 1500 * 1000);
        hauler.speed = 10;

        var autoSpeed = haulerVehicle.GetInteriorComponent<IAutoSpeedMode>();
        // Cruise is selected first; SetCurrentSpeed then runs with the hauler at the speed of 10
        // set above.
        autoSpeed.SetMode(VPDieselElectricController.AutoSpeedMode.Cruise);
        autoSpeed.SetCurrentSpeed();
        Host.RunFrame(0.02f);
        Console.WriteLine("cruise: target " + autoSpeed.TargetSpeed + " km/h, active " + autoSpeed.IsSpeedSetActive + ", VPP mode " + hauler.autoSpeedMode);
        haulerVehicle.GetInteriorComponent<IRigidFrameHaulerBrakes>().ServiceBrake = 0.5f;
        // Each print follows one frame, so the two prints show what the half-pressed service brake
        // changes.
        Host.RunFrame(0.02f);
        Console.WriteLine("service brake pressed: active " + autoSpeed.IsSpeedSetActive + ", VPP mode " + hauler.autoSpeedMode);

        haulerVehicle.GetInteriorComponent<IDumper>().SetDumpInput(1);
        // These are read right after SetDumpInput, with no frame in between.
        Console.WriteLine("dump: input " + dumpControl.input + ", extend rate " + dumpControl.extendRate);

        // A backhoe loader: loader arm in front, backhoe behind, a collision checker on each backhoe joint
        var loaderObject = new GameObject("Backhoe loader");
        loaderObject.AddComponent<VehicleBase>().data.Set(Channel.Vehicle, VehicleData.EngineWorking, 1);
        var control = loaderObject.AddComponent<ExcavatorLoaderControl>();
        var joints = new Transform[4];
        // Four backhoe joints at 2 m height, 1 m apart along -z from -2 to -5; joints[3] at z -5
        // is the last one.
        for (int i = 0; i < 4; i++)
        {
            var joint = new GameObject("Joint " + i);
            joint.transform.parent = loaderObject.transform;
            joint.transform.position = new Vector3(0, 2, -2 - i);
            joint.AddComponent<CollisionChecker>();
            joints[i] = joint.transform;
        }
        loaderObject.AddComponent<VPPIntegration>().miscellaneousTransforms = joints;
        // Its cargo anchors, front and back, are what tell Vehicle that it has a loader arm
        foreach (var z in new[] { 2f, -2f })
        {
            // The sign of z picks the anchor: +2 is in front and -2 behind.
            var anchor = new GameObject(z > 0 ? "Front anchor" : "Back anchor");
            anchor.transform.parent = loaderObject.transform;
            anchor.transform.position = new Vector3(0, 1, z);
            anchor.AddComponent<CargoAnchorSwitcher>();
        }
        var cargo = new GameObject("Cargo");
        cargo.transform.parent = loaderObject.transform;
        // CargoAnchorSwitcher.Anchor reparents this object to the anchor and zeroes its local
        // position, so the parent name printed below shows which anchor holds the cargo.
        cargo.AddComponent<CargoManager>();
        // Vehicle is added after the anchors, cargo and joints already exist under the loader.
        var loaderVehicle = loaderObject.AddComponent<Vehicle>();

        var backhoe = loaderVehicle.GetInteriorComponent<IExcavatorBackhoe>();
        backhoe.SetBoomInput(0.5f);
        Console.WriteLine("seat front: boom input " + control.boomInput);
        // The same boom input is sent before and after the seat change, so the prints differ only
        // by seat.
        loaderVehicle.GetInteriorComponent<IBackhoeLoader>().SetSeatPosition(BackhoeLoader.SeatPositionType.back);
        backhoe.SetBoomInput(0.5f);
        Console.WriteLine("seat back: boom input " + control.boomInput + ", loader arm enabled " + loaderVehicle.GetInteriorComponent<IWheelLoader>().ArmEnabled + ", cargo on " + cargo.transform.parent.name);

        // The bucket touches something above it: raising the boom stops, lowering goes on
        joints[3].gameObject.SendMessage("OnCollisionStay", new Collision(null, null, new ContactPoint(new Vector3(0, 4, -5), Vector3.down)));
        backhoe.SetBoomInput(0.5f);
        Console.WriteLine("bucket blocked above: boom input up " + control.boomInput);
        backhoe.SetBoomInput(-0.5f);
        Console.WriteLine("boom input down " + control.boomInput);
        loaderVehicle.GetInteriorComponent<IExcavator>().SetOverallSpeedRate("example", 0.5f);
        Console.WriteLine("overall speed rate 0.5: boom extend rate " + control.boomExtendRate);
    }

    /// <summary>
    /// Round-trips a telemetry message. Two key-value entries are written with a NetworkWriter and
    /// read back from its bytes into a fresh message, whose entries are printed with the byte
    /// count.
    /// </summary>
    static void Messages()
    {
        Console.WriteLine("== Network ==");
        var sent = new TelemetryNetMessage();
        sent.AddData(1, 36.5f);
        sent.AddData(7, -2.25f);
        var writer = new NetworkWriter();
        sent.Serialize(writer);
        var received = new TelemetryNetMessage();
        // Reading must follow the order in which Serialize wrote the fields, as BaseNetMessage
        // requires.
        received.Deserialize(new NetworkReader(writer.ToArray()));
        Console.WriteLine("telemetry: " + writer.ToArray().Length + " bytes, " + string.Join(", ", received.GetData().Select(p => p.Key + " = " + p.Value)));
    }
}
