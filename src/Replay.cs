using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// The forces Player records each physics step; each value is a slot in RigidbodyReplayFrame.
/// </summary>
public enum ForceType
{
    Acceleration,
    Braking,
    Slip,
    Tech,
    Downforce,
    Crouch,
    Jump,
    TiltForward,
}

/// <summary>
/// The state of one rigidbody after a physics step, with the forces applied to it during that
/// step; the forces live in the replay's arena, one Vector3 for each ForceType.
/// </summary>
public struct RigidbodyReplayFrame
{
    public const int kForceCount = (int)ForceType.TiltForward + 1;

    private Vector3 position;
    private Quaternion rotation;
    private Vector3 linearVelocity;
    private Vector3 angularVelocity;
    private nint forcesOffset;

    public int ForceCount { get { return kForceCount; } }
    public Vector3 Position { get { return position; } }

    public RigidbodyReplayFrame(ref MemoryArena memory)
    {
        this.forcesOffset = memory.AllocateArrayOffset<Vector3>(kForceCount);
    }

    public Vector3 GetForce(ForceType fType, ref MemoryArena memory)
    {
        return memory.GetAtOffset<Vector3>(forcesOffset, (int)fType);
    }

    public void SetForce(ForceType fType, ref MemoryArena memory, Vector3 force)
    {
        memory.GetAtOffset<Vector3>(forcesOffset, (int)fType) = force;
    }

    public void LoadFromRigidbody(Rigidbody rb)
    {
        position = rb.transform.position;
        rotation = rb.transform.rotation;
        linearVelocity = rb.linearVelocity;
        angularVelocity = rb.angularVelocity;
    }

    public void WriteToRigidbody(Rigidbody rb)
    {
        rb.transform.position = position;
        rb.transform.rotation = rotation;
        rb.linearVelocity = linearVelocity;
        rb.angularVelocity = angularVelocity;
    }
}

public struct ReplayFrame
{
    public RigidbodyReplayFrame Body;
    public RigidbodyReplayFrame FrontWheel;
    public RigidbodyReplayFrame BackWheel;
}

/// <summary>
/// Records one ReplayFrame per physics step into a fixed arena sized when constructed; frames are
/// returned by ref so what Player writes into them stays.
/// </summary>
public class Replay
{
    // The project's fixed timestep; Time cannot be read here, as Player builds its Replay in a
    // field initializer, before the engine runs.
    const float kStepDuration = 0.02f;

    public static Color[] ForceColors =
    {
        new Color(0.2f, 1.0f, 0.2f),
        new Color(1.0f, 0.2f, 0.2f),
        new Color(1.0f, 1.0f, 0.2f),
        new Color(0.2f, 1.0f, 1.0f),
        new Color(0.3f, 0.4f, 1.0f),
        new Color(1.0f, 0.3f, 1.0f),
        new Color(1.0f, 1.0f, 1.0f),
        new Color(1.0f, 0.6f, 0.1f),
    };

    public MemoryArena Memory;
    /// <summary>
    /// The frame being recorded, which is also the number of frames recorded before it.
    /// </summary>
    public int CurrentFrameIdx = 0;

    private int frameCount;
    private nint framesOffset;

    public Replay(int seconds)
    {
        frameCount = (int)Math.Round(seconds / kStepDuration);

        // 60 seconds are 3000 frames of 3 bodies, each with 8 forces of 12 bytes: about 1 MB.
        var framesSize = MemoryArena.Align(Marshal.SizeOf<ReplayFrame>() * frameCount, MemoryArena.Alignment);
        var forcesSize = MemoryArena.Align(Marshal.SizeOf<Vector3>() * RigidbodyReplayFrame.kForceCount, MemoryArena.Alignment);
        Memory = new MemoryArena(framesSize + 3 * frameCount * forcesSize);

        framesOffset = Memory.AllocateArrayOffset<ReplayFrame>(frameCount);
        for (int i = 0; i < frameCount; ++i)
        {
            ref var frame = ref GetFrameAt(i);
            frame.Body = new RigidbodyReplayFrame(ref Memory);
            frame.FrontWheel = new RigidbodyReplayFrame(ref Memory);
            frame.BackWheel = new RigidbodyReplayFrame(ref Memory);
        }
    }

    public ref ReplayFrame GetFrameAt(int idx)
    {
        return ref Memory.GetAtOffset<ReplayFrame>(framesOffset, idx);
    }

    public ref ReplayFrame GetCurrentFrame()
    {
        return ref GetFrameAt(CurrentFrameIdx);
    }

    public void Start()
    {
        CurrentFrameIdx = 0;
    }

    // Frames are reused after a restart or rewind, so forces not applied in this step must not
    // keep their old values.
    public void StartFrame()
    {
        ref var frame = ref GetCurrentFrame();
        for (int i = 0; i < RigidbodyReplayFrame.kForceCount; ++i)
        {
            frame.Body.SetForce((ForceType)i, ref Memory, Vector3.zero);
            frame.FrontWheel.SetForce((ForceType)i, ref Memory, Vector3.zero);
            frame.BackWheel.SetForce((ForceType)i, ref Memory, Vector3.zero);
        }
    }

    // Once the arena is full, the last frame is rewritten every step.
    public void NextFrame()
    {
        CurrentFrameIdx = Math.Min(CurrentFrameIdx + 1, frameCount - 1);
    }

    public void Dispose()
    {
        Memory.Dispose();
    }
}
