using UnityEngine.Networking;

namespace TellaDor.Services.Network.Messages
{
    /// <summary>
    /// Base of the messages sent over the network: each writes its fields in order and reads them back in the same order.
    /// </summary>
    public abstract class BaseNetMessage
    {
        public abstract void Serialize(NetworkWriter writer);

        public abstract void Deserialize(NetworkReader reader);
    }
}
