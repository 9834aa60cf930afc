/*
 * Tests drive the game's menus and ClayUI's widgets, then read back the render commands that
 * ClayUI.instance left from the last frame. Session.Start or Session.StartLevel brings the game
 * up. Session.Run then plays scripted commands such as clicks on a label, mouse moves, button
 * presses and frame counts. Some tests instead call Frame with a layout of their own to exercise a
 * single widget, pressing and releasing Mouse.current between frames. The helpers pick commands by
 * type or text, find the rectangle behind a text, and turn an element's box into a mouse command.
 */
using System;
using System.Linq;
using Clay_cs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// Only the first lastElementCount entries are read, the commands that the last EndUpdate left;
    /// anything past that count is not part of the last frame.
    /// </summary>
    static UIElementData[] Of(Clay_RenderCommandType type)
    {
        return ClayUI.instance.lastElements.Take(ClayUI.instance.lastElementCount).Where(e => e.commandType == type).ToArray();
    }

    static UIElementData[] Texts => Of(Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_TEXT);

    static UIElementData Text(string text) => Texts.First(e => e.text == text);

    static string MouseAt(UIElementData e, float fraction = 0.5f)
    {
        // The x coordinate is taken at the given fraction of the width, but y is always the
        // vertical centre, and it is flipped against Screen.height. For example, pos (100, 200)
        // and size (80, 40) give "mouse 140 860".
        return $"mouse {e.gpu.pos.x + e.gpu.size.x * fraction} {Screen.height - (e.gpu.pos.y + e.gpu.size.y / 2)}";
    }

    /// <summary>
    /// The absolute differences of all four channels are summed, so the whole colour must lie
    /// within 0.001 in total, not per channel.
    /// </summary>
    static bool Near(Color c, Vector4 v) => Math.Abs(c.r - v.x) + Math.Abs(c.g - v.y) + Math.Abs(c.b - v.z) + Math.Abs(c.a - v.w) < 1e-3f;

    /// <summary>The last rectangle drawn under the element's top left corner.</summary>
    static UIElementData BoxOf(UIElementData e)
    {
        // Left and top edges count as inside and right and bottom edges do not. Last throws if no
        // rectangle contains the corner.
        return Of(Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_RECTANGLE).Last(r => r.gpu.pos.x <= e.gpu.pos.x && e.gpu.pos.x < r.gpu.pos.x + r.gpu.size.x
            && r.gpu.pos.y <= e.gpu.pos.y && e.gpu.pos.y < r.gpu.pos.y + r.gpu.size.y);
    }

    /// <summary>One frame of ClayUI called directly, as GlobalUI.Update calls it.</summary>
    static void Frame(Action build)
    {
        // Input is updated before StartUpdate so that presses and releases made since the previous
        // frame reach the widgets built in this frame.
        InputSystem.Update();
        ClayUI.instance.StartUpdate();
        build();
        ClayUI.instance.EndUpdate();
    }

    [Fact]
    public void StartOpensMainMenuWithFadingTitleButtonsAndScreenFade()
    {
        Session.Start();
        var ui = GlobalUI.instance;
        Assert.True(SceneManager.GetSceneByName(Scenes.MainMenu).isLoaded);
        // The fade is read at once after start, before any frame has run, so it is still above
        // zero.
        var fade = ui.screenFadeMaterial.GetFloat("_Progress");
        // The title is the one text at size 100.
        var title = Texts.First(e => e.textSettings.fontSize == 100);
        Assert.Equal((0.01f, 1f), (title.textSettings.wobbleAmplitude, title.textSettings.wobbleSpeed));
        Assert.All(new[] { "Play", "Settings", "Quit" }, name => Text(name));
        Assert.True(fade > 0);
        Session.Run("frames 30");
        Assert.Equal(0f, ui.screenFadeMaterial.GetFloat("_Progress"));
        // After 30 frames the screen fade has reached zero, and the title's alpha has risen by at
        // least 0.3 but is still below full.
        Assert.InRange(Texts.First(e => e.textSettings.fontSize == 100).gpu.color.w, title.gpu.color.w + 0.3f, 0.99f);
    }

    [Fact]
    public void SettingsSlidersDropdownSaveAndCancel()
    {
        Session.Start();
        var ui = GlobalUI.instance;
        Session.Run("click Settings", "frames 1");
        Assert.Equal(MainMenuState.Settings, ui.mainMenuState);
        // The slider tracks are the 4-high rectangles; the check at the end shows their order is
        // global, effects, music.
        var lines = Of(Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_RECTANGLE).Where(e => e.gpu.size.y == 4).ToArray();
        var ends = new[] { 0.5f, 0.75f, 0.9f };
        for (int i = 0; i < 3; i++)
        {
            // Pressing at a quarter of the track already sets 25% before release. Dragging while
            // held and then releasing leaves the value at the end point.
            Session.Run(MouseAt(lines[i], 0.25f), "frames 1", "down", "frames 1");
            Assert.Equal("25%", Texts.Where(e => e.text.EndsWith("%")).ElementAt(i).text);
            Session.Run(MouseAt(lines[i], ends[i]), "frames 1", "up", "frames 1");
            Assert.Equal($"{ends[i] * 100}%", Texts.Where(e => e.text.EndsWith("%")).ElementAt(i).text);
        }
        // Rounded to three places because the values come from mouse positions and carry float
        // error.
        Assert.Equal(new[] { 0.5f, 0.75f, 0.9f }, new[] { ui.settings.globalVolume, ui.settings.effectsVolume, ui.settings.musicVolume }.Select(v => MathF.Round(v, 3)));

        // The dropdown opens, a second click closes it, and a choice sets vsync and closes it.
        Session.Run("click One Frame (Default)");
        Assert.Contains(Texts, e => e.text == "Two Frames");
        Session.Run("click One Frame (Default)");
        Assert.DoesNotContain(Texts, e => e.text == "Two Frames");
        Session.Run("click One Frame (Default)", "click Two Frames", "frames 1");
        Assert.Equal(2, QualitySettings.vSyncCount);
        // "Three Frames" is one of the dropdown's choices, so its absence shows that picking a
        // choice closed the list.
        Assert.DoesNotContain(Texts, e => e.text == "Three Frames");
        Session.Run("click Save", "frames 1");
        Assert.Equal(MainMenuState.Startup, ui.mainMenuState);
        Assert.Equal(2, ui.settings.vSyncCount);

        // The menu is opened again, global volume is dragged to 10% and vsync is changed to four
        // frames. Both take effect at once, and then Cancel must restore the saved 0.5 and 2 in
        // settings and in QualitySettings.
        Session.Run("click Settings", MouseAt(lines[0], 0.1f), "frames 1", "down", "frames 1", "up", "frames 1");
        // The dropdown now shows "Two Frames" as its label because that value was saved above.
        Session.Run("click Two Frames", "click Four Frames");
        Assert.Equal(4, QualitySettings.vSyncCount);
        Assert.Equal(0.1f, ui.settings.globalVolume, 3);
        Session.Run("click Cancel");
        Assert.Equal(MainMenuState.Startup, ui.mainMenuState);
        Assert.Equal(0.5f, ui.settings.globalVolume, 3);
        Assert.Equal(2, ui.settings.vSyncCount);
        Assert.Equal(2, QualitySettings.vSyncCount);
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        Session.Start();
        Session.Run("click Quit");
        Assert.False(EngineLoop.Running);
    }

    [Fact]
    public void PauseMenuButtonsTakeClicksButDisabledMainMenuTakesNone()
    {
        Session.StartLevel();
        var ui = GlobalUI.instance;
        Session.Run("tap Menu", "frames 1");
        Assert.Equal(GameMenuState.Paused, ui.gameMenuState);
        // The Main Menu button in the pause menu is disabled: even after 60 frames the game is
        // still paused and playing, and Run returns an empty string.
        Assert.Equal("", Session.Run("click Main Menu", "frames 60"));
        Assert.Equal(GameMenuState.Paused, ui.gameMenuState);
        Assert.Equal(SceneState.Playing, ui.sceneState);
        Session.Run("click Continue");
        Assert.Equal(GameMenuState.Playing, ui.gameMenuState);
    }

    [Fact]
    public void ButtonHoverHeldClickAndNestedDisabledBlocks()
    {
        Session.Start();
        BoxData a = default, b = default;
        void Ui()
        {
            ClayUI.EndDisabled(); // one too many: ignored, the count stays at zero
            a = ClayUI.Button("Alpha");
            // Disabling nests by count: two starts and one end leave Beta disabled, and the last
            // end brings the count back to zero.
            ClayUI.StartDisabled();
            ClayUI.StartDisabled();
            ClayUI.EndDisabled();
            b = ClayUI.Button("Beta");
            ClayUI.EndDisabled();
        }
        Frame(Ui);
        var style = GlobalUI.GetDefaultStyle();
        Session.Run(MouseAt(Text("Alpha")));
        Frame(Ui);
        Frame(Ui);
        Assert.Equal((true, false, false), (a.isHovered, a.isDown, a.wasClicked));
        Assert.True(Near(style.buttonBGHover, BoxOf(Text("Alpha")).gpu.color));
        Mouse.current.leftButton.Press();
        Frame(Ui);
        Assert.Equal((true, true, false), (a.isHovered, a.isDown, a.wasClicked));
        Assert.True(Near(style.buttonBGActive, BoxOf(Text("Alpha")).gpu.color));
        Mouse.current.leftButton.Release();
        Frame(Ui);
        // Wasclicked is set in the frame in which the button is released. The next frame clears it
        // again.
        Assert.Equal((false, true), (a.isDown, a.wasClicked));
        Frame(Ui);
        Assert.False(a.wasClicked);

        Session.Run(MouseAt(Text("Beta")));
        Mouse.current.leftButton.Press();
        Frame(Ui);
        // The copy taken while the button is pressed shows that the disabled Beta was neither
        // hovered nor down. After release it reports no click either.
        var held = b;
        Mouse.current.leftButton.Release();
        Frame(Ui);
        Assert.Equal((false, false, false, false), (held.isHovered, held.isDown, b.isHovered, b.wasClicked));
    }

    [Fact]
    public void EndUpdateLeavesRectanglesBordersTextsAndDropsFramesOver512Commands()
    {
        Session.Start();
        // The colour and wobble set here must reach the text command unchanged.
        var settings = TextSettings.Default().Size(40);
        settings.color = new Color(0, 0, 1, 1);
        settings.wobbleAmplitude = 0.5f;
        settings.wobbleSpeed = 2;
        Frame(() =>
        {
            using (new Box("panel").Sizing(Clay_SizingAxis.Fixed(300), Clay_SizingAxis.Fixed(200)).Padding(10).BackgroundColor(new Color(1, 0, 0, 0.5f)).Radius(6).Border(2, Color.black).Build())
            {
                ClayUI.Text("Hello", settings);
            }
        });
        var rect = Of(Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_RECTANGLE).Single();
        var border = Of(Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_BORDER).Single();
        var text = Texts.Single();
        // One rectangle, one border and one text: the box's background and border each give a
        // command.
        Assert.Equal(3, ClayUI.instance.lastElementCount);
        // The border shares the rectangle's bounds, and the text starts at (10, 10) because of the
        // padding of 10.
        Assert.All(new[] { rect, border }, e => Assert.Equal((new Vector2(0, 0), new Vector2(300, 200)), (e.gpu.pos, e.gpu.size)));
        Assert.True(Near(new Color(1, 0, 0, 0.5f), rect.gpu.color));
        Assert.Equal((new Vector4(6, 6, 6, 6), new Vector4(2, 2, 2, 2)), (rect.gpu.borderRadius, border.gpu.borderSize));
        Assert.True(Near(Color.black, border.gpu.borderColor));
        Assert.Equal(("Hello", new Vector2(10, 10), (ushort)40), (text.text, text.gpu.pos, text.textSettings.fontSize));
        Assert.True(Near(settings.color, text.gpu.color));
        Assert.Equal((0.5f, 2f), (text.textSettings.wobbleAmplitude, text.textSettings.wobbleSpeed));

        // 513 texts exceed the 512-command limit, so the frame is dropped and the previous frame's
        // three commands stay. Exactly 512 are accepted.
        Frame(() => Enumerable.Range(0, 513).ToList().ForEach(i => ClayUI.Text("t" + i)));
        Assert.Equal(3, ClayUI.instance.lastElementCount);
        Assert.Equal("Hello", Texts.Single().text);
        Frame(() => Enumerable.Range(0, 512).ToList().ForEach(i => ClayUI.Text("t" + i)));
        Assert.Equal(512, ClayUI.instance.lastElementCount);
    }

    [Fact]
    public void ButtonSmallPadsItsTextAndSpacerPushesItToTheEnd()
    {
        Session.Start();
        Frame(() =>
        {
            using (new Box("row").Sizing(Clay_SizingAxis.Fixed(600), Clay_SizingAxis.Fit()).DirectionHorizontal().Build())
            {
                ClayUI.Spacer();
                ClayUI.ButtonSmall("Small");
            }
        });
        var text = Text("Small");
        var button = BoxOf(text);
        // The spacer takes the free width, so the button's right edge lands on the row's fixed
        // 600.
        Assert.Equal(600, button.gpu.pos.x + button.gpu.size.x, 3);
        // ButtonSmall pads 20 left and right and 5 top and bottom, which gives the size
        // differences of 40 and 10.
        Assert.Equal((20f, 5f), (text.gpu.pos.x - button.gpu.pos.x, text.gpu.pos.y - button.gpu.pos.y));
        Assert.Equal((40f, 10f), (button.gpu.size.x - text.gpu.size.x, button.gpu.size.y - text.gpu.size.y));
        Assert.Equal(20, text.textSettings.fontSize);
    }

    [Fact]
    public void SliderIntClampsTruncatesADragAndPlacesItsHandle()
    {
        Session.Start();
        int value = 150;
        BoxData data = default;
        // The range is 10 to 20, so the first frame clamps the starting 150 down to 20.
        void Ui() => data = ClayUI.SliderInt(new Box("slider").Sizing(Clay_SizingAxis.Fixed(400), Clay_SizingAxis.Fixed(30)), ref value, 10, 20);
        Frame(Ui);
        Assert.Equal(20, value);
        var line = Of(Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_RECTANGLE).First(e => e.gpu.size.y == 4);
        // At 0.55 of the 400-wide track the value is 10 + 0.55 * 10 = 15.5, which the slider
        // truncates to 15.
        Session.Run(MouseAt(line, 0.55f));
        Mouse.current.leftButton.Press();
        Frame(Ui);
        Assert.Equal((true, true, false), (data.isHovered, data.isDown, data.wasClicked));
        Mouse.current.leftButton.Release();
        Frame(Ui);
        Assert.Equal((false, true), (data.isDown, data.wasClicked));
        Assert.Equal(15, value);
        var handle = Of(Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_RECTANGLE).First(e => e.gpu.size.x == 15);
        // Value 15 is half the range, so the 15-wide handle is centred 200 in, and its height of
        // 30 is centred on the 4-high track.
        Assert.Equal(line.gpu.pos.x + 200, handle.gpu.pos.x + 7.5f, 3);
        Assert.Equal(line.gpu.pos.y + 2, handle.gpu.pos.y + 15, 3);
    }
}
