/*
 * Runs the game's top-level flow each frame: a scene state machine that switches between the main
 * menu and a level, loads and unloads those scenes additively, drives a full-screen fade, and
 * draws the immediate-mode Clay menus and HUD. Level switches are delayed: a button sets
 * nextLevelIdx and loadNextLevelAt, HandleFade fades toward the switch meanwhile, and Update
 * performs the switch once the time is reached. All UI drawing must happen between
 * clayUI.StartUpdate and clayUI.EndUpdate. TextSettings carries per-text styling, and SyncedBuffer
 * pairs a CPU array with a GPU structured buffer of the same length.
 */
using System;
using UnityEngine;
using Clay_cs;
using Color = UnityEngine.Color;
using static Clay_cs.Clay;
using static ClayUI;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;
using static UnityEngine.GraphicsBuffer;

/// <summary>
/// Text style passed to ClayUI text calls; as a struct it is copied on assignment, so callers edit
/// their own copy.
/// </summary>
public struct TextSettings {
    public ushort fontId;
    public ushort fontSize;
    public float wobbleAmplitude;
    public float wobbleSpeed;
    public TextAnchor anchor;
    public Color color;

    /// <summary>
    /// Font id 1 at size 32, no wobble, centered and white.
    /// </summary>
    public static TextSettings Default() => new() {
        fontId = 1,
        fontSize = 32,
        wobbleAmplitude = 0,
        wobbleSpeed = 0,
        anchor = TextAnchor.MiddleCenter,
        color = Color.white
    };

    /// <summary>
    /// Same as Default but with font size 20.
    /// </summary>
    public static TextSettings DefaultSmall() {
        TextSettings tmp = Default();
        tmp.fontSize = 20;
        return tmp;
    }

    /// <summary>
    /// Sets the size on this copy and returns it, so Default().Size(48) yields a modified copy
    /// without touching any other value.
    /// </summary>
    public TextSettings Size(ushort fontSize) {
        this.fontSize = fontSize;
        return this;
    }

    /// <summary>
    /// Takes font, size and color from the Clay config; any alignment other than LEFT or RIGHT
    /// becomes centered, vertical placement is always middle, and wobble stays 0.
    /// </summary>
    public static TextSettings FromConfig(Clay_TextElementConfig config) {
        TextSettings ret = Default();
        ret.fontId = config.fontId;
        ret.fontSize = config.fontSize;
        ret.anchor = config.textAlignment switch {
            Clay_TextAlignment.LEFT => TextAnchor.MiddleLeft,
            Clay_TextAlignment.RIGHT => TextAnchor.MiddleRight,
            _ => TextAnchor.MiddleCenter,
        };
        ret.color = ToUnityColor(config.textColor);
        return ret;
    }
}

/// <summary>
/// The GPU buffer is structured, with a stride of Unsafe.SizeOf&lt;T&gt;, and has the same element
/// count as cpuBuffer.
/// </summary>
public class SyncedBuffer<T> {
    public T[] cpuBuffer;
    public GraphicsBuffer gpuBuffer;

    public SyncedBuffer(int maxElementCount) {
        cpuBuffer = new T[maxElementCount];
        gpuBuffer = new GraphicsBuffer(Target.Structured, maxElementCount, Unsafe.SizeOf<T>());
    }

    /// <summary>
    /// Copies cpuBuffer[0..uploadCount) to the start of the GPU buffer; uploadCount must not exceed
    /// the constructor's maxElementCount.
    /// </summary>
    public void Upload(int uploadCount) {
        gpuBuffer.SetData(cpuBuffer, 0, 0, uploadCount);
    }
}

/// <summary>
/// Scene and menu controller, reachable through the static instance.
/// </summary>
public class GlobalUI : MonoBehaviour {
    public ClayUI clayUI = new ClayUI();

