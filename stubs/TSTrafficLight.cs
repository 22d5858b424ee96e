// Stand-in for the traffic system asset: only the light type of its traffic lights, which the network messages carry.
using UnityEngine;

public class TSTrafficLight : MonoBehaviour
{
    public enum LightType
    {
        Red,
        Yellow,
        Green
    }
}
