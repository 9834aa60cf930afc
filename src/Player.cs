/*
 * Drives a physics-based bike built from a body rigidbody and two wheel rigidbodies, and also runs
 * its camera, audio parameters, end-of-level screens, leaderboard and a frame-by-frame replay
 * recorder. Start captures the spawn pose and the wheel offsets, wires up the leaderboard buttons
 * and begins the first run through ResetRun. Update handles the reset and debug keys, the run
 * timer and the UI, and reads gameplay input only while the bike is not locked and the menu is
 * closed. Update passes requests to FixedUpdate through NextRespawnPos and shouldJump. FixedUpdate
 * raycasts around each wheel and applies every force through TrackedForce, which also writes it
 * into the current replay frame. At the end of each step, FixedUpdate either records the rigidbody
 * states or plays back a stored frame, and LateUpdate then moves the camera.
 */
using Clay_cs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using AK.Wwise;
using System.Runtime.CompilerServices;

/// <summary>
/// Identifiers passed to StormInput. Accel is read as a signed axis: positive values drive and
/// negative values brake.
/// </summary>
public enum InputName
{
    Accel,
    Tech,
    Jump,
    Turn,
    Reset,
    TiltForward,
    TiltSideways,
    NextCheckpoint,
    PrevCheckpoint,
    Menu,
}

public class Player : MonoBehaviour
{
    /// <summary>
    /// Start assigns this and OnDestroy clears it. A second Player logs an error but still replaces
    /// the reference.
    /// </summary>
    public static Player instance;

    /// <summary>
    /// Replay mode begins half of this duration after the level is completed. With the default of 2
    /// s and completion at t=10, replay starts once t is past 11.
    /// </summary>
    public float LevelEndFadeDuration = 2f;
    /// <summary>
    /// The delay after completion before the leaderboard appears, and the length of each end-text
    /// fade window in UpdateUI.
    /// </summary>
    public float LevelEndTextDuration = 6f;
    public float CamSpeed = 5f;
    public Vector3 CameraBaseOffset = Vector3.zero;

    /// <summary>
    /// The number of rays fanned around each wheel's axle every physics step. With 16, there is one
    /// ray every 22.5 degrees. At zero the fan is skipped and only the fallback downward ray is
    /// cast.
    /// </summary>
    public int WheelRaycastResolution = 16;

    [Header("Gameplay")]
    public float AccelerationForce = 1f;
    public float BrakingForce = 3f;
    /// <summary>
    /// The fraction of acceleration sent to the front wheel, with the rest going to the rear. At
    /// 0.3, the front gets 30% and the rear 70%. FrontBreakDistribution splits braking the same
    /// way.
    /// </summary>
    public float FrontAccelDistribution = 0.3f;
    public float FrontBreakDistribution = 0.3f;
    public Level CurrentLevel;
    public float WheelSize = 0.5f;
    public float UprightStrength = 1f;
    public float TurnRate = 0.25f;
    public float SlipDrag = 1f;
    /// <summary>
    /// HandleWheel clamps the magnitude of each wheel's sideways slip velocity to this value before
    /// drag is applied.
    /// </summary>
    public float SlipDragLimit = 30f;
    /// <summary>
    /// An extra multiplier on the slip drag for the rear wheel only.
    /// </summary>
    public float RearDragRatio = 1.5f;
    public float TiltForwardForce = 70f;
    public float TiltSidewaysForce = 70f;
    public float FlyAlignForce = 300f;
    public float GroundEffectStrength = 1f;
    public float JumpCrouchForce = 100f;
    public float JumpForce = 500f;
    /// <summary>
    /// After ResetRun, physics stays frozen for this many seconds, and the run timer starts when
    /// the freeze ends.
    /// </summary>
    public float LockDuration = 0.5f;

    [Header("Tech")]
    public float TechGraceTime = 0.2f;
    /// <summary>
    /// For this long after landing from a trick, TechBoostStrength is added to the acceleration
    /// input.
    /// </summary>
    public float TechBoostDuration = 0.2f;
    /// <summary>
    /// For this long after a successful tech, the body is pushed along its own down axis while its
    /// nose is not pointing steeply up.
    /// </summary>
    public float TechDownDuration = 2f;
    public float TechBoostStrength = 200f;

    public bool IsFrontOnGround { get { return isFrontOnGround; } }
    public bool IsRearOnGround { get { return isRearOnGround; } }

    /// <summary>
    /// True while debug replay is toggled on, or once half the fade has passed after the level is
    /// completed.
    /// </summary>
    public bool IsInReplayMode { get { return WantDebugReplayMode || (CurrentLevel.IsCompleted && Time.time > CurrentLevel.CompletionTime + LevelEndFadeDuration / 2); } }

    public bool IsCameraLocked { get { return CameraLock || IsLocked; } }
    public bool IsOnGround { get { return isFrontOnGround || isRearOnGround; } }
    public bool IsMenuOpen { get { return GlobalUI.instance != null && GlobalUI.instance.gameMenuState == GameMenuState.Paused; } }
    /// <summary>
    /// Locked during the start freeze (unless the level is already completed) and throughout replay
    /// mode. While locked, the rigidbodies are kinematic, the joints are detached and input is
    /// ignored.
    /// </summary>
    public bool IsLocked { get { return (Time.time < State.LockedUntil && !CurrentLevel.IsCompleted) || IsInReplayMode; } }

    [Header("UI")]
    public UIDocument Leaderboard;
    public UIDocument EndGameDocument;
    public AnimationCurve TextOpacityFadeCurve;
    public AnimationCurve TextLocationFadeCurve;
    public AnimationCurve BlackFadeCurve;
    public Font TestFont;

    [Header("Camera")]
    public Camera Cam;
    public Transform LookTargetHead;
    public Transform LookTargetBike;

    [Header("Physics")]
    public Rigidbody FrontWheel;
    public Rigidbody BackWheel;
    public Rigidbody Body;
    public ConfigurableJoint FrontJoint;
    public ConfigurableJoint BackJoint;
    public LayerMask GroundLayers;
    public AnimationCurve SpeedXTurnAngle;
    public AnimationCurve GroundCrouchCurve;
    public AnimationCurve SpeedXJumpStrength;
    public AnimationCurve AirTurnCurve;
    public ParticleSystem TechParticles;
    public ParticleSystem FlipParticles;

    [Header("Input")]
    public UnityEngine.InputSystem.InputActionAsset InputSettings;
    /// <summary>
    /// UpdateUI enables exactly one of these two action maps each frame, depending on whether the
    /// level is completed.
    /// </summary>
    public string GameplayActionMapName;
    public string LeaderboardActionMapName;

    /// <summary>
    /// Captured from the body's scene placement in Start. Respawns and the PrevCheckpoint input
    /// return here.
    /// </summary>
    private Vector3 ResetPos = Vector3.zero;
    private Quaternion ResetRot = Quaternion.identity;

    /// <summary>
    /// The wheel positions in the body's local space, so RespawnPlayer can put the wheels back
    /// where they started relative to the body.
    /// </summary>
    private Vector3 FrontWheelOffsetPos = Vector3.zero;
    private Vector3 RearWheelOffsetPos = Vector3.zero;

    private Quaternion FrontWheelVisInitialRotation = Quaternion.identity;

