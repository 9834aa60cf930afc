/*
 * Plain result holders for a wheel's ground-contact test and its slip velocity.
 */
using UnityEngine;

public class WheelCollisionResult
{
    public bool OnGround;
    public Vector3 GroundNormal;
    public Vector3 ForwardDirection;
}

public class WheelUpdateResult
{
    public Vector3 SlipVelocity;
}
