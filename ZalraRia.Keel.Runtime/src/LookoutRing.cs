/*
 * Draws an expanding circle of 64 line points at a world position and destroys itself after
 * LookoutRules.RingSeconds. Each frame, the ring's age as a fraction of that time goes to
 * LookoutRules.RingRadius, which gives the current radius.
 */
using UnityEngine;
using ZalraRia.Keel.Sailing;

namespace ZalraRia.Keel.Runtime;

/// <summary>The Lookout pulse's ring: a line circle at the origin that grows to the radius and then goes.</summary>
internal sealed class LookoutRing : MonoBehaviour
{
    const int Points = 64;
    LineRenderer line;
    float radius;
    float age;

    public static void Draw(Vector3 origin, float radius)
    {
        var ring = new GameObject("keel_lookout_ring").AddComponent<LookoutRing>();
        ring.transform.position = origin;
        ring.radius = radius;
        ring.line = ring.gameObject.AddComponent<LineRenderer>();
        ring.line.loop = true;
        ring.line.useWorldSpace = false;
        // Local space and loop let Shape place the points around the object's own origin and close
        // the circle.
        ring.line.positionCount = Points;
        ring.line.widthMultiplier = 0.3f;
        ring.Shape();
    }

    void Update()
    {
        age += Time.deltaTime;
        // At the full duration the object is destroyed instead of being shaped one more time.
        if (age >= LookoutRules.RingSeconds)
        {
            Destroy(gameObject);
            return;
        }
        Shape();
    }

    void Shape()
    {
        var now = LookoutRules.RingRadius(age / LookoutRules.RingSeconds, radius);
        for (var i = 0; i < Points; i++)
        {
            var angle = i * Mathf.PI * 2f / Points;
            // Every point sits 0.5 units above the origin, spaced evenly in angle around the
            // circle.
            line.SetPosition(i, new Vector3(Mathf.Cos(angle) * now, 0.5f, Mathf.Sin(angle) * now));
        }
    }
}
