// The engine's part: builds in code the scenes that the engine would load from its scene files
// (the persistent scene, the main menu and the level), with the field values a level gives them.
using AK.Wwise;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

/// <summary>
/// Start must run first. It resets the engine loop, registers each builder under a scene name and
/// builds only the persistent scene; the names given to GlobalUI below must match the registered
/// ones.
/// </summary>
public static class Scenes
{
    public const string MainMenu = "MainMenu";
    public const string Level = "Level1";
    /// <summary>
    /// The ground goes on this layer, and Player gets it as the mask 1 &lt;&lt; 6 = 64.
    /// </summary>
    public const int GroundLayer = 6;
    public const string GameplayMap = "Gameplay";
    public const string LeaderboardMap = "Leaderboard";

    /// <summary>
    /// Set when the persistent scene is built, and null until then. Program looks actions up here
    /// and the level hands it to Player, so the persistent scene must be built before the level.
    /// </summary>
    public static InputActionAsset Input;

    static AnimationCurve Curve(params float[] timesAndValues)
    {
        // Values come as time, value pairs, and an odd last value is dropped. Curve(0, 0, 0.5f, 1,
        // 1, 0) gives three keys: 0 at time 0, 1 at 0.5, 0 at 1.
        var keys = new Keyframe[timesAndValues.Length / 2];
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i] = new Keyframe(timesAndValues[2 * i], timesAndValues[2 * i + 1]);
        }
        return new AnimationCurve(keys);
    }

    static GameObject Place(string name, Vector3 position, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        // The position given is a world position, even under a parent.
        go.transform.position = position;
        return go;
    }

    static T Make<T>(string name, Vector3 position, Transform parent = null) where T : Component, new()
    {
        return Place(name, position, parent).AddComponent<T>();
    }

    /// <summary>Registers the scenes and builds the persistent one, as the engine does at start.</summary>
    public static void Start()
    {
        EngineLoop.Reset();
        EngineLoop.RegisterScene("Persistent", BuildPersistent);
        EngineLoop.RegisterScene(MainMenu, () => Make<Camera>("MenuCamera", Vector3.zero));
        EngineLoop.RegisterScene(Level, BuildLevel);
        // Only the persistent scene is built now; the others are built when loaded by name.
        EngineLoop.BuildScene("Persistent");
    }

    static void BuildPersistent()
    {
        Input = new InputActionAsset();
        var gameplay = Input.AddActionMap(GameplayMap);
        var input = Make<StormInput>("StormInput", Vector3.zero);
        // One binding with one action for each InputName value, and the action is named by the
        // enum value's text. Those names are what the hold, release and tap commands take.
        var names = (InputName[])System.Enum.GetValues(typeof(InputName));
        input.bindings = System.Array.ConvertAll(names, inputName => new StormInput.Binding
        {
            name = inputName,
            actions = new[] { new InputActionProperty(gameplay.AddAction(inputName.ToString())) },
        });
        // Only the gameplay map is enabled; the leaderboard map is added with no actions.
        gameplay.Enable();
        Input.AddActionMap(LeaderboardMap);

        var ui = Make<GlobalUI>("GlobalUI", Vector3.zero);
        ui.fonts = new[] { new Font(), new Font() };
        ui.defaultColors = new DefaultColors
        {
            buttonBGDefault = new Color(0.2f, 0.2f, 0.25f),
            buttonBGHover = new Color(0.3f, 0.3f, 0.4f),
            buttonBGActive = new Color(0.4f, 0.4f, 0.6f),
            buttonBorder = Color.black,
            panelBackground = new Color(0.1f, 0.1f, 0.12f, 0.9f),
        };
        ui.settings = new GlobalSettings { globalVolume = 1, effectsVolume = 1, musicVolume = 1, vSyncCount = 1 };
        ui.screenFadeMaterial = new Material();
        // The curve runs from 0 up to 1 at time 0.5 and back to 0 at 1.
        ui.fadeAnimation = Curve(0, 0, 0.5f, 1, 1, 0);
        ui.mainMenuScene = MainMenu;
        ui.levelScenes = new[] { Level };
        ui.sceneState = SceneState.None;
    }

    static void BuildLevel()
    {
        // A box 1 high centred at y -0.5 has its top at y 0. At 400 by 400 around z 100, it spans
        // x -200 to 200 and z -100 to 300.
        var ground = Make<BoxCollider>("Ground", new Vector3(0, -0.5f, 100));
        ground.size = new Vector3(400, 1, 400);
        ground.gameObject.layer = GroundLayer;

        var level = Make<Level>("Level", Vector3.zero);
        // Two finish lines, each a trigger box with its own name and colour. North lies across the
        // track ahead, and East lies to the side.
        level.CheckpointGroups = new[]
        {
            Finish("North", new Vector3(0, 1.5f, 60), new Vector3(20, 3, 2), new Color(0.2f, 0.6f, 1f)),
            Finish("East", new Vector3(40, 1.5f, 30), new Vector3(2, 3, 20), new Color(1f, 0.5f, 0.1f)),
        };

        var player = Make<Player>("Player", Vector3.zero);
        player.CurrentLevel = level;
        player.GroundLayers = 1 << GroundLayer;

        // The body sits 0.9 up. The wheels sit 0.8 ahead and behind with radius 0.45 at height
        // 0.45, so they touch the ground's top at y 0.
        player.Body = Part("Body", new Vector3(0, 0.9f, 0), 0.3f);
        player.Body.mass = 2f;
        player.FrontWheel = Part("FrontWheel", new Vector3(0, 0.45f, 0.8f), 0.45f);
        player.BackWheel = Part("BackWheel", new Vector3(0, 0.45f, -0.8f), 0.45f);
        player.FrontJoint = player.FrontWheel.gameObject.AddComponent<ConfigurableJoint>();
        player.BackJoint = player.BackWheel.gameObject.AddComponent<ConfigurableJoint>();
        var body = player.Body.transform;
        // The visual wheels are children of the body, not of the wheel rigidbodies, and start
        // where the wheels start.
        player.FrontWheelVisualization = Place("FrontWheelVisual", player.FrontWheel.transform.position, body);
        player.BackWheelVisualization = Place("BackWheelVisual", player.BackWheel.transform.position, body);
        player.LookTargetHead = Place("LookTargetHead", new Vector3(0, 1.8f, 0.2f), body).transform;
        player.LookTargetBike = Place("LookTargetBike", new Vector3(0, 0.9f, 0.5f), body).transform;
        player.CharacterAnimator = Make<Animator>("Rider", new Vector3(0, 1.4f, 0), body);
        player.TailAnim = player.CharacterAnimator.gameObject.AddComponent<TailAnimator>();
        player.TechParticles = Make<ParticleSystem>("TechParticles", Vector3.zero, body);
        player.FlipParticles = Make<ParticleSystem>("FlipParticles", Vector3.zero, body);

        player.Cam = Make<Camera>("Camera", new Vector3(0, 2, -5));
        player.CamAnimator = player.Cam.gameObject.AddComponent<Animator>();
        // Matches the camera's starting position above.
        player.CameraBaseOffset = new Vector3(0, 2, -5);

        player.AccelerationForce = 20f;
        player.BrakingForce = 40f;
        player.TiltForwardForce = 300f;
        player.TechBoostStrength = 2f;
        // Keys (0, 30) and (30, 10): the value falls from 30 to 10 as the curve's time goes from 0
        // to 30.
        player.SpeedXTurnAngle = Curve(0, 30, 30, 10);
        // A single key gives a constant curve: 1 at every time.
        player.GroundCrouchCurve = Curve(0, 1);
        player.SpeedXJumpStrength = Curve(0, 1);
        player.AirTurnCurve = Curve(0, 0, 0.5f, 1);
        player.Gears = new[] { 5f, 10f, 20f, 30f };
        player.SpeedRTCP = new RTPC();
        player.AccelRTCP = new RTPC();
        player.BrakingRTCP = new RTPC();
        player.SlideRTCP = new RTPC();
        player.OnGroundRTCP = new RTPC();
        player.RpmRTCP = new RTPC();
        player.GameplayMusicStart = new AK.Wwise.Event();
        player.GameplayMusicStop = new AK.Wwise.Event();
        player.InputSettings = Input;
        player.GameplayActionMapName = GameplayMap;
        player.LeaderboardActionMapName = LeaderboardMap;
        // Opacity rises from 0 to 1 over the first tenth, holds, and drops to 0 over the last
        // tenth. The location curve goes from -50 to 0 over the first tenth and then stays 0.
        player.TextOpacityFadeCurve = Curve(0, 0, 0.1f, 1, 0.9f, 1, 1, 0);
        player.TextLocationFadeCurve = Curve(0, -50, 0.1f, 0, 1, 0);
        player.BlackFadeCurve = Curve(0, 0, 1, 1);
        player.Leaderboard = Document("Leaderboard.uxml");
        player.EndGameDocument = Document("EndGame.uxml");

        var effects = Make<EffectsManager>("Effects", Vector3.zero);
        effects.PlayerCtrl = player;
        effects.Cams = new[] { player.Cam };
        effects.Effects = effects.gameObject.AddComponent<Volume>();
        // The profile carries a depth-of-field override for the effects manager to drive.
        effects.Effects.profile = new VolumeProfile();
        effects.Effects.profile.Add<DepthOfField>();
        // The dust is parented to the back wheel, so it follows that wheel.
        effects.RearWheelParticles = Make<ParticleSystem>("RearWheelDust", Vector3.zero, player.BackWheel.transform);
        effects.SpeedXFocalLength = Curve(0, 50, 40, 120);
        effects.SpeedXFOV = Curve(0, 60, 40, 90);
        effects.SpeedXParticleSpeed = Curve(0, 0, 40, 8);
        effects.SpeedXParticleAngle = Curve(0, 10, 40, 60);

        // One flag 4 to the right at z 20, and one 4 to the left at z 40.
        foreach (var position in new[] { new Vector3(4, 0, 20), new Vector3(-4, 0, 40) })
        {
            // A flag's local y runs along the track, so its side tells which way the bike passes.
            var flag = Make<FlagsEffect>("Flag", position);
            // Euler(90, 0, 0) turns local y onto world +z.
            flag.transform.rotation = Quaternion.Euler(90, 0, 0);
            flag.Anim = flag.gameObject.AddComponent<Animator>();
        }
    }

    static CheckpointGroup Finish(string name, Vector3 position, Vector3 size, Color color)
    {
        var box = Make<BoxCollider>("Finish" + name, position);
        box.size = size;
        box.isTrigger = true;
        var checkpoint = box.gameObject.AddComponent<Checkpoint>();
        // The checkpoint, its trigger box and the relay that reports the bike entering all share
        // one object.
        checkpoint.Trigger = box.gameObject.AddComponent<TriggerRelay>();
        return new CheckpointGroup { Finish = checkpoint, Name = name, Col = color };
    }

    static Rigidbody Part(string name, Vector3 position, float radius)
    {
        // The collider's object also gets the rigidbody that is returned; a child object holds the
        // mesh renderer.
        var sphere = Make<SphereCollider>(name, position);
        sphere.radius = radius;
        Make<MeshRenderer>(name + "Mesh", position, sphere.transform);
        return sphere.gameObject.AddComponent<Rigidbody>();
    }

    static UIDocument Document(string view)
    {
        var document = Make<UIDocument>(view, Vector3.zero);
        // The uxml file is read from beside the running program, so it must sit there.
        document.visualTreeAsset = VisualTreeAsset.Load(System.IO.Path.Combine(System.AppContext.BaseDirectory, view));
        return document;
    }
}