    public static GlobalUI instance = null;
    public Font[] fonts = new Font[0];
    public Texture2D[] textures = new Texture2D[0];
    public GlobalSettings settings;
    public GlobalSettings backupSettings; // Settings before opening settings menu
    public GameMenuState gameMenuState;
    /// <summary>
    /// Pending scene switch: -1 means none, 0 means main menu, and any positive value starts the
    /// game.
    /// </summary>
    int nextLevelIdx = -1; 
    public MainMenuState mainMenuState;
    public SceneState sceneState = SceneState.Playing;
    public string mainMenuScene;
    public string[] levelScenes;
    public float fadeDuration = 0.5f;
    public AnimationCurve fadeAnimation;
    public Material screenFadeMaterial;
    float lastMainMenuOpenTime;
    /// <summary>
    /// Time.time at which the pending switch in nextLevelIdx is carried out.
    /// </summary>
    float loadNextLevelAt;
    public DefaultColors defaultColors = new();

    /// <summary>
    /// A second instance only logs an error and still replaces instance; fonts and textures must be
    /// assigned before this runs, since Init receives them here.
    /// </summary>
    public void Awake() {
        if (instance != null) Debug.LogError("Multiple GlobalUI!");
        instance = this;
        clayUI.Init(fonts, textures);
    }

    public void Update() {
        // disable time when in pause menu
        Time.timeScale = (sceneState == SceneState.Playing && gameMenuState == GameMenuState.Paused) ? 0 : 1;

        // default to main menu
        if (sceneState == SceneState.None) sceneState = SceneState.MainMenu;

        // after a delay, switch levels
        if (nextLevelIdx >= 0 && Time.time >= loadNextLevelAt) {
            // The switch fires after fadeDuration has passed, when the screen has finished fading
            // in.
            if (nextLevelIdx == 0) LoadMainMenu();
            else LoadGame();
            // Cleared so the switch happens only once and HandleFade stops fading in.
            nextLevelIdx = -1;
        }

        // Fade is set before the UI pass, so the material value reflects this frame's state.
        HandleFade();
        // Main menu and level handlers both emit UI, so they must run inside this Start/End pair.
        clayUI.StartUpdate();
        HandleMainMenu();
        HandleLevel();
        clayUI.EndUpdate();
    }

    public static bool IsSceneLoaded(string sceneName) => SceneManager.GetSceneByName(sceneName).isLoaded;
    /// <summary>
    /// Checks isLoaded first, so calling it every frame with an unchanged condition loads or
    /// unloads the scene at most once.
    /// </summary>
    public static void LoadSceneAdditiveIf(string scene, bool condition) {
        bool loaded = IsSceneLoaded(scene);
        if (condition && !loaded) {
            SceneManager.LoadScene(scene, LoadSceneMode.Additive);
        } else if (!condition && loaded) {
            SceneManager.UnloadSceneAsync(scene);
        }
    }
    /// <summary>
    /// Only ever makes a scene active; a false condition leaves the active scene unchanged, and a
    /// scene not yet loaded is skipped until a later frame.
    /// </summary>
    public static void SetSceneActiveIf(string sceneName, bool condition) {
        if (condition) {
            Scene scene = SceneManager.GetSceneByName(sceneName);
            if (scene.isLoaded) {
                SceneManager.SetActiveScene(scene);
            }
        }
    }

