/*
 * Sends one traffic light's state: its id, which light is on, a timer and an x rotation, all as
 * 32-bit ints.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace TellaDor.Services.Network.Messages
{
    public class TrafficLightNetMessage : BaseNetMessage
    {
        public TSTrafficLight.LightType   lightOn;
        public int                        trafficLightId;
        public int                        timer;
        public int                        rotX;


        public TrafficLightNetMessage()
        {
        }

        /// <summary>
        /// The constructor's parameter order (id, light, timer, rotation) matches the wire order,
        /// even though the field declarations list the light first.
        /// </summary>
        public TrafficLightNetMessage(int id, TSTrafficLight.LightType lightOn, int timer, int rotX)
        {
            this.lightOn = lightOn;
            this.trafficLightId = id;
            this.timer = timer;
            this.rotX = rotX;
        }

        public override void Deserialize(NetworkReader reader)
        {
            this.trafficLightId = reader.ReadInt32();
            // The light type travels as its integer value and is cast back to the enum here.
            this.lightOn = (TSTrafficLight.LightType)reader.ReadInt32();
            this.timer = reader.ReadInt32();
            this.rotX = reader.ReadInt32();
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(this.trafficLightId);
            writer.Write((int)this.lightOn);
            writer.Write(this.timer);
            writer.Write(rotX);
        }
    }
}
