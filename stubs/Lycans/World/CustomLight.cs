// Stand-in for the game's CustomLight: a scene light whose intensity the LightingManager sets itself (up to
// maxIntensity) as day turns to night.
using UnityEngine;

public partial class CustomLight : MonoBehaviour
{
    public Light lightComponent;
    public float maxIntensity = 1f;

    private void Awake()
    {
        if (lightComponent == null) lightComponent = GetComponent<Light>();
    }
}
