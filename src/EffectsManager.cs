/*
 * Drives speed-dependent visuals from the player's rigidbody speed, reading each value off an
 * animation curve: rear-wheel particle speed, arc and emission, depth of field, and camera field
 * of view. Flags register through the static Instance. Update plays a flag's wave once when the
 * player's horizontal distance to it falls within the current speed value, and re-arms it when the
 * player moves out of that range. Volume overrides are fetched in Start, so LateUpdate needs a
 * depth of field override in the profile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Pairs a registered flag with a latch, so its animation fires once per approach rather than every
/// frame.
/// </summary>
class FlagsEffectWrapper
{
    public FlagsEffect Effect;
    public bool IsTriggered;
}

public class EffectsManager : MonoBehaviour
{
    /// <summary>
    /// Awake sets this to the newest instance; OnDestroy clears it only if it still points at this
    /// one.
    /// </summary>
    public static EffectsManager Instance;
    public Player PlayerCtrl;
    public Camera[] Cams;
    public UnityEngine.Rendering.Volume Effects;
    public ParticleSystem RearWheelParticles;
    public AnimationCurve SpeedXFocalLength;
    public AnimationCurve SpeedXFOV;
    public AnimationCurve SpeedXParticleSpeed;
    public AnimationCurve SpeedXParticleAngle;
    private DepthOfField dof;
    private ChromaticAberration chroma;
    private MotionBlur blur;
    private Bloom bloom;

    private List<FlagsEffectWrapper> Flags = new List<FlagsEffectWrapper>();

    void Awake()
    {
        if(Instance != null)
        {
            Debug.LogError("Multiple EffectsManager instances!!");
        }
        Instance = this;
    }
    private void OnDestroy()
    {
        if(Instance == null)
        {
            Debug.LogError("Order of operations issue!");
            return;
        }
        if(Instance == this)
        {
            Instance = null;
        }
    }

    void Start()
    {
        // TryGet leaves the field null when the profile has no such override.
        Effects.profile.TryGet<DepthOfField>(out dof);
        Effects.profile.TryGet<ChromaticAberration>(out chroma);
        Effects.profile.TryGet<MotionBlur>(out blur);
        Effects.profile.TryGet<Bloom>(out bloom);
    }

    void Update()
    {
        var speed = PlayerCtrl.Body.linearVelocity.magnitude;

        var emit = RearWheelParticles.emission;
        var shape = RearWheelParticles.shape;
        var vel = RearWheelParticles.velocityOverLifetime;
        // Particle module structs write through to the system, so assigning to these local copies
        // changes the live particles.
        vel.y = SpeedXParticleSpeed.Evaluate(speed);
        emit.enabled = PlayerCtrl.IsRearOnGround;
        shape.arc = SpeedXParticleAngle.Evaluate(speed);

        foreach (var flag in Flags)
        {
            var flagPos = new Vector2(flag.Effect.transform.position.x, flag.Effect.transform.position.z);
            var pos = new Vector2(PlayerCtrl.Body.transform.position.x, PlayerCtrl.Body.transform.position.z);
            var distance = Vector2.Distance(flagPos, pos);

            // The trigger radius is the speed value itself. At speed 20, a flag fires once the
            // player is within 20 units on the XZ plane, and it re-arms only when the distance
            // exceeds 20 again.
            if(distance <= speed && !flag.IsTriggered)
            {
                flag.IsTriggered = true;
                // A negative local y of the player in the flag's space picks the Forward wave;
                // otherwise Backward.
                var frontSide = flag.Effect.transform.InverseTransformPoint(PlayerCtrl.Body.transform.position).y < 0;
                flag.Effect.TriggerEffect(frontSide ? FlagAnimation.Forward : FlagAnimation.Backward);
            }
            else if (distance > speed)
            {
                flag.IsTriggered = false;
            }
        }
    }

    void LateUpdate()
    {
        var speed = PlayerCtrl.Body.linearVelocity.magnitude;

        // Focus is the camera-to-body distance plus a fifth of the speed: 6 units away at speed 10
        // gives 8.
        dof.focusDistance.value = Vector3.Distance(PlayerCtrl.Cam.transform.position, PlayerCtrl.Body.transform.position) + speed / 5;
        dof.focalLength.value = SpeedXFocalLength.Evaluate(speed);
        foreach(var cam in Cams)
        {
            // With the camera locked, every camera uses the curve's value at zero speed.
            if (PlayerCtrl.CameraLock)
            {
                cam.fieldOfView = SpeedXFOV.Evaluate(0);
            }
            else
            {
                cam.fieldOfView = SpeedXFOV.Evaluate(speed);
            }
        }
    }

    public void RegisterFlagsEffect(FlagsEffect effect)
    {
        var wrapper = new FlagsEffectWrapper();
        wrapper.Effect = effect;
        wrapper.IsTriggered = false;
        Flags.Add(wrapper);
    }

    public void UnregisterFlagsEffect(FlagsEffect effect)
    {
        // Removes every wrapper for this effect, so repeated registrations are all cleared.
        Flags.RemoveAll(f => f.Effect == effect);
    }
}
