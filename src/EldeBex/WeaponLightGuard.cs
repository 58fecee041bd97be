/*
 * Keeps every Light under this object, inactive ones included, switched off: once on enable, then
 * at most every quarter second of unscaled time.
 */
using UnityEngine;

namespace EldeBex;

public sealed class WeaponLightGuard : MonoBehaviour
{
    float next;

    void OnEnable()
    {
        next = 0;
        Suppress();
    }

    void LateUpdate()
    {
        if (Time.realtimeSinceStartup < next) return;
        next = Time.realtimeSinceStartup + .25f;
        Suppress();
    }

    void Suppress()
    {
        foreach (Light light in GetComponentsInChildren<Light>(true)) light.enabled = false;
    }
}
