/*
 * Carries a deformable surface's initial state: an id, a pixel count and a float array whose
 * element count is written before its values. Serialize and Deserialize use the same field order,
 * so a reader must consume the three ints before the floats.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace TellaDor.Services.Network.Messages
{
    public class DefSurfInitialStatusMessage : BaseNetMessage
    {
        public int                        id;
        public int                        pixelsLength;
        public int                        length;
        public float[]                    texture;


        public DefSurfInitialStatusMessage()
        {
        }

        public DefSurfInitialStatusMessage(int id, int pixelsLength, int length, float[] texture)
        {
            this.id = id;
            this.pixelsLength = pixelsLength;
            this.length = length;
            this.texture = texture;
        }

        public override void Deserialize(NetworkReader reader)
        {
            this.id = reader.ReadInt32();
            this.pixelsLength = reader.ReadInt32();
            this.length = reader.ReadInt32();
            long remainingBytes = (long)reader.Length - reader.Position;
            // Rejects a negative count or one whose floats need more bytes than remain. For
            // example, a count of 100 needs 400 bytes. Widening to long keeps count * 4 from
            // overflowing int.
            if (length < 0 || (long)length * sizeof(float) > remainingBytes)
            {
                throw new System.FormatException("Invalid texture length: " + length);
            }
            // Values are filled into a new array and only then assigned, so texture is replaced
            // only after every float has been read.
            float[] data = new float[length];
            
            for (int i = 0; i < length; ++i)
            {
                data[i] = reader.ReadSingle();
            }
            texture = data;
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(this.id);
            writer.Write(this.pixelsLength);
            writer.Write(length);
            // Writes exactly length floats from texture; pixelsLength travels as a value and does
            // not size the loop.
            for (int i=0; i < length; ++i)
            {
                writer.Write(texture[i]);
            }
        }
    }
}
