/*
 * Pairs a request id with the network instance id of the spawned object, so a receiver can match
 * the reply to its request.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace TellaDor.Services.Network.Messages
{
    public class SpawnResponseNetMessage : BaseNetMessage
    {
        public int                requestId;
        public NetworkInstanceId  instanceId;

        public SpawnResponseNetMessage()
        {
        }

        /// <summary>
        /// The callbackId argument is stored as requestId.
        /// </summary>
        public SpawnResponseNetMessage(int callbackId, NetworkInstanceId instanceId)
        {
            this.requestId = callbackId;
            this.instanceId = instanceId;
        }
        /// <summary>
        /// Reads the fields in the same order Serialize writes them.
        /// </summary>
        public override void Deserialize(NetworkReader reader)
        {
            this.requestId = reader.ReadInt32();
            this.instanceId = reader.ReadNetworkId();
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(this.requestId);
            writer.Write(this.instanceId);
        }


    }
}
