/*
 * Holds per-run player timing and trick state as plain fields; the last-input and last-event times
 * default to -1000, far before the game clock starts.
 */
using UnityEngine;

public class PlayerState
{
    public float LastGroundTouchAfterTrick = -1000;
    public float LockedUntil = 0;
    public float RunStartTime = 0;
    /// <summary>
    /// Recomputed from Time.time on every read.
    /// </summary>
    public float RunTime { get { return Time.time - RunStartTime; } }
    public float LastRunTime = 0;
    public float TrickMaxRotation = 0;
    public Matrix4x4 TrickBaseTransform;
    public bool AllowReverse = false;
    public float LastTechInput = -1000;
    public float LastJumpInput = -1000;
    public float LastSuccessfulTech = -1000;
    public bool SubmittedScore = false;
}