    /// <summary>
    /// A yaw rotation built from the turn input in UpdateInput. It steers the front wheel's drive
    /// direction and its visual.
    /// </summary>
    private Quaternion ForwardAimDirection = Quaternion.identity;

    public string DebugText = "";

    /// <summary>
    /// ResetRun increments this. Start sets it back to 0 after its own ResetRun call, so the first
    /// run counts as zero.
    /// </summary>
    [System.NonSerialized]
    public int attemptCounter = 0;

    [Header("Audio")]
    public float[] Gears;
    public RTPC SpeedRTCP;
    public RTPC AccelRTCP;
    public RTPC BrakingRTCP;
    public RTPC SlideRTCP;
    public RTPC OnGroundRTCP;
    public RTPC RpmRTCP;
    public AK.Wwise.Event GameplayMusicStart;
    public AK.Wwise.Event GameplayMusicStop;

    [Header("Animation")]
    public GameObject FrontWheelVisualization;
    public GameObject BackWheelVisualization;
    public Animator CharacterAnimator;
    public Animator CamAnimator;
    public TailAnimator TailAnim;

    [Header("Debug")]
    public bool CameraLock = false;  

    /// <summary>
    /// Sets the same RTPC value on the body and on both wheels, so audio on each object receives
    /// it.
    /// </summary>
    void SendRTCPToAll(RTPC rtcp, float val)
    {
        rtcp.SetValue(Body.gameObject, val);
        rtcp.SetValue(FrontWheel.gameObject, val);
        rtcp.SetValue(BackWheel.gameObject, val);
    }

    /// <summary>
    /// Casts rays of length wheelSize in a full circle around the wheel's axle, starting from the
    /// wheel's own down direction. It averages the ground normal and the along-ground forward over
    /// all hits.
    /// </summary>
    WheelCollisionResult WheelRaycast(Transform wheelTransform, float wheelSize)
    {
        var result = new WheelCollisionResult();
        int validCount = 0;

        for (int i = 0; i < WheelRaycastResolution; ++i)
        {
            // Each ray rotates the wheel's down vector about its right axis by i steps. Ray 0
            // points straight down in wheel space, and ray 4 of 16 is turned 90 degrees.
            var dir = Quaternion.AngleAxis((360.0f / WheelRaycastResolution) * i, wheelTransform.right) * -wheelTransform.up;

            if (Physics.Raycast(wheelTransform.position, dir, out RaycastHit hit, wheelSize, GroundLayers, QueryTriggerInteraction.Ignore))
            {
                result.OnGround = true;
                // The forward direction lies along the surface, perpendicular to the axle. On flat
                // ground, the cross product of right (1,0,0) and normal (0,1,0) is (0,0,1).
                var forward = Vector3.Cross(wheelTransform.right, hit.normal);

                result.GroundNormal += hit.normal;
                result.ForwardDirection += forward;
                validCount++;
            }
        }

        // A single world-down ray is tried only when every ray in the circle misses.
        if (validCount == 0)
        {
            var dir = Vector3.down;
            if (Physics.Raycast(wheelTransform.position, dir, out RaycastHit hit, wheelSize, GroundLayers, QueryTriggerInteraction.Ignore))
            {
                result.OnGround = true;
                var forward = Vector3.Cross(wheelTransform.right, hit.normal);

                result.GroundNormal += hit.normal;
                result.ForwardDirection += forward;
                validCount++;
            }
        }

        // Sums are divided by the hit count. They are not renormalized, so their length drops
        // below one when the hit normals disagree.
        if (validCount > 0)
        {
            result.GroundNormal /= validCount;
            result.ForwardDirection /= validCount;
        }

        return result;
    }

    /// <summary>
    /// Applies drive and braking as velocity changes along the steered ground direction. It returns
    /// the wheel's sideways slip velocity so FixedUpdate can apply drag. In the air, no force is
    /// applied and the slip stays zero.
    /// </summary>
    WheelUpdateResult HandleWheel(Rigidbody wheel, WheelCollisionResult collision, Quaternion aimDir, float acceleration, float braking, float tilting)
    {
        var result = new WheelUpdateResult();

        var speed = wheel.linearVelocity.magnitude;

        // The fallback direction used while airborne. On the ground it is replaced by the surface
        // forward from the raycast, rotated by aimDir.
        var forward = aimDir * wheel.transform.forward;

        if (collision.OnGround)
        {
            forward = aimDir * collision.ForwardDirection;
        }

        // Reading .material gives this renderer its own material instance, so the ground flag
        // affects only this wheel's mesh.
        wheel.transform.GetChild(0).GetComponent<MeshRenderer>().material.SetFloat("_IsOnGround", collision.OnGround ? 1.0f : 0.0f);

        if (collision.OnGround)
        {
            // Scaling by fixedDeltaTime with VelocityChange ignores mass. For example, with an
            // input of 0.7, a force of 1 and a step of 0.02, 0.014 m/s is added per step.
            var accelForce = acceleration * AccelerationForce * Time.fixedDeltaTime * forward;
            TrackedForce(wheel, accelForce, ForceType.Acceleration, ForceMode.VelocityChange);

            Vector3 decelForce;
            // When reverse is allowed, braking pushes backward along the wheel's forward using
            // AccelerationForce, so the bike can reverse. Otherwise it opposes the current
            // velocity with BrakingForce, which gives zero force when the velocity is zero.
            if (State.AllowReverse)
            {
                decelForce = braking * AccelerationForce * Time.fixedDeltaTime * -forward;
            }
            else
            {
                decelForce = braking * BrakingForce * Time.fixedDeltaTime * -wheel.linearVelocity.normalized;
            }
            TrackedForce(wheel, decelForce, ForceType.Braking, ForceMode.VelocityChange);

            // Slip is the part of the velocity that is not along forward. For example, a velocity
            // of (3,0,10) with forward along z leaves a slip of (3,0,0).
            var fwdVel = Vector3.Project(wheel.linearVelocity, forward);
            result.SlipVelocity = wheel.linearVelocity - fwdVel;
            if (result.SlipVelocity.magnitude > SlipDragLimit)
            {
                result.SlipVelocity = result.SlipVelocity.normalized * SlipDragLimit;
            }
        }

        return result;
    }

    /// <summary>
    /// Does nothing if the name is empty. Level is stored as 0, and FinishGroup is the index of the
    /// last checkpoint group (-1 if it is absent), matching the MatchesLocation(0, ...) lookups in
    /// UpdateUI.
    /// </summary>
    void UILeaderboardAdd()
    {
        var nameField = Leaderboard.rootVisualElement.Q<TextField>("NameField");

        if (string.IsNullOrEmpty(nameField.value) == false)
        {
            var entry = new LeaderboardEntry();
            entry.FinishGroup = System.Array.IndexOf(CurrentLevel.CheckpointGroups, CurrentLevel.LastCheckpointGroup);
            entry.Level = 0;
            entry.Time = State.LastRunTime;
            entry.UserName = nameField.value;

            LeaderboardInstance.AddEntry(entry);

            nameField.value = "";
            // UpdateUI reads this to make the name field read-only and disable the confirm button,
            // which stops a second submission for the run.
            State.SubmittedScore = true;
        }
    }


    void UILeaderboardContinue()
    {
        ResetRun();
    }

