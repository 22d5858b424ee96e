/*
 * Sends a map of numeric keys to float readings. The count is written first, then each key and
 * value pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TellaDor.Services.Network.Messages
{
    public class TelemetryNetMessage : BaseNetMessage
    {
        private Dictionary<int, float> data;
        public TelemetryNetMessage()
        {
            data = new Dictionary<int, float>();
        }

        public void AddData(int index, float value)
        {
            // Setting a key that already exists overwrites its value, so each key appears once on
            // the wire.
            data[index] = value;
        }

        public Dictionary<int, float> GetData()
        {
            return data;
        }

        public override void Serialize(NetworkWriter writer)
        {
            // The count and each key are written as 16-bit shorts, so they only come back
            // unchanged if they fit in that range.
            writer.Write((short)data.Count);
            for (int i=0; i < data.Count; ++i)
            {
                short token = (short)data.ElementAt(i).Key;
                float value = data.ElementAt(i).Value;
                writer.Write(token);
                writer.Write(value);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            short size = reader.ReadInt16();

            for (int i=0; i < size; ++i)
            {
                short token = reader.ReadInt16();
                float value = reader.ReadSingle();
                // Entries are added to the dictionary this message already holds, so earlier keys
                // stay unless the stream overwrites them.
                data[token] = value;
            }
        }
    }
}
