/*
 * Drives the game frame by frame through Session's typed commands ("hold", "release", "tap",
 * "click", "frames"). After each step it checks what the bike, the audio parameters, the camera,
 * the effects and the checkpoints report. The riding tests first restart the game through Session,
 * so each builds its own state from the main menu, and Player.instance and EffectsManager.Instance
 * are read between commands. Helpers turn common waits into one call: FramesUntil steps until a
 * condition holds, Flip plays a whole trick landing, and Enter fires a checkpoint trigger
 * directly. The last three tests call CamDrive, SyncedBuffer and GetRespawn without riding.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

public class RideTests
{
    /// <summary>
    /// Magnitude only, so a bike rolling backwards also reads as a positive speed; where direction
    /// matters the braking test takes a dot product with forward instead.
    /// </summary>
    static float Speed(Player p) => p.Body.linearVelocity.magnitude;

    /// <summary>
    /// RTPC values are read per game object, so this asks for the value posted on the bike body's
    /// object rather than a global one.
    /// </summary>
    static float Rtpc(AK.Wwise.RTPC rtpc, Player p) => rtpc.GetValue(p.Body.gameObject);

    /// <summary>
    /// Steps one frame at a time and checks done before each step, so a condition that already
    /// holds costs no frames. After max frames (600 by default) the final Assert.True fails the
    /// test instead of looping forever.
    /// </summary>
    static void FramesUntil(System.Func<bool> done, int max = 600)
    {
        for (int i = 0; i < max && !done(); i++)
        {
            Session.Run("frames 1");
        }
        Assert.True(done());
    }

    // A collider entering a checkpoint's trigger, as the physics step reports it.
    static void Enter(Checkpoint checkpoint, Collider other)
    {
        // Reflection calls the non-public OnTriggerEnter of the checkpoint's TriggerRelay. This
        // lets a test choose exactly which collider enters and when, without steering the bike
        // into the volume.
        typeof(TriggerRelay).GetMethod("OnTriggerEnter", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(checkpoint.Trigger, new object[] { other });
    }

    // A jump with TiltForward held past 90 degrees, played until the trick landing.
    static Player Flip()
    {
        // Sixty frames of throttle build speed, and the two-frame jump press plus three frames get
        // the bike off the ground. Then 22 frames of TiltForward rotate it past 90 degrees, with
        // Accel held throughout.
        var p = Session.StartLevel();
        Session.Run("hold Accel 1", "frames 60", "hold Jump 1", "frames 2", "release Jump", "frames 3");
        Session.Run("hold TiltForward 1", "frames 22", "release TiltForward");
        // LastGroundTouchAfterTrick starts negative, as the plain jump test checks, so a positive
        // value means this landing counted as a trick.
        FramesUntil(() => p.State.LastGroundTouchAfterTrick > 0);
        return p;
    }

    [Fact]
    public void PlayLoadsLevelAndHoldsBikeForLockDuration()
    {
        // Accel is held before Play is clicked, so the hold below is shown to keep the bike still
        // even with the throttle already down.
        Session.Start();
        Session.Run("click Play", "hold Accel 1");
        FramesUntil(() => Player.instance != null);
        var p = Player.instance;
        // Checked on the first frame Player.instance exists, so the lock must begin on the same
        // frame the player appears.
        Assert.Equal(Time.time + p.LockDuration, p.State.LockedUntil, 0.001f);
        var start = p.Body.transform.position;
        // Stopping 0.02 s short of LockedUntil keeps every asserted frame inside the lock, so a
        // frame that straddles the release is not required to be kinematic.
        while (Time.time < p.State.LockedUntil - 0.02f)
        {
            Session.Run("frames 1");
            Assert.True(p.Body.isKinematic);
            Assert.Equal(start, p.Body.transform.position);
        }
        Session.Run("frames 30");
        Assert.True(GlobalUI.IsSceneLoaded(Scenes.Level));
        Assert.False(GlobalUI.IsSceneLoaded(Scenes.MainMenu));
        Assert.False(p.Body.isKinematic);
        // Moving 0.5 units along z within 30 frames shows that the throttle held since the menu
        // takes effect as soon as the lock ends.
        Assert.True(p.Body.transform.position.z > start.z + 0.5f);
    }

    [Fact]
    public void AccelDrivesWithEngineAudioThroughGearsAndTurnSteers()
    {
        var p = Session.StartLevel();
        Session.Run("hold Accel 1");
        var gears = new HashSet<int>();
        for (int i = 0; i < 200; i++)
        {
            Session.Run("frames 1");
            var speed = Rtpc(p.SpeedRTCP, p);
            // The gear is the index of the first threshold in Gears above the speed parameter. If
            // speed passed the last threshold, FindIndex would return -1 and the indexing below
            // would throw, so this run also requires speed to stay under the top gear.
            int gear = System.Array.FindIndex(p.Gears, g => speed < g);
            gears.Add(gear);
            // RPM maps speed within the current gear's top onto 20 to 100. For example, speed 5
            // with a threshold of 10 gives (5 / 10 * 0.8 + 0.2) * 100 = 60.
            Assert.Equal(Mathf.Clamp((speed / p.Gears[gear] * 0.8f + 0.2f) * 100, 0, 100), Rtpc(p.RpmRTCP, p), 0.01f);
        }
        // SetEquals demands that all three gears are reached within 200 frames and that no other
        // index appears.
        Assert.True(gears.SetEquals(new[] { 0, 1, 2 }));
        Assert.True(p.Body.linearVelocity.z > 15);
        Assert.Equal(Speed(p), Rtpc(p.SpeedRTCP, p), 0.5f);
        Assert.Equal(100, Rtpc(p.AccelRTCP, p));

        Session.Run("hold Turn 1", "frames 30");
        // Accel is still held, so after 30 frames of Turn the bike must point toward +x and have
        // drifted at least 0.2 that way.
        Assert.True(p.Body.transform.forward.x > 0.1f && p.Body.transform.position.x > 0.2f);
    }

    [Fact]
    public void BrakingSlowsWithBrakingForceThenReversesOnceStopped()
    {
        var p = Session.StartLevel();
        // At speed, Accel -1 acts as the brake; the same input becomes reverse only once the bike
        // has stopped.
        Session.Run("hold Accel 1", "frames 120", "hold Accel -1");
        var before = Speed(p);
        Session.Run("frames 15");
        // BrakingForce against the velocity takes 2.5 off; AccelerationForce backwards would take half.
        Assert.True(before - Speed(p) > 2f);
        // While the bike still moves forward, reverse stays off, the brake parameter reads full
        // and the throttle parameter reads zero.
        Assert.False(p.State.AllowReverse);
        Assert.Equal(100, Rtpc(p.BrakingRTCP, p));
        Assert.Equal(0, Rtpc(p.AccelRTCP, p));
        // The dot product with forward gives signed speed along the bike, so below -2 it is truly
        // rolling backwards; up to 300 frames are allowed for the stop and the reverse.
        FramesUntil(() => Vector3.Dot(p.Body.linearVelocity, p.Body.transform.forward) < -2f, 300);
        Assert.True(p.State.AllowReverse);
    }

    [Fact]
    public void JumpLiftsAndLandsDustOnlyOnGroundTechCrouchesInAir()
    {
        var p = Session.StartLevel();
        var dust = EffectsManager.Instance.RearWheelParticles;
        // Rear-wheel dust is on while the bike stands on the ground at level start.
        Assert.True(dust.emission.enabled);
        int Airtime(bool crouch)
        {
            // Presses Jump for two frames and waits up to ten frames for take-off. Two more frames
            // follow so the bike is clearly airborne before the air checks.
            Session.Run("hold Jump 1", "frames 2", "release Jump");
            FramesUntil(() => !p.IsOnGround, 10);
            Session.Run("frames 2");
            Assert.False(p.IsOnGround);
            Assert.False(dust.emission.enabled);
            Assert.Equal(0, Rtpc(p.OnGroundRTCP, p));
            // Holding Tech in the air crouches; the comparison below needs the same jump done with
            // and without it.
            Session.Run(crouch ? "hold Tech 1" : "release Tech");
            // Starts at 2 to count the two airborne frames already run, then counts each further
            // frame until IsOnGround, capped at 300.
            int frames = 2;
            for (; frames < 300 && !p.IsOnGround; frames++)
            {
                Session.Run("frames 1");
            }
            // Sixty frames after landing let the bike settle, so the rest height of 0.9 and
            // rear-wheel contact are checked on a still bike rather than mid-bounce.
            Session.Run("release Tech", "frames 60");
            Assert.True(p.IsRearOnGround && dust.emission.enabled);
            Assert.Equal(100, Rtpc(p.OnGroundRTCP, p));
            Assert.Equal(0.9f, p.Body.transform.position.y, 0.05f);
            return frames;
        }
        int plain = Airtime(false);
        Assert.True(plain > 20);
        // A plain jump is not a trick, so no trick landing time is stamped.
        Assert.True(p.State.LastGroundTouchAfterTrick < 0);
        // Crouching shortens the air time: if the plain jump took 30 frames, the crouched one must
        // land in under 24.
        Assert.True(Airtime(true) < plain * 0.8f);

        // TiltSideways held in the air rolls the bike along AirTurnCurve from when it is first held.
        Session.Run("hold Jump 1", "frames 2", "release Jump", "frames 4");
        // Taken four frames after release, once airborne, as the reference orientation for the
        // roll.
        var up = p.Body.transform.up;
        Session.Run("hold TiltSideways 1", "frames 6");
        var early = Vector3.Angle(up, p.Body.transform.up);
        Session.Run("frames 12");
        Assert.False(p.IsOnGround);
        // Under 2 degrees after six frames but over 4 after eighteen shows the roll builds
        // gradually rather than snapping on.
        Assert.True(early < 2 && Vector3.Angle(up, p.Body.transform.up) > 4);
    }

    [Fact]
    public void TechWithinGraceAfterTrickLandingOnlyGivesTech()
    {
        // Thirty frames after the trick landing is outside the grace window, so this tap gives no
        // tech at all.
        var p = Flip();
        Session.Run("frames 30", "tap Tech");
        Assert.False(p.TechParticles.isPlaying);
        Assert.True(p.State.LastSuccessfulTech < 0);

        // Flip restarts the level, so this second attempt begins with LastSuccessfulTech unset
        // again.
        p = Flip();
        // Tapped on the landing frame itself, inside the window, the tech fires and its time is
        // stamped as now.
        Session.Run("tap Tech");
        Assert.True(p.TechParticles.isPlaying);
        Assert.Equal(Time.time, p.State.LastSuccessfulTech, 0.02f);
    }

    [Fact]
    public void CameraLooksFromHeadToBikeAsHoldEndsAndFollows()
    {
        Session.Start();
        Session.Run("click Play");
        FramesUntil(() => Player.instance != null);
        var p = Player.instance;
        var cam = p.Cam.transform;
        // Lerp clamps its factor to 0..1, where 0 aims at LookTargetBike and 1 at LookTargetHead.
        // The remaining lock time in seconds is used directly as that factor.
        Vector3 LookAt(float factor) => (Vector3.Lerp(p.LookTargetBike.position, p.LookTargetHead.position, factor) - cam.position).normalized;
        Session.Run("frames 6");
        // Six frames into the lock more than 0.3 s remain, so the camera still leans clearly
        // toward the head.
        float factor = p.State.LockedUntil - Time.time;
        Assert.True(factor > 0.3f);
        Assert.True(Vector3.Distance(LookAt(factor), cam.forward) < 1e-3f);
        // The 0.03 gap shows the camera is not already aimed at the bike alone, so the match above
        // really comes from the blend.
        Assert.True(Vector3.Distance(LookAt(0), cam.forward) > 0.03f);

        // The thirty frames let the lock run out before throttle is applied, then 120 frames of
        // riding follow.
        Session.Run("frames 30", "hold Accel 1", "frames 120");
        Assert.True(Vector3.Distance(LookAt(0), cam.forward) < 1e-3f);
        var behind = p.Body.transform.position.z - cam.position.z;
        // The camera trails the bike by 3 to 8 units on z and has itself moved past z 2, so it
        // follows rather than staying at the start.
        Assert.True(behind > 3 && behind < 8 && cam.position.z > 2);
        Assert.True(Vector3.Angle(cam.forward, p.Body.transform.position - cam.position) < 15);
    }

    [Fact]
    public void SpeedWidensFovAndMovesFocusUnlessCameraLocked()
    {
        var p = Session.StartLevel();
        var effects = EffectsManager.Instance;
        // TryGet pulls the DepthOfField override from the URP volume profile; the test fails here
        // if the profile has none.
        Assert.True(effects.Effects.profile.TryGet(out DepthOfField dof));
        Assert.Equal(60, p.Cam.fieldOfView, 0.5f);
        Session.Run("hold Accel 1", "frames 120");
        var speed = Speed(p);
        Assert.True(speed > 8);
        Assert.Equal(effects.SpeedXFOV.Evaluate(speed), p.Cam.fieldOfView, 0.01f);
        // Focus sits beyond the bike by a fifth of the speed: at 5 units from the camera and speed
        // 10 it is 7.
        Assert.Equal(Vector3.Distance(p.Cam.transform.position, p.Body.transform.position) + speed / 5, dof.focusDistance.value, 0.01f);
        Assert.Equal(effects.SpeedXFocalLength.Evaluate(speed), dof.focalLength.value, 0.01f);

        // Accel is still held, so the lock alone must return the field of view to its speed-zero
        // value within two frames.
        p.CameraLock = true;
        Session.Run("frames 2");
        Assert.Equal(effects.SpeedXFOV.Evaluate(0), p.Cam.fieldOfView);
    }

    [Fact]
    public void FlagsWaveBySidePassedOnceUntilLeft()
    {
        var p = Session.StartLevel();
        // Flags is a private list of wrappers whose public Effect field holds the FlagsEffect, so
        // both are reached by reflection.
        var wrappers = (IList)typeof(EffectsManager).GetField("Flags", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(EffectsManager.Instance);
        var flags = wrappers.Cast<object>().Select(w => (FlagsEffect)w.GetType().GetField("Effect").GetValue(w)).ToArray();
        // Single throws unless exactly one flag stands on each side of x = 0.
        var right = flags.Single(f => f.transform.position.x > 0);
        var left = flags.Single(f => f.transform.position.x < 0);
        // Local y to world -x: the bike passes the right flag on its +y side, the left on its -y side.
        foreach (var flag in flags)
        {
            flag.transform.rotation = Quaternion.Euler(0, 0, 90);
        }
        Session.Run("hold Accel 1");
        FramesUntil(() => right.Anim.GetBool("WaveBackward"));
        // The wave must start when the bike is within speed + 1 units of the flag, roughly a
        // second of travel, not long before.
        Assert.True(Vector3.Distance(right.transform.position, p.Body.transform.position) < Speed(p) + 1);
        Assert.False(right.Anim.GetBool("WaveForward"));
        // A fresh Animator has no parameters set, so a true WaveBackward after this could only
        // come from a second trigger during the same pass.
        right.Anim = right.gameObject.AddComponent<Animator>();
        Session.Run("frames 10");
        Assert.False(right.Anim.GetBool("WaveBackward"));

        Session.Run("hold Accel -1");
        FramesUntil(() => Speed(p) < 1);
        // After stopping and riding on, the right flag waves backward again within 120 frames,
        // while the left flag, passed on its -y side, waves forward only.
        Session.Run("hold Accel 1");
        FramesUntil(() => right.Anim.GetBool("WaveBackward"), 120);
        FramesUntil(() => left.Anim.GetBool("WaveForward"));
        Assert.False(left.Anim.GetBool("WaveBackward"));
    }

    [Fact]
    public void RidingStraightFinishesNorthRecordsTimeAndBrakes()
    {
        var p = Session.StartLevel();
        var level = p.CurrentLevel;
        Session.Run("hold Accel 1");
        // Riding straight reaches North, so East's finish must stay untouched.
        FramesUntil(() => level.IsCompleted);
        Assert.Equal("North", level.LastCheckpointGroup.Name);
        Assert.False(level.CheckpointGroups[1].Finish.IsCompleted);
        // The run time is the completion time minus the run's start stamp, within 0.02 s.
        Assert.Equal(level.CompletionTime - p.State.RunStartTime, p.State.LastRunTime, 0.02f);
        Assert.True(p.State.LastRunTime > 2);
        var speed = Speed(p);
        // Accel stays held, yet speed drops by more than 3 in 30 frames, so the finish applies its
        // own braking.
        Session.Run("frames 30");
        Assert.True(Speed(p) < speed - 3);
    }

    [Fact]
    public void CheckpointHitTimesLockWhichGroupAndReset()
    {
        var p = Session.StartLevel();
        var level = p.CurrentLevel;
        var north = level.CheckpointGroups[0].Finish;
        var east = level.CheckpointGroups[1].Finish;
        var bike = p.Body.GetComponent<Collider>();

        // A checkpoint's own collider entering it is ignored, and a locked checkpoint ignores even
        // the bike.
        Enter(north, north.GetComponent<Collider>());
        east.IsLocked = true;
        Enter(east, bike);
        Session.Run("frames 1");
        Assert.False(north.IsCompleted || east.IsCompleted || level.IsCompleted);
        // A value of 0 means never hit, so the locked checkpoint stamped no time at all.
        Assert.Equal(0, east.FirstHitTime);

        float first = Time.time;
        Enter(north, bike);
        Session.Run("frames 20");
        // The front wheel counts as a hit too: it moves LastHitTime, while FirstHitTime keeps the
        // time of the first entry.
        Enter(north, p.FrontWheel.GetComponent<Collider>());
        Assert.Equal(first, north.FirstHitTime);
        Assert.Equal(Time.time, north.LastHitTime);
        Session.Run("frames 1");
        // Completion shows one frame after the hit, and CompletionTime comes from the first hit,
        // not the later one.
        Assert.True(level.IsCompleted);
        Assert.Equal(first, level.CompletionTime);
        Assert.Same(level.CheckpointGroups[0], level.LastCheckpointGroup);

        east.IsLocked = false;
        Session.Run("frames 20");
        // Once unlocked, a later hit on East replaces LastCheckpointGroup even though the level is
        // already completed.
        Enter(east, bike);
        Session.Run("frames 1");
        Assert.Same(level.CheckpointGroups[1], level.LastCheckpointGroup);

        // ResetRun clears completion on the level and on both finishes within one frame.
        p.ResetRun();
        Session.Run("frames 1");
        Assert.False(level.IsCompleted || north.IsCompleted || east.IsCompleted);
    }

    [Fact]
    public void PrevCheckpointReturnsToStartAndResetStartsNewAttempt()
    {
        var p = Session.StartLevel();
        var start = p.Body.transform.position;
        // Accel is released before PrevCheckpoint, so no throttle pushes the bike away after it
        // returns to the start.
        Session.Run("hold Accel 1", "frames 60", "release Accel", "tap PrevCheckpoint", "frames 2");
        Assert.True(Vector3.Distance(start, p.Body.transform.position) < 0.05f);
        Assert.True(Speed(p) < 0.5f);
        // Going back to a checkpoint does not count as a new attempt.
        Assert.Equal(0, p.attemptCounter);

        Session.Run("hold Accel 1", "frames 60", "tap Reset");
        // Reset counts the attempt immediately, before any frame runs, and starts a new lock.
        Assert.Equal(1, p.attemptCounter);
        Assert.True(p.State.LockedUntil > Time.time);
        Session.Run("frames 2");
        // Two frames in, the bike is again held kinematic at the start.
        Assert.True(p.Body.isKinematic);
        Assert.True(Vector3.Distance(start, p.Body.transform.position) < 0.05f);
    }

    [Fact]
    public void CamDriveStateEnterSetsStateOne()
    {
        var animator = new GameObject("Cam").AddComponent<Animator>();
        // Called directly with a default AnimatorStateInfo and layer 0, on an animator that has no
        // controller.
        new CamDrive().OnStateEnter(animator, default, 0);
        Assert.Equal(1, animator.GetInteger("State"));
    }

    [Fact]
    public void SyncedBufferUploadCopiesTheFirstElements()
    {
        // The buffer holds 4, but Upload(3) copies only the first three CPU elements, so the
        // fourth GPU slot reads back as 0.
        var buffer = new SyncedBuffer<int>(4);
        buffer.cpuBuffer = new[] { 1, 2, 3, 4 };
        buffer.Upload(3);
        var read = new int[4];
        buffer.gpuBuffer.GetData(read);
        Assert.Equal(new[] { 1, 2, 3, 0 }, read);
    }

    [Fact]
    public void GetRespawnGivesFloorInsideElseOwnPosition()
    {
        var north = Session.StartLevel().CurrentLevel.CheckpointGroups[0].Finish;
        // At level start the respawn for North is at (0, 0, 60); once the checkpoint is raised 50
        // units, the returned position is exactly its own.
        Assert.True(Vector3.Distance(new Vector3(0, 0, 60), north.GetRespawn().Position) < 1e-3f);
        north.transform.position = new Vector3(0, 50, 60);
        Assert.Equal(new Vector3(0, 50, 60), north.GetRespawn().Position);
    }
}