    /// <summary>
    /// Lists every force type in the frame whose squared magnitude is at least 0.01, meaning a
    /// length of 0.1 or more. Each uses a colour cycled from Replay.ForceColors. Indices are cast
    /// directly to ForceType.
    /// </summary>
    void PrintForcesUI(RigidbodyReplayFrame frame, string title)
    {
        var defaultText = TextSettings.DefaultSmall();
        ClayUI.Text(title, defaultText);

        for (int i = 0; i < frame.ForceCount; ++i)
        {
            var fType = (ForceType)i;
            var fName = System.Enum.GetName(typeof(ForceType), fType);

            var force = frame.GetForce(fType, ref CurrentReplay.Memory);
            if (force.sqrMagnitude < 0.01f)
            {
                continue;
            }

            defaultText.color = Replay.ForceColors[i % Replay.ForceColors.Length];
            ClayUI.Text($"{fName}: {force} ({force.magnitude:F3})", defaultText);
        }
    }

    /// <summary>
    /// Draws the debug replay panel, but only when replay mode was switched on by the debug flag
    /// and not by the automatic end-of-level replay.
    /// </summary>
    public void ReplayUI()
    {
        var valueText = TextSettings.DefaultSmall();

        if (IsInReplayMode == true && WantDebugReplayMode == true)
        {
            using (var root = new Box("Replay")
                .Sizing(Clay_SizingAxis.Fixed(380), Clay_SizingAxis.Fit(10,float.MaxValue))
                .Direction(Clay_LayoutDirection.CLAY_TOP_TO_BOTTOM)
                .BackgroundColor(Color.gray)
                .Padding(10)
                .Build())
            {
                using (new Box("Header").Build())
                {
                    ClayUI.Text($"Replay ({CurrentReplay.CurrentFrameIdx} frames)", valueText);
                    ClayUI.Spacer();

                    if (ClayUI.ButtonSmall("x").wasClicked)
                    {
                        // Closing the panel rewinds the live physics to the selected frame, and
                        // recording continues from there.
                        WantDebugReplayMode = false;
                        ApplyCurrentReplayFrame();
                    }
                }

                using (new Box("ReplayControls")
                    .ChildAlign(Clay_LayoutAlignmentX.CLAY_ALIGN_X_LEFT, Clay_LayoutAlignmentY.CLAY_ALIGN_Y_CENTER)
                    .Gap(5)
                    .Build())
                {
                    if (ClayUI.ButtonSmall("<<").wasClicked)
                    {
                        // Each speed button toggles between its own speed and 0. Pressing << twice
                        // gives -2, then 0. Play toggles between 1 and 0.
                        ReplayPlaybackSpeed = ReplayPlaybackSpeed == -2 ? 0 : -2;
                    }

                    if (ClayUI.ButtonSmall(ReplayPlaybackSpeed == 0 ? "Play" : "Pause").wasClicked)
                    {
                        ReplayPlaybackSpeed = ReplayPlaybackSpeed == 0 ? 1 : 0;
                    }

                    if (ClayUI.ButtonSmall(">>").wasClicked)
                    {
                        ReplayPlaybackSpeed = ReplayPlaybackSpeed == +2 ? 0 : +2;
                    }

                    ClayUI.Text($"Frame {ReplayPlaybackIndex}", valueText);

                    ClayUI.Spacer();

                    if (ClayUI.ButtonSmall("|<").wasClicked)
                    {
                        ReplayPlaybackSpeed = 0;
                        ReplayPlaybackIndex = 0;
                    }

                    if (ClayUI.ButtonSmall("<").wasClicked)
                    {
                        ReplayPlaybackIndex = Mathf.Max(0, ReplayPlaybackIndex - 1);
                    }

                    if (ClayUI.ButtonSmall(">").wasClicked)
                    {
                        ReplayPlaybackIndex = Mathf.Min(ReplayPlaybackIndex + 1, CurrentReplay.CurrentFrameIdx - 1);
                    }

                    if (ClayUI.ButtonSmall(">|").wasClicked)
                    {
                        // Jumps to the last recorded frame. This is never below 0, even when
                        // nothing has been recorded.
                        ReplayPlaybackIndex = Mathf.Max(0, CurrentReplay.CurrentFrameIdx - 1);
                    }
                }

                // The slider writes straight into ReplayPlaybackIndex, bounded to the recorded
                // range.
                ClayUI.SliderInt(
                    new Box("ReplayProgressSlider").Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fixed(30)),
                    ref ReplayPlaybackIndex, 0, Mathf.Max(0, CurrentReplay.CurrentFrameIdx - 1));

                var currentFrame = CurrentReplay.GetFrameAt(ReplayPlaybackIndex);

                PrintForcesUI(currentFrame.BackWheel, "Back Wheel:");
                PrintForcesUI(currentFrame.FrontWheel, "Front Wheel:");
                PrintForcesUI(currentFrame.Body, "Body:");
            }
        }
    }

    /// <summary>
    /// Equal to (now - start) / duration: 0 at start, 1 at start + duration, negative before and
    /// above 1 after. For example, with start 10, duration 6 and now 13, the result is 0.5.
    /// </summary>
    float CalculateFadeTime(float now, float start, float duration)
    {
        return 1.0f - ((start + duration - now) / duration);
    } 

    /// <summary>
    /// Runs every frame. It fills the leaderboard and end-of-level labels, sets their visibility
    /// and fades, and switches the input action maps.
    /// </summary>
    void UpdateUI()
    {
        var time = $"{State.LastRunTime:F3}";
        var completionText = "";
        var completionRank = "";

        if (CurrentLevel.LastCheckpointGroup != null)
        {
            var finishName = Leaderboard.rootVisualElement.Q<Label>("FinishName");
            var finishGroupIdx = System.Array.IndexOf(CurrentLevel.CheckpointGroups, CurrentLevel.LastCheckpointGroup);

            // The rank counts stored entries for this finish group that are strictly faster, so
            // ties share the better rank. For example, entries of 12.1, 13.0 and 15.2 against a
            // run of 14.0 give Rank 3.
            var finalRank = 0;
            foreach(var entry in LeaderboardInstance.SaveData.Entries)
            {
                if (entry.Time < State.LastRunTime && entry.MatchesLocation(0, finishGroupIdx))
                {
                    finalRank++;
                }
            }

            completionRank = $"Rank {finalRank + 1}";
            completionText = CurrentLevel.LastCheckpointGroup.Name ?? "";

            finishName.text = $"{completionText} - {completionRank}";
            finishName.style.color = CurrentLevel.LastCheckpointGroup.Col;
        }

        Leaderboard.rootVisualElement.Q<TextField>("NameField").isReadOnly = State.SubmittedScore == true;
        Leaderboard.rootVisualElement.Q<Button>("ConfirmEntryButton").SetEnabled(State.SubmittedScore == false);
        Leaderboard.rootVisualElement.Q<Label>("TimeLabel").text = time;
        // The leaderboard appears LevelEndTextDuration after completion, and its opacity ramps
        // from 0 to 1 over a third of a second. At 0.15 s in, the opacity is 0.45.
        Leaderboard.rootVisualElement.visible = CurrentLevel.IsCompleted && Time.time >= CurrentLevel.CompletionTime + LevelEndTextDuration;
        Leaderboard.rootVisualElement.style.opacity = Mathf.Lerp(0.0f, 1.0f, 3.0f * (Time.time - (CurrentLevel.CompletionTime + LevelEndTextDuration)));

        {
            var leaderboardList = Leaderboard.rootVisualElement.Q<VisualElement>("LeaderboardList");
            var finishGroupIdx = System.Array.IndexOf(CurrentLevel.CheckpointGroups, CurrentLevel.LastCheckpointGroup);

            // Chooses the first visible row so the last submitted name lands in the fifth row. If
            // its 1-based position among matching entries is 12, rows start at index 7. If the
            // name is not found, the list starts at the top.
            var itemStartIdx = 0;
            var peekIdx = 0;

            foreach(var entry in LeaderboardInstance.SaveData.Entries)
            {
                if (entry.MatchesLocation(0, finishGroupIdx) == false)
                {
                    continue;
                }

                peekIdx++;
                if (entry.UserName == LeaderboardInstance.LastSubmittedName)
                {
                    itemStartIdx = System.Math.Max(0, peekIdx - 5);
                    break;
                }
            }

            // Every child of the list must be a Label. Rows past the end of the matching entries
            // are cleared.
            foreach (var leaderboardItem in leaderboardList.Children())
            {
                var textItem = leaderboardItem as Label;
                var entry = LeaderboardInstance.GetEntryAtIdx(0, finishGroupIdx, itemStartIdx);
                if (entry == null)
                {
                    textItem.text = "";
                }
                else
                {
                    textItem.text = $"{itemStartIdx + 1} - {entry.Time:F3} - {entry.UserName}";
                }

                itemStartIdx++;
            }
        }

        if (CurrentLevel.IsCompleted == true)
        {
            InputSettings.FindActionMap(GameplayActionMapName).Disable();
            InputSettings.FindActionMap(LeaderboardActionMapName).Enable();
        }
        else
        {
            InputSettings.FindActionMap(GameplayActionMapName).Enable();
            InputSettings.FindActionMap(LeaderboardActionMapName).Disable();
        }

        float blackAmount = CalculateFadeTime(Time.time, CurrentLevel.CompletionTime, LevelEndFadeDuration);

        // The three end texts fade in one after another, with the time 1 s and the rank 2 s after
        // the finish name, each over LevelEndTextDuration.
        float nameFadeTime = CalculateFadeTime(Time.time, CurrentLevel.CompletionTime, LevelEndTextDuration);
        float timeFadeTime = CalculateFadeTime(Time.time, CurrentLevel.CompletionTime + 1.0f, LevelEndTextDuration);
        float rankFadeTime = CalculateFadeTime(Time.time, CurrentLevel.CompletionTime + 2.0f, LevelEndTextDuration);

        var textNodeFinishName = EndGameDocument.rootVisualElement.Q<Label>("FinishName");
        var textNodeFinishTime = EndGameDocument.rootVisualElement.Q<Label>("FinishTime");
        var textNodeFinishRank = EndGameDocument.rootVisualElement.Q<Label>("FinishRank");
        
        // The end panel stays visible from completion until the rank fade ends, which is 2 +
        // LevelEndTextDuration seconds later. With the default of 6, that is 8 s.
        if (CurrentLevel.IsCompleted == true && nameFadeTime >= 0 && rankFadeTime <= 1.0f)
        {
            EndGameDocument.rootVisualElement.visible = true;

            textNodeFinishName.style.opacity = TextOpacityFadeCurve.Evaluate(nameFadeTime);
            textNodeFinishTime.style.opacity = TextOpacityFadeCurve.Evaluate(timeFadeTime);
            textNodeFinishRank.style.opacity = TextOpacityFadeCurve.Evaluate(rankFadeTime);

            textNodeFinishName.style.left = TextLocationFadeCurve.Evaluate(nameFadeTime);
            textNodeFinishTime.style.left = TextLocationFadeCurve.Evaluate(timeFadeTime);
            textNodeFinishRank.style.left = TextLocationFadeCurve.Evaluate(rankFadeTime);

            textNodeFinishName.text = completionText;
            textNodeFinishTime.text = $"{State.LastRunTime:F3}";
            textNodeFinishRank.text = completionRank;
        }
        else
        {
            EndGameDocument.rootVisualElement.visible = false;

            textNodeFinishName.style.opacity = 0.0f;
            textNodeFinishTime.style.opacity = 0.0f;
            textNodeFinishRank.style.opacity = 0.0f;
        }
    }

    /// <summary>
    /// The front visual's local rotation is rebuilt from its initial rotation and the steering yaw.
    /// Both visuals are then spun about local z by speed × deltaTime × 100 degrees, so 10 m/s at
    /// 0.016 s gives 16 degrees.
    /// </summary>
    void UpdateAnimation(float speed)
    {
        FrontWheelVisualization.transform.localRotation = this.FrontWheelVisInitialRotation * this.ForwardAimDirection;

        TrackedEulerRotate(
            FrontWheelVisualization.transform, 
            Vector3.forward * speed * Time.deltaTime * 100.0f,
            Space.Self);

        TrackedEulerRotate(
            BackWheelVisualization.transform,
            Vector3.forward * speed * Time.deltaTime * 100.0f,
            Space.Self);
    }

    /// <summary>
    /// The lean comes from the summed sideways slip in local space, divided by 45. Positive values
    /// drive LeanL and negative values drive LeanR, each clamped to 0..1. A sum of 22.5 gives LeanL
    /// 0.5 and LeanR 0.
    /// </summary>
    void FixedUpdateAnimation(float speed, WheelUpdateResult frontUpdate, WheelUpdateResult backUpdate, float accelInput)
    {
        if (CharacterAnimator == false)
        {
            return;
        }

        var frontLocalVel = FrontWheel.transform.InverseTransformDirection(frontUpdate.SlipVelocity);
        var backLocalVel = FrontWheel.transform.InverseTransformDirection(backUpdate.SlipVelocity);

        float value = (frontLocalVel.x + backLocalVel.x) / 45.0f;
        CharacterAnimator.SetFloat("LeanL", Mathf.Clamp01(value));
        CharacterAnimator.SetFloat("LeanR", Mathf.Clamp01(-value));
    }

    void UpdateInput()
    {
        var speed = Body.linearVelocity.magnitude;

        // Queues a respawn at the start pose for the next FixedUpdate without restarting the run
        // or the timer.
        if (StormInput.GetButtonWasPressed(InputName.PrevCheckpoint))
        {
            NextRespawnPos = new PosRot(ResetPos, ResetRot);
        }

        if (StormInput.GetButtonWasPressed(InputName.Tech))
        {
            State.LastTechInput = Time.time;
        }

        if (StormInput.GetButtonWasPressed(InputName.Jump))
        {
            State.LastJumpInput = Time.time;
        }

        // A tech succeeds when the press lands within TechGraceTime on either side of the last
        // trick landing. Landing at 5.00 and pressing at 5.15 with a 0.2 grace succeeds. Setting
        // the press time to -100 stops the same press from matching again.
        if (Mathf.Abs(State.LastTechInput - State.LastGroundTouchAfterTrick) < TechGraceTime && State.LastTechInput > 0.0f)
        {
            State.LastSuccessfulTech = Time.time;
            if (TechParticles)
            {
                TechParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                TechParticles.Play();
            }
            State.LastTechInput = -100.0f;
        }

        // The steering yaw is in degrees: the turn axis scaled by a speed-dependent limit from the
        // curve.
        float maxTurn = SpeedXTurnAngle.Evaluate(speed);
        var turnInput = StormInput.GetFloat(InputName.Turn) * maxTurn;

        ForwardAimDirection = Quaternion.Euler(0.0f, turnInput, 0.0f);

        // A jump fires on release: shouldJump latches when the button was held last frame, is
        // released now and a wheel is on the ground. It stays set until FixedUpdate consumes it.
        bool isHoldingJumpThisFrame = StormInput.GetFloat(InputName.Jump) > 0.1f;
        shouldJump = shouldJump || (jumpWasHeld && !isHoldingJumpThisFrame && IsOnGround);
        jumpWasHeld = isHoldingJumpThisFrame;
    }

    /// <summary>
    /// Starts a fresh attempt. It queues a respawn at the spawn pose (applied in the next
    /// FixedUpdate), resets the level, and replaces State with a freeze of LockDuration.
    /// RunStartTime equals LockedUntil, so the timer starts when control returns. LastRunTime of 0
    /// marks the run as unfinished for UpdateLevel.
    /// </summary>
    public void ResetRun()
    {
        attemptCounter++; 

        NextRespawnPos = new PosRot(ResetPos, ResetRot);
        if (CurrentLevel)
        {
            CurrentLevel.ResetLevel();
        }

        State = new PlayerState();
        State.LockedUntil = Time.time + LockDuration;        
        State.RunStartTime = State.LockedUntil;
        State.LastRunTime = 0;
        State.SubmittedScore = false;

        CharacterAnimator.SetInteger("State", 0);
        CamAnimator.SetInteger("State", 0);

        LeaderboardInstance.LastSubmittedName = "";

        // Replay recording starts over for the new run.
        CurrentReplay.Start();

        if (GlobalUI.instance)
        {
            GlobalUI.instance.gameMenuState = GameMenuState.Playing;
        }
    }

    /// <summary>
    /// Teleports the bike. It zeroes all velocities, puts the wheels at their stored body-local
    /// offsets and resets the trick baseline. It then snaps the camera to the body's facing plus
    /// CameraBaseOffset.
    /// </summary>
    void RespawnPlayer(Vector3 pos, Quaternion rot)
    {
        Body.transform.position = pos;
        Body.transform.rotation = rot;
        Body.angularVelocity = Vector3.zero;
        Body.linearVelocity = Vector3.zero;

        FrontWheel.transform.position = Body.transform.TransformPoint(FrontWheelOffsetPos);
        BackWheel.transform.position = Body.transform.TransformPoint(RearWheelOffsetPos);

        FrontWheel.transform.rotation = rot;
        BackWheel.transform.rotation = rot;

        FrontWheel.angularVelocity = Vector3.zero;
        FrontWheel.linearVelocity = Vector3.zero;
        BackWheel.angularVelocity = Vector3.zero;
        BackWheel.linearVelocity = Vector3.zero;

        State.TrickMaxRotation = 0.0f;
        State.TrickBaseTransform = Matrix4x4.TRS(Vector3.zero, Body.transform.rotation, Vector3.one);

        Cam.transform.position = Body.transform.position + Quaternion.LookRotation(Body.transform.forward, Vector3.up) * CameraBaseOffset;

        TailAnim.Reset();

    }

    /// <summary>
    /// Captures the finish time once. LastRunTime stays 0 until the level reports completion, then
    /// holds the time elapsed since RunStartTime.
    /// </summary>
    void UpdateLevel(Level level)
    {
        if (level.IsCompleted == true && State.LastRunTime == 0.0f)
        {
            State.LastRunTime = Time.time - State.RunStartTime;
        }
    }

    /// <summary>
    /// Speed is capped at 100 and slip is scaled by 10 and capped at 100. The RPM uses the first
    /// gear threshold above the current speed. With Gears {10,20,30} at speed 15 while
    /// accelerating: 15/20 × 0.8 + 0.2 = 0.8, giving RPM 80.
    /// </summary>
    void FixedUpdateAudio(float speed, float frontSlip, float backSlip, float accelInput)
    {
        SendRTCPToAll(SpeedRTCP, Mathf.Min(100.0f, speed));
        SlideRTCP.SetValue(FrontWheel.gameObject, Mathf.Min(100.0f, frontSlip * 10.0f));
        SlideRTCP.SetValue(BackWheel.gameObject, Mathf.Min(100.0f, backSlip * 10.0f));
        OnGroundRTCP.SetValue(Body.gameObject, IsOnGround ? 100.0f : 0.0f);
        OnGroundRTCP.SetValue(FrontWheel.gameObject, IsFrontOnGround ? 100.0f : 0.0f);
        OnGroundRTCP.SetValue(BackWheel.gameObject, IsRearOnGround ? 100.0f : 0.0f);

        float rpmValue;

        var isOnGround = IsOnGround;
        bool isAccelerating = accelInput >= 0.1f;

        int currentGear = 0;
        // If the speed exceeds every threshold, the ratio keeps this first-gear value, and the
        // clamp below then holds the RPM at 100.
        float gearRatio = speed / Gears[0];
        float ratio;
        for (int i = 0; i < Gears.Length; ++i)
        {
            if (speed < Gears[i])
            {
                gearRatio = speed / Gears[i];
                break;
            }
            currentGear++;
        }
        gearRatio *= 0.8f;
        ratio = isAccelerating ? gearRatio + 0.2f : gearRatio;

        if (IsLocked)
        {
            rpmValue = 0;
        }
        else
        {
            // Airborne RPM is all or nothing on the accelerator. While locked, the RPM is 0.
            if (isOnGround)
            {
                rpmValue = ratio * 100.0f;
            }
            else
            {
                rpmValue = isAccelerating ? 100.0f : 0.0f;
            }
        }

        rpmValue = Mathf.Clamp(rpmValue, 0.0f, 100.0f);
        RpmRTCP.SetValue(Body.gameObject, rpmValue);
    }

    /// <summary>
    /// A pending respawn: null means none. ResetRun and PrevCheckpoint set it, and the next
    /// FixedUpdate applies and clears it.
    /// </summary>
    private PosRot NextRespawnPos;
    private bool isFrontOnGround = false;
    private bool isRearOnGround = false;
    private bool jumpWasHeld = false;
    bool shouldJump = false;

    /// <summary>
    /// ReplayPlaybackSpeed is the number of frames the playback index moves per physics step. It
    /// can be negative, which plays backward.
    /// </summary>
    private int ReplayPlaybackIndex = 0;
    public bool WantDebugReplayMode = false;
    private int ReplayPlaybackSpeed = 0;

    /// <summary>
    /// airTurnDirection holds -1, 0 or 1 from the previous step. airTurnStartTime restarts whenever
    /// a new sideways tilt direction begins, so AirTurnCurve is evaluated from 0 each time.
    /// </summary>
    private float airTurnStartTime = 0.0f;
    private int airTurnDirection = 0;

    /// <summary>
    /// Stores the vector in the current replay frame's slot for the matching rigidbody. Any other
    /// rigidbody only logs a warning.
    /// </summary>
    void TrackForce(Rigidbody rb, ForceType fType, Vector3 force)
    {
        if (rb == Body)
        {
            CurrentReplay.GetCurrentFrame().Body.SetForce(fType, ref CurrentReplay.Memory, force);
        }
        else if (rb == FrontWheel)
        {
            CurrentReplay.GetCurrentFrame().FrontWheel.SetForce(fType, ref CurrentReplay.Memory, force);
        }
        else if (rb == BackWheel)
        {
            CurrentReplay.GetCurrentFrame().BackWheel.SetForce(fType, ref CurrentReplay.Memory, force);
        }
        else
        {
            Debug.LogWarning($"Unknown rigidbody {rb.name}!");
        }
    }

    /// <summary>
    /// Applies the force and records the same raw vector, whatever the ForceMode.
    /// </summary>
    void TrackedForce(Rigidbody rb, Vector3 force, ForceType fType, ForceMode mode = ForceMode.Acceleration)
    {
        rb.AddForce(force, mode);

        TrackForce(rb, fType, force);
    }

    /// <summary>
    /// Torques are recorded in the same per-type slots as forces.
    /// </summary>
    void TrackedTorque(Rigidbody rb, Vector3 torque, ForceType fType, ForceMode mode = ForceMode.Acceleration)
    {
        rb.AddTorque(torque, mode);

        TrackForce(rb, fType, torque);
    }

    /// <summary>
    /// Applies the rotation directly and records nothing in the replay.
    /// </summary>
    void TrackedEulerRotate(Transform tf, Vector3 rotation, Space space = Space.Self)
    {
        tf.Rotate(rotation, space);
    }

    /// <summary>
    /// Owned by this component and disposed in OnDestroy.
    /// </summary>
    Replay CurrentReplay = new Replay(60);

    /// <summary>
    /// Draws one ray per force type from the frame's recorded position, coloured the same way as
    /// PrintForcesUI.
    /// </summary>
    void DrawTrackedForces(RigidbodyReplayFrame frame)
    {
        for (int i = 0; i < frame.ForceCount; ++i)
        {
            var fType = (ForceType)i;
            var force = frame.GetForce(fType, ref CurrentReplay.Memory);
            var color = Replay.ForceColors[i % Replay.ForceColors.Length];

            Debug.DrawRay(frame.Position, force, color);
        }
    }

    /// <summary>
    /// Resumes live simulation from the selected frame. It makes the bodies dynamic and writes the
    /// stored state into them. It then sets CurrentFrameIdx to index + 1, so with index 120,
    /// recording continues from frame 121.
    /// </summary>
    private void ApplyCurrentReplayFrame()
    {
        var replayFrame = CurrentReplay.GetFrameAt(ReplayPlaybackIndex);
        
        Body.isKinematic = false;
        BackWheel.isKinematic = false;
        FrontWheel.isKinematic = false;

        replayFrame.Body.WriteToRigidbody(Body);
        replayFrame.BackWheel.WriteToRigidbody(BackWheel);
        replayFrame.FrontWheel.WriteToRigidbody(FrontWheel);

        CurrentReplay.CurrentFrameIdx = ReplayPlaybackIndex + 1;
    }

    /// <summary>
    /// Entering replay starts playback at the last recorded frame. Leaving replay rewinds the
    /// physics to the frame that was being viewed.
    /// </summary>
    public void SetDebugReplayMode(bool state)
    {
        WantDebugReplayMode = state;
        if (WantDebugReplayMode)
        {
            ReplayPlaybackIndex = Mathf.Max(CurrentReplay.CurrentFrameIdx - 1, 0);
        }

        if (WantDebugReplayMode == false)
        {
            ApplyCurrentReplayFrame();
        }
    }

    public Leaderboard LeaderboardInstance = new Leaderboard();
    /// <summary>
    /// ResetRun replaces this at the start of every run.
    /// </summary>
    public PlayerState State = new PlayerState();

    /// <summary>
    /// The order matters. The spawn pose and the wheel offsets must be read from the scene before
    /// ResetRun and RespawnPlayer use them. RespawnPlayer applies the pose immediately, while the
    /// respawn queued by ResetRun is applied again in the first FixedUpdate.
    /// </summary>
    private void Start()
    {
        if (instance != null)
        {
            Debug.LogError("Multiple players!");
        }
        instance = this;
        LeaderboardInstance.Load();

        {
            var button = Leaderboard.rootVisualElement.Q<Button>("ContinueButton");
            button.RegisterCallback<ClickEvent>((_) => UILeaderboardContinue());
        }

        {
            var button = Leaderboard.rootVisualElement.Q<Button>("ConfirmEntryButton");
            button.RegisterCallback<ClickEvent>((_) => UILeaderboardAdd());
        }

        Leaderboard.rootVisualElement.Q<TextField>("NameField").RegisterCallback<KeyUpEvent>((e) =>
        {
            if (e.keyCode == KeyCode.Return)
            {
                UILeaderboardAdd();
            }
        });

        ResetPos = Body.transform.position;
        ResetRot = Body.transform.rotation;

        FrontWheelOffsetPos = Body.transform.InverseTransformPoint(FrontWheel.transform.position);
        RearWheelOffsetPos = Body.transform.InverseTransformPoint(BackWheel.transform.position);

        FrontWheelVisInitialRotation = FrontWheelVisualization.transform.localRotation;

        ResetRun();
        attemptCounter = 0;
        RespawnPlayer(ResetPos, ResetRot);

        GameplayMusicStart.Post(gameObject);
    }

    private void Update()
    {
        // Reset is checked before the lock test, so it works even during the freeze or in replay
        // mode.
        if (StormInput.GetButtonWasPressed(InputName.Reset))
        {
            ResetRun();
        }

        if (Keyboard.current.f3Key.wasPressedThisFrame)
        {
            SetDebugReplayMode(!WantDebugReplayMode);
        }

        if (IsInReplayMode == true)
        {
            var frame = CurrentReplay.GetFrameAt(ReplayPlaybackIndex);
            DrawTrackedForces(frame.BackWheel);
            DrawTrackedForces(frame.FrontWheel);
            DrawTrackedForces(frame.Body);

            // The automatic end-of-level replay always plays forward at normal speed.
            if (CurrentLevel.IsCompleted == true)
            {
                ReplayPlaybackSpeed = 1;
            }
        }
        else
        {
            // Outside replay the index stays at 0, so the end-of-level replay starts from the
            // first frame.
            ReplayPlaybackIndex = 0;
        }

        if (CurrentLevel)
        {
            UpdateLevel(CurrentLevel);
        }

        UpdateUI();

        // The UI and timer still update while locked or in the menu. Only gameplay input, wheel
        // animation and input audio stop.
        if (IsLocked == true || IsMenuOpen == true)
        {
            return;
        }

        UpdateInput();
        UpdateAnimation(Body.linearVelocity.magnitude);


        // The signed accel axis is split into two RPTCs: positive values drive the accelerator
        // (0..100) and negative values drive braking.
        SendRTCPToAll(AccelRTCP, Mathf.Clamp01(StormInput.GetFloat(InputName.Accel)) * 100.0f);
        SendRTCPToAll(BrakingRTCP, Mathf.Clamp01(-StormInput.GetFloat(InputName.Accel)) * 100.0f);
    }

    void LateUpdate()
    {
        if (!Cam)
        {
            return;
        }

        // 1 while a second or more of the freeze remains, falling to 0 as the freeze ends. With
        // LockDuration 0.5, the factor starts at 0.5, so the camera first looks halfway between
        // the bike and the head.
        float lockTextFactor = Mathf.Clamp01(State.LockedUntil - Time.time);

        CamAnimator.enabled = false;

        const float kMinSpinCamVelocity = 10.0f;

        // Above 10 m/s, the camera sits behind the direction of travel. Below that, it sits behind
        // the body's forward.
        var compareVel = Body.linearVelocity.magnitude >= kMinSpinCamVelocity ? Body.linearVelocity.normalized : Body.transform.forward;

        Vector3 targetPos = Body.transform.position + Quaternion.LookRotation(compareVel, Vector3.up) * CameraBaseOffset;

        if (IsCameraLocked == true)
        {
            this.Cam.transform.position = targetPos;
        }
        else
        {
            // While unlocked, the camera eases toward its target with ExpDecay at rate CamSpeed.
            // While locked, it snaps to the target.
            this.Cam.transform.position = Util.ExpDecay(this.Cam.transform.position, targetPos, CamSpeed, Time.deltaTime);
        }

        var lookTargetPos = Vector3.Lerp(LookTargetBike.position, LookTargetHead.position, lockTextFactor);
        Cam.transform.LookAt(lookTargetPos, Vector3.up);
    }

    void FixedUpdate()
    {
        // A new frame is opened only while recording, and every tracked force this step is written
        // into it.
        if (IsInReplayMode == false)
        {
            CurrentReplay.StartFrame();
        }

        // The pending respawn is applied before the raycasts, so ground detection uses the new
        // pose.
        if (NextRespawnPos != null)
        {
            RespawnPlayer(NextRespawnPos.Position, NextRespawnPos.Rotation);
            NextRespawnPos = null;
        }

        Body.isKinematic = IsLocked;
        FrontWheel.isKinematic = IsLocked;
        BackWheel.isKinematic = IsLocked;
        FrontJoint.connectedBody = IsLocked ? null : Body;
        BackJoint.connectedBody = IsLocked ? null : Body;

        // This snapshot is taken before the ground flags are refreshed, so it still reflects the
        // previous step. Comparing it with the new flags detects takeoff and landing.
        var isOnGround = IsOnGround;

        var frontWheelCollisionResult = WheelRaycast(FrontWheel.transform, WheelSize);
        var backWheelCollisionResult = WheelRaycast(BackWheel.transform, WheelSize);

        isFrontOnGround = frontWheelCollisionResult.OnGround;
        isRearOnGround = backWheelCollisionResult.OnGround;

        var isGoingIntoAir = isOnGround == true && IsOnGround == false;
        var isGoingIntoGround = isOnGround == false && IsOnGround == true;

        // Inside the boost window, the boost is added to the accel input before the front/rear
        // split. With a strength of 200 and the front share at 0.3, the front wheel receives 60
        // from the boost.
        var boostForce = (Time.time - State.LastGroundTouchAfterTrick) < TechBoostDuration ? TechBoostStrength : 0.0f;
        var accelInput = StormInput.GetFloat(InputName.Accel);
        float accel = Mathf.Max(0.0f, accelInput) + boostForce;
        // A completed level forces full braking to stop the bike. Otherwise braking is the
        // magnitude of the negative accel axis, so -0.6 gives 0.6.
        float braking = CurrentLevel.IsCompleted == true ? 1.0f : -Mathf.Min(accelInput, 0.0f);

        float jumpCrouch = StormInput.GetFloat(InputName.Tech);

        float tiltForwardInput = StormInput.GetFloat(InputName.TiltForward);
        float tiltSidewaysInput = StormInput.GetFloat(InputName.TiltSideways);

        float speed = Body.linearVelocity.magnitude;

        WheelUpdateResult frontUpdate = new WheelUpdateResult();
        WheelUpdateResult backUpdate = new WheelUpdateResult();

        // While locked, both results keep zero slip, so audio and animation see no slip.
        if (IsLocked == false)
        {
            frontUpdate = HandleWheel(FrontWheel, frontWheelCollisionResult, ForwardAimDirection, accel * FrontAccelDistribution, braking * FrontBreakDistribution, tiltForwardInput);
            // Only the front wheel is steered. The rear drives along its own ground forward.
            backUpdate = HandleWheel(BackWheel, backWheelCollisionResult, Quaternion.identity, accel * (1.0f - FrontAccelDistribution), braking * (1.0f - FrontBreakDistribution), tiltForwardInput);

            TrackedForce(FrontWheel, -frontUpdate.SlipVelocity * SlipDrag, ForceType.Slip, ForceMode.Acceleration);
            // Slip drag acts against the slip. With a slip of 2 m/s, SlipDrag 1 and a ratio of
            // 1.5, the rear wheel gets 3 m/s² of opposing acceleration.
            TrackedForce(BackWheel, -backUpdate.SlipVelocity * RearDragRatio * SlipDrag, ForceType.Slip, ForceMode.Acceleration);

            // The trick baseline is captured at takeoff. While airborne, the largest angle away
            // from it is tracked, and landing after 90 degrees or more counts as a trick.
            if (isGoingIntoAir)
            {
                State.TrickBaseTransform = Matrix4x4.TRS(Vector3.zero, Body.transform.rotation, Vector3.one);
            }

            if(!IsOnGround)
            {
                float trickRotation = Quaternion.Angle(State.TrickBaseTransform.rotation, Body.transform.rotation);

                State.TrickMaxRotation = Mathf.Max(State.TrickMaxRotation, trickRotation);
            }

            if (IsOnGround && State.TrickMaxRotation >= 90.0f)
            {
                // This timestamp opens both the tech grace window in UpdateInput and the boost
                // window above.
                State.LastGroundTouchAfterTrick = Time.time;
                State.TrickMaxRotation = 0.0f;
                if (FlipParticles)
                {
                    FlipParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    FlipParticles.Play();
                }
            }

            float timeSinceLastTech = Time.time - State.LastSuccessfulTech;
            // Applies only while the nose's world y is below 0.3, meaning it is not pointing
            // steeply up.
            if (timeSinceLastTech < TechDownDuration && Body.transform.forward.y < 0.3)
            {
                TrackedForce(Body, JumpCrouchForce * -Body.transform.up, ForceType.Tech, ForceMode.Acceleration);
            }

            if (IsOnGround)
            {
                // Yaw torque on the ground uses the same speed-scaled turn value as the steering
                // aim.
                float turn = StormInput.GetFloat(InputName.Turn) * SpeedXTurnAngle.Evaluate(speed);
                Body.AddRelativeTorque(new Vector3(0.0f, turn, 0.0f), ForceMode.Acceleration);
            }

            if (IsOnGround && !shouldJump)
            {
                // On the ground, downforce is three times stronger on the front wheel. The crouch
                // branch runs when airborne or when a jump is pending, using the larger of braking
                // and the Tech axis.
                TrackedForce(FrontWheel, GroundEffectStrength * 3.0f * -FrontWheel.transform.up, ForceType.Downforce, ForceMode.Acceleration);
                TrackedForce(BackWheel, GroundEffectStrength * -BackWheel.transform.up, ForceType.Downforce, ForceMode.Acceleration);
            }
            else if (jumpCrouch > 0.1f)
            {
                var strength = Mathf.Max(braking, jumpCrouch);
                TrackedForce(Body, strength * JumpCrouchForce * Vector3.down, ForceType.Crouch, ForceMode.Acceleration);
            }

            if (shouldJump)
            {
                // The jump is applied for one step, scaled by a speed curve, and the latch is
                // cleared so it fires only once.
                TrackedForce(Body, JumpForce * SpeedXJumpStrength.Evaluate(speed) * Body.transform.up, ForceType.Jump, ForceMode.Acceleration);
                shouldJump = false;
            }
            

            var frontLocalVel = FrontWheel.transform.InverseTransformDirection(frontUpdate.SlipVelocity);
            var backLocalVel = FrontWheel.transform.InverseTransformDirection(backUpdate.SlipVelocity);

            // On the ground only roll is frozen for physics. In the air all physics rotation is
            // frozen, so airborne rotation comes only from the direct transform rotations below.
            Body.constraints = IsOnGround ? RigidbodyConstraints.FreezeRotationZ : RigidbodyConstraints.FreezeRotation;

            if (IsOnGround == true)
            {
                var blendedNormal = Vector3.Lerp(frontWheelCollisionResult.GroundNormal, backWheelCollisionResult.GroundNormal, 0.5f).normalized;
                // The averaged wheel normal is rolled about the body's forward by 3 degrees per
                // unit of summed sideways slip, so a sum of 5 leans it 15 degrees.
                blendedNormal = Quaternion.AngleAxis((frontLocalVel.x + backLocalVel.x) * 3.0f, Body.transform.forward) * blendedNormal;

                // Upright correction is skipped when the blended normal is more than 80 degrees
                // from world up. Otherwise the body turns toward it by fixedDeltaTime ×
                // UprightStrength of the way each step, which is 0.02 at defaults.
                if (Vector3.Angle(blendedNormal, Vector3.up) < 80.0f)
                {
                    Body.transform.rotation = Quaternion.Lerp(Body.transform.rotation, Quaternion.LookRotation(Body.transform.forward, blendedNormal), Mathf.Clamp01(Time.fixedDeltaTime * UprightStrength));
                }
            }

            // A wheel's joint allows limited travel along x while that wheel touches the ground
            // and is locked while it is airborne.
            FrontJoint.xMotion = IsFrontOnGround ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;
            BackJoint.xMotion = IsRearOnGround ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;

            // On the ground, damping is low. In the air, angular damping rises to 1 and linear
            // damping to 0.3 on all three bodies.
            Body.angularDamping = FrontWheel.angularDamping = BackWheel.angularDamping = IsOnGround ? 0.05f : 1.0f;
            Body.linearDamping = FrontWheel.linearDamping = BackWheel.linearDamping = IsOnGround ? 0.0f : 0.3f;
        
            if (IsOnGround == true)
            {
                airTurnDirection = 0;
            }
        
            if (IsOnGround == false)
            {
                var localVel = Body.transform.InverseTransformDirection(Body.linearVelocity.normalized);
                // The sideways part of the travel direction in body space, flipped when moving
                // backward. It yaws the nose toward the direction of travel, scaled by
                // FlyAlignForce.
                var sidewaysSpin = localVel.z < 0.0f ? -localVel.x : localVel.x; 

                if (tiltSidewaysInput > 0.1f && airTurnDirection <= 0)
                {
                    airTurnStartTime = Time.time;
                }

                if (tiltSidewaysInput < -0.1f && airTurnDirection >= 0)
                {
                    airTurnStartTime = Time.time;
                }

                airTurnDirection = Mathf.Abs(tiltSidewaysInput) > 0.1f ? (int)Mathf.Sign(tiltSidewaysInput) : 0;

                // Rotation per step is input × force × fixedDeltaTime degrees, so a full forward
                // tilt at 70 and 0.02 s turns 1.4 degrees. The sideways roll is also shaped by
                // AirTurnCurve over the time since the current tilt direction began.
                TrackedEulerRotate(
                    Body.transform, 
                    new Vector3(
                        tiltForwardInput * TiltForwardForce, 
                        sidewaysSpin * FlyAlignForce,
                        tiltSidewaysInput * TiltSidewaysForce * AirTurnCurve.Evaluate(Time.time - airTurnStartTime)) * Time.fixedDeltaTime,
                    Space.Self);
            }
            else if (IsFrontOnGround == false && IsRearOnGround == true)
            {
                // On the rear wheel alone, only positive forward tilt is applied. On the front
                // wheel alone, only negative tilt is applied. Both act as torque about the body's
                // right axis.
                var correctiveTilt = Mathf.Max(0.0f, tiltForwardInput);
                TrackedTorque(Body, correctiveTilt * TiltForwardForce * Body.transform.right, ForceType.TiltForward);
            }
            else if (IsFrontOnGround == true && IsRearOnGround == false)
            {
                var correctiveTilt = Mathf.Min(0.0f, tiltForwardInput);
                TrackedTorque(Body, correctiveTilt * TiltForwardForce * Body.transform.right, ForceType.TiltForward);
            }

            // Reverse becomes allowed below 0.1 m/s and is cleared once the forward velocity
            // component passes 0.5. Between those values, the previous setting is kept.
            if (Body.linearVelocity.magnitude < 0.1f)
            {
                State.AllowReverse = true;
            }
            else if (Vector3.Dot(Body.linearVelocity, Body.transform.forward) > 0.5f)
            {
                State.AllowReverse = false;
            }
        }

        // Audio and animation update every step, including while locked.
        FixedUpdateAudio(speed, frontUpdate.SlipVelocity.magnitude, backUpdate.SlipVelocity.magnitude, accelInput);
        FixedUpdateAnimation(speed, frontUpdate, backUpdate, accelInput);

        if (IsInReplayMode == true)
        {
            // Playback writes the stored frame into the rigidbodies and moves the index by the
            // speed. Past the end, it wraps to 0, and below 0 it wraps to the last frame.
            var replayFrame = CurrentReplay.GetFrameAt(ReplayPlaybackIndex);
            replayFrame.Body.WriteToRigidbody(Body);
            replayFrame.FrontWheel.WriteToRigidbody(FrontWheel);
            replayFrame.BackWheel.WriteToRigidbody(BackWheel);

            ReplayPlaybackIndex += ReplayPlaybackSpeed;

            if (ReplayPlaybackIndex >= CurrentReplay.CurrentFrameIdx)
            {
                ReplayPlaybackIndex = 0;
            }
            if (ReplayPlaybackIndex < 0)
            {
                ReplayPlaybackIndex = Mathf.Max(0, CurrentReplay.CurrentFrameIdx - 1);
            }
        }
        else
        {
            // While recording, the rigidbody states are stored after this step's forces, and then
            // the recorder advances to the next frame.
            CurrentReplay.GetCurrentFrame().Body.LoadFromRigidbody(Body);
            CurrentReplay.GetCurrentFrame().FrontWheel.LoadFromRigidbody(FrontWheel);
            CurrentReplay.GetCurrentFrame().BackWheel.LoadFromRigidbody(BackWheel);

            CurrentReplay.NextFrame();
        }
    }

    /// <summary>
    /// Releases the replay and clears the static reference so a later Player can register without
    /// an error.
    /// </summary>
    private void OnDestroy()
    {
        CurrentReplay.Dispose();
        instance = null;
    }
}
