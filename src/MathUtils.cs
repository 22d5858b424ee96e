using System.Collections.Generic;
using UnityEngine;
using TellaDor.Services.DeformableTerrains;

/// <summary>
/// Math helpers shared by the deformable terrains and the vehicle dynamics.
/// </summary>
public static class MathUtils
{
    /// <summary>
    /// Sorts the list in place and leaves each value once.
    /// </summary>
    public static void RemoveDuplicatesAndSortList(List<int> list)
    {
        list.Sort();
        int last = 0;
        for (int i = 1; i < list.Count; ++i)
        {
            if (list[i] != list[last]) list[++last] = list[i];
        }
        if (list.Count > 0) list.RemoveRange(last + 1, list.Count - last - 1);
    }

    /// <summary>
    /// Gets the terrain sample at or below a world position and the fractions (0 to 1) of the way
    /// towards the next sample in x (k) and z (j).
    /// </summary>
    public static void GetBilinealInterpolationInfo(DeformableTerrain terrain, float x, float z, out int sampleX, out int sampleZ, out float k, out float j)
    {
        float localX = (x - terrain.transform.position.x) / terrain.SampleSizeX;
        float localZ = (z - terrain.transform.position.z) / terrain.SampleSizeZ;
        sampleX = Mathf.FloorToInt(localX);
        sampleZ = Mathf.FloorToInt(localZ);
        k = localX - sampleX;
        j = localZ - sampleZ;
    }

    /// <summary>
    /// Maps a value linearly from the range [inMin, inMax] to [outMin, outMax].
    /// </summary>
    public static float Scale(float value, float inMin, float inMax, float outMin, float outMax)
    {
        return outMin + (value - inMin) * (outMax - outMin) / (inMax - inMin);
    }
}
