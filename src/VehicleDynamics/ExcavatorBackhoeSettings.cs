/*
 * ExcavatorSettings subtype with no members, passed to ExcavatorBackhoe.
 */
namespace VehicleDynamics
{
    using UnityEngine;

    public class ExcavatorBackhoeSettings : ExcavatorSettings
    {

        public ExcavatorBackhoeSettings()
        {

        }
    }
}
