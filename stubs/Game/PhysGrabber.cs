/*
 * Stand-in for a player's grabber: the private layer mask of its grab pass, grab range, throw
 * strength, grab strength and the strength override it was last given; whether it holds something
 * and what, the object it is made to grab for a while, and the calls that make it grab or let go.
 */
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    LayerMask mask = -1;

    public float grabRange = 4f;
    public float throwStrength = 1f;
    public float grabStrength = 1f;

    public float grabStrengthOverride;
    public float grabStrengthOverrideTimer;

    public bool grabbed;
    PhysGrabObject grabbedPhysGrabObject;
    float overrideGrabTimer;
    PhysGrabObject overrideGrabTarget;

    void Awake() => instance = this;

    public void OverrideGrabStrength(float _strength, float _time)
    {
        grabStrengthOverride = _strength;
        grabStrengthOverrideTimer = _time;
    }

    // Grabs the target at once and keeps it for the given time.
    public void OverrideGrab(PhysGrabObject target, float time, bool grabRelease)
    {
        overrideGrabTarget = target;
        overrideGrabTimer = time;
        grabbed = true;
        grabbedPhysGrabObject = target;
    }

    public void OverrideAlwaysGrabbable(float time)
    {
    }

    public void ReleaseObject(int photonViewID)
    {
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}