    /// <summary>
    /// Opens a horizontal row with a label column 15% wide and returns the row still open, so the
    /// caller's using block adds controls into it and closes it.
    /// </summary>
    ElemHandle SettingsEntryTextWrap(string text) {
        var ret = new Box(text + "_wrap").DirectionHorizontal().Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fit(10)).Build();
        using (new Box(text + "_textwarp").ChildAlign(0, Clay_LayoutAlignmentY.Center).Sizing(Clay_SizingAxis.Percent(0.15f), Clay_SizingAxis.Fit(10)).Build()) {
            Text(text, TextSettings.DefaultSmall());
        }
        return ret;
    }

    /// <summary>
    /// The value label always shows value times 100 with no decimals, e.g. 0.35 becomes "35%",
    /// whatever min and max are. Settings are applied when the slider reports a click.
    /// </summary>
    BoxData SettingsEntrySlider(string text, ref float value, float min=0, float max=1) {
        using (SettingsEntryTextWrap(text)) {
            var ret = SliderFloat(new Box(text).Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fixed(30)), ref value, min, max);
            using (new Box(text+"_valwrap").ChildAlign(Clay_LayoutAlignmentX.Right, Clay_LayoutAlignmentY.Center).Sizing(Clay_SizingAxis.Fixed(100), Clay_SizingAxis.Fit(10)).Build()) {
                Text((value * 100).ToString("F0")+"%", TextSettings.DefaultSmall());
            }
            if (ret.wasClicked) settings.Apply();
            return ret;
        }
    }

    BoxData SettingsEntryDropdown<T>(string id, string title, ref T value, DropdownOption<T>[] options) where T : IEquatable<T> {
        using (SettingsEntryTextWrap(title)) {
            var ret = Dropdown<T>(id, new Box(id + "_outer").DefaultButton(), ref value, options, TextSettings.DefaultSmall());
            // Empty 100-wide box, disposed at once, taking the place of the slider rows' 100-wide
            // value column.
            new Box(id + "_spacer").Sizing(Clay_SizingAxis.Fixed(100), Clay_SizingAxis.Fixed(10)).Build().Dispose();
            if (ret.wasClicked) settings.Apply();
            return ret;
        }
    }

    /// <summary>
    /// Maps remaining time to the first half of the curve: remaining == duration gives curve(0),
    /// remaining 0 gives curve(0.5). With duration 0.5 and 0.25 remaining it evaluates curve(0.25).
    /// A duration of 0 or less means fadeDuration.
    /// </summary>
    public float FadeIn(float remainingTime, float duration = 0) { 
        float _duration = duration <= 0? fadeDuration: duration;
        return fadeAnimation.Evaluate((1-Mathf.Clamp01(remainingTime / _duration))*0.5f); 
    }
    /// <summary>
    /// Maps to the second half of the curve: remaining == duration gives curve(0.5), remaining 0
    /// gives curve(1). With duration 0.5 and 0.25 remaining it evaluates curve(0.75).
    /// </summary>
    public float FadeOut(float remainingTime, float duration = 0) {
        float _duration = duration <= 0 ? fadeDuration : duration;
        return fadeAnimation.Evaluate(0.5f+0.5f*Mathf.Clamp01((1-remainingTime / _duration))); 
    }
    /// <summary>
    /// Resets _Progress to 0 each frame, then the first matching case below overrides it; every
    /// material access tolerates a null material.
    /// </summary>
    public void HandleFade() {
        Player player = Player.instance;
        screenFadeMaterial?.SetFloat("_Progress", 0);

        // game will reset soon or has just loaded
        if (nextLevelIdx >= 0) {
            // Fading in toward the pending switch, using the time left until loadNextLevelAt.
            screenFadeMaterial?.SetFloat("_Progress", FadeIn(loadNextLevelAt - Time.time));
            return;
        }

        if (sceneState == SceneState.MainMenu && Time.time - lastMainMenuOpenTime < fadeDuration) {
            // For fadeDuration after LoadMainMenu, fades out using the time left in that window.
            screenFadeMaterial?.SetFloat("_Progress", FadeOut(fadeDuration-(Time.time - lastMainMenuOpenTime)));
            return;
        }

        // main menu starting game, the level is loading
        if (!player && mainMenuState == MainMenuState.LoadingGame) {
            // Holds a raw progress of 0.5 while the level scene has no player yet.
            screenFadeMaterial?.SetFloat("_Progress", 0.5f);
            return;
        }

        // currently resetting, fading back out
        if (player && player.State.RunTime < 0) {
            screenFadeMaterial?.SetFloat("_Progress", FadeOut(-player.State.RunTime));
            return;
        }
    }

    /// <summary>
    /// Recording the open time starts the main menu fade-out in HandleFade.
    /// </summary>
    public void LoadMainMenu() {
        sceneState = SceneState.MainMenu;
        mainMenuState = MainMenuState.Startup;
        lastMainMenuOpenTime = Time.time;
    }
    public void LoadGame() {
        sceneState = SceneState.Playing;
        gameMenuState = GameMenuState.Playing;
    }

    /// <summary>
    /// Loads and activates the menu scene while in MainMenu and unloads it otherwise, every frame,
    /// before drawing anything.
    /// </summary>
    void HandleMainMenu() {
        LoadSceneAdditiveIf(mainMenuScene, sceneState == SceneState.MainMenu);
        SetSceneActiveIf(mainMenuScene, sceneState == SceneState.MainMenu);
        if (sceneState != SceneState.MainMenu) return;

        if (mainMenuState == MainMenuState.Startup) {
            using (new Box("floatingtitle").ChildAlignCenter().Floating(Clay_FloatingAttachPointType.CENTER_TOP, Clay_FloatingAttachPointType.CENTER_TOP).Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fit()).Build()) {
                var settings = TextSettings.Default();
                settings.fontSize = 100;
                settings.wobbleAmplitude = 0.01f;
                settings.wobbleSpeed = 1;
                // Title alpha ramps from 0 to 1 over the first second since the level loaded.
                settings.color = new(1, 1, 1, Mathf.Clamp01(Time.timeSinceLevelLoad * 1));
                Text("Stormrunner", settings);
            }
            using (new Box("titlescreen").ChildAlign(0, Clay_LayoutAlignmentY.Center).Build()) {
                using (new Box("mainmenu").ChildAlign(Clay_LayoutAlignmentX.Right, Clay_LayoutAlignmentY.Top).Padding(0,60,60,60).Sizing(Clay_SizingAxis.Percent(0.3f), Clay_SizingAxis.Percent(0.5f)).DirectionVertical().Gap(5).Build()) {
                    if (Button(new Box("startbutton").DefaultButton().Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fixed(100)), "Play", TextSettings.Default().Size(48)).wasClicked) {
                        // Schedules the switch to the game (index 1) after one fade, and marks the
                        // menu as loading.
                        loadNextLevelAt = Time.time + fadeDuration;
                        nextLevelIdx = 1;
                        mainMenuState = MainMenuState.LoadingGame;
                    }
                    Spacer();
                    if (Button("Settings").wasClicked) {
                        mainMenuState = MainMenuState.Settings;
                        // Keeps the settings held at the moment the menu opens so Cancel can
                        // assign them back.
                        backupSettings = settings;
                    }
                    if (Button("Quit").wasClicked) {
                        Application.Quit();
                    }
                }
            }
        } else if (mainMenuState == MainMenuState.Settings) {
            using (new Box("titlescreen").ChildAlign(Clay_LayoutAlignmentX.Right, Clay_LayoutAlignmentY.Center).Build()) {
                using (new Box("settingsscreen").Sizing(Clay_SizingAxis.Percent(0.7f), Clay_SizingAxis.Percent(0.7f)).BackgroundColor(GetDefaultStyle().panelBackground).DirectionVertical().Padding(20).Gap(10).Border(1, Color.black).Build()) {
                    Text("Settings", TextSettings.Default().Size(48));
                    Text("Audio");
                    // Sliders edit the settings fields in place through ref.
                    SettingsEntrySlider("Global Volume", ref settings.globalVolume, 0, 1);
                    SettingsEntrySlider("Effects Volume", ref settings.effectsVolume, 0, 1);
                    SettingsEntrySlider("Music Volume", ref settings.musicVolume, 0, 1);
                    Text("Display");
                    SettingsEntryDropdown("VSync", "VSync", ref settings.vSyncCount, GlobalSettings.vsyncOptions);
                    Spacer();
                    using (new Box("footer").Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fit(10)).DirectionHorizontal().Gap(20).Build()) {
                        Spacer();
                        if (ButtonSmall("Cancel", TextSettings.Default()).wasClicked) {
                            // Restores the stored settings and applies them, undoing changes
                            // already applied by the sliders or dropdown.
                            settings = backupSettings;
                            settings.Apply();
                            mainMenuState = MainMenuState.Startup;
                        }
                        if (ButtonSmall("Save", TextSettings.Default()).wasClicked) {
                            settings.Apply();
                            mainMenuState = MainMenuState.Startup;
                        }
                    }
                }
            }
        }
    }

    void HandleLevel() {
        // Only the first entry of levelScenes is ever loaded.
        LoadSceneAdditiveIf(levelScenes[0], sceneState == SceneState.Playing);
        SetSceneActiveIf(levelScenes[0], sceneState == SceneState.Playing);
        if (sceneState != SceneState.Playing) return;

        Player player = Player.instance;
        // No UI is drawn for the level until a player exists, e.g. while the scene is still
        // loading.
        if (player == null) return;

        if (gameMenuState == GameMenuState.Paused) {
            // The Menu input is read before drawing, so pressing it closes the pause menu within
            // the same frame.
            if (StormInput.GetButtonWasPressed(InputName.Menu)) gameMenuState = GameMenuState.Playing;
            using (new Box("pausescreen").ChildAlignCenter().Build()) {
                using (new Box("pausemenu").Sizing(Clay_SizingAxis.Fit(400), Clay_SizingAxis.Fit()).Padding(15).ChildAlignCenter().DirectionVertical().BackgroundColor(GetDefaultStyle().panelBackground).Border(1, Color.black).Gap(10).Build()) {
                    Text("Paused", TextSettings.Default().Size(48));
                    if (Button(new Box("continue").DefaultButton(), "Continue").wasClicked) {
                        gameMenuState = GameMenuState.Playing;
                    }
                    if (Button(new Box("resetbutton").DefaultButton(), "Reset").wasClicked) {
                        player.ResetRun();
                    }
                    if (Button("UI Debug").wasClicked) {
                        Clay_cs.Clay.SetDebugModeEnabled(true);
                    }
                    if (Button("Replay Debug").wasClicked) {
                        player.SetDebugReplayMode(!player.WantDebugReplayMode);
                    }
                    // Wraps the Main Menu button in a disabled region; if it reports a click it
                    // schedules a switch to index 0 after one fade.
                    StartDisabled();
                    if (Button(new Box("mainmenubutton").DefaultButton(), "Main Menu").wasClicked) {
                        gameMenuState = GameMenuState.LoadingMenu;
                        nextLevelIdx = 0;
                        loadNextLevelAt = Time.time + fadeDuration;
                    }
                    EndDisabled();
                }
            }
        } else if (gameMenuState == GameMenuState.Playing) {
            if (StormInput.GetButtonWasPressed(InputName.Menu)) gameMenuState = GameMenuState.Paused;
            using (new Box("gamescreen").Build()) {
                using (new Box("gametopleft").Floating(Clay_FloatingAttachPointType.LEFT_TOP, Clay_FloatingAttachPointType.LEFT_TOP).Padding(0,20,0,0).Fit().Build()) {
                    // After completion the last run time is shown, otherwise the current one; the
                    // timer stays hidden while the time is negative or before the first attempt.
                    float time = player.CurrentLevel.IsCompleted ? player.State.LastRunTime : player.State.RunTime;
                    if (time >= 0 && player.attemptCounter > 0) { // run is complete
                        Text(time.ToString("F3"), TextSettings.Default().Size(48));
                    }
                }
            }
        }
        // Runs in both paused and playing states, inside the same UI frame.
        player.ReplayUI();
    }

    void RenderCountdownNumber(string text, float distance, float progress, ushort fontSize) {
        // Only the first 3/4 of progress slides the number, from -distance/2 to +distance/2.
        // Outside that nothing is drawn.
        float p = progress / 0.75f;
        if (p <= 0 || p >= 1) return;
        // Example: distance 100, progress 0.375 gives p 0.5 and a vertical offset of 0, the
        // midpoint of the slide.
        using (new Box(text+"_frame").FloatingCenter(0, -distance / 2 + p * distance).Build()) {
            Text(text, TextSettings.Default().Size(fontSize));
        }
    }

    /// <summary>
    /// Falls back to a new DefaultColors when no GlobalUI instance exists.
    /// </summary>
    public static DefaultColors GetDefaultStyle() => instance == null? new DefaultColors() : instance.defaultColors;

    /// <summary>
    /// Releases the ClayUI resources created by Init in Awake.
    /// </summary>
    private void OnDestroy() {
        clayUI.Destroy();
    }
}
