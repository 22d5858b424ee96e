using System.Collections.Generic;
using UnityEngine;
using VehiclePhysics;
using VehiclePhysics.Specialized;

namespace VehicleDynamics
{
    /// <summary>
    /// A machine, beside the VPP vehicle that moves it. On Awake it builds its interior components from the
    /// controls that the VPP vehicle carries and hands each of them the vehicle and its physics.
    /// </summary>
    public class Vehicle : MonoBehaviour
    {
        public ExcavatorBackhoeSettings excavatorSettings = new ExcavatorBackhoeSettings();

        List<object> interiorComponents = new List<object>();

        public VehicleBase VehicleBase { get; private set; }

        void Awake()
        {
            VehicleBase = GetComponent<VehicleBase>();

            interiorComponents.Add(new Engine());
            if (VehicleBase is VPDieselElectricController)
            {
                interiorComponents.Add(new RigidFrameHaulerBrakes());
                interiorComponents.Add(new AutoSpeedMode());
            }
            if (VehicleBase.GetComponent<ExcavatorLoaderControl>() != null)
            {
                interiorComponents.Add(new ExcavatorBackhoe(excavatorSettings));
                // Only a backhoe loader has a loader arm in front, and the cargo anchors it switches between
                if (GetComponentInChildren<CargoAnchorSwitcher>() != null) interiorComponents.Add(new WheelLoader());
            }

            foreach (var component in interiorComponents)
            {
                if (component is IVehicleReliant vehicleReliant) vehicleReliant.SetVehicle(this);
                if (component is IVehiclePhysicsReliant physicsReliant) physicsReliant.SetVehiclePhysics(VehicleBase);
            }

            var dumper = Dumper.CreateIfDumper(this);
            if (dumper != null) interiorComponents.Add(dumper);
            var backhoeLoader = BackhoeLoader.CreateIfBackhoeLoader(this);
            if (backhoeLoader != null) interiorComponents.Add(backhoeLoader);
        }

        void Update()
        {
            GetInteriorComponent<IAutoSpeedMode>()?.Update();
        }

        public T GetInteriorComponent<T>()
        {
            foreach (var component in interiorComponents)
            {
                if (component is T found) return found;
            }
            return default(T);
        }
    }
}
