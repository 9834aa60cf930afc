/*
 * Wraps the Clay layout library for Unity UI. Init builds a screen-sized Clay context and
 * registers MeasureText. Each frame, StartUpdate passes screen size, pointer and scroll to Clay
 * and begins the layout. Widget helpers such as Text, Button, the sliders and Dropdown then
 * declare elements and read hover state while each element is open. EndUpdate ends the layout and
 * turns the render commands into lastElements. The static helpers reach shared state through
 * instance: customTextData carries wobble settings from Text to EndUpdate, and the disabled
 * counter blocks pointer input for widgets built between StartDisabled and EndDisabled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Collections;
using System.Xml.Serialization;
using Clay_cs;
using UnityEngine.InputSystem;
using Unity.Profiling;
public class ClayUI
{
    /// <summary>
    /// Capacity of lastElements; EndUpdate skips the whole frame when the command count exceeds it.
    /// </summary>
    private const int MAX_ELEMENTS = 512;
    /// <summary>
    /// Set by Init; the static widget helpers and MeasureText read all shared state through it.
    /// </summary>
    public static ClayUI instance;

    /// <summary>
    /// Filled by EndUpdate. Only the first lastElementCount entries belong to the latest frame;
    /// later slots keep older data.
    /// </summary>
    public UIElementData[] lastElements = new UIElementData[MAX_ELEMENTS];
    public int lastElementCount;
    /// <summary>
    /// Keyed by string.GetHashCode of the text content, so identical strings share one entry. Text
    /// writes entries and nothing in this class removes them.
    /// </summary>
    public Dictionary<int, UIGPUCustomTextData> customTextData = new Dictionary<int, UIGPUCustomTextData>();
    /// <summary>
    /// MeasureText only checks that this array is non-empty before it hands measuring to
    /// ClayRenderFeature.
    /// </summary>
    public Font[] fonts = new Font[0];

    /// <summary>
    /// Every Dropdown compares its id against this one field, so at most one dropdown is expanded
    /// at a time; null means none.
    /// </summary>
    public string openDropdownId;
    /// <summary>
    /// Nesting depth of StartDisabled blocks; any value above zero suppresses button and slider input.
    /// </summary>
    public int disabled;
    private static readonly ProfilerMarker markerClayEnd = new ProfilerMarker("ClayUI End");

    /// <summary>
    /// Frees the Clay context first, then the arena it lives in.
    /// </summary>
    public void Dispose()
    {
        ctx.Dispose();
        arena.Dispose();
    }

    /// <summary>
    /// Order matters: the arena must exist before Clay.Initialize places the context in it, and the
    /// measure callback is set once the context exists. Screen size at this point is only the
    /// starting layout size.
    /// </summary>
    public unsafe void Init(Font[] fonts, Texture2D[] textures)
    {
        instance = this;
        // On re-initialization the old context and arena are freed before new ones are made.
        if (ctx.IsInitialized) Dispose();

        this.fonts = fonts;
        staticTextures = textures;

        uint minMemorySize = Clay.MinMemorySize();
        arena = Clay.CreateArena(minMemorySize);
        ctx.ctx = Clay.Initialize(arena, new Clay_Dimensions(Screen.width, Screen.height), HandleError);
        Clay.SetMeasureTextFunction(MeasureText);
    }

    /// <summary>
    /// Must run before any widget call of the frame and be paired with EndUpdate.
    /// </summary>
    public void StartUpdate()
    {
        // Reset every frame, so an unbalanced StartDisabled from the previous frame does not carry
        // over.
        disabled = 0;
        Clay.SetLayoutDimensions(new Clay_Dimensions(Screen.width, Screen.height));
        // Y is flipped because Input System positions count up from the bottom while Clay counts
        // down from the top; on a 1080-pixel-high screen, mouse y 1000 becomes 80.
        Clay.SetPointerState(new System.Numerics.Vector2(Mouse.current.position.value.x, Screen.height - Mouse.current.position.value.y), Mouse.current.leftButton.IsPressed());
        Clay.UpdateScrollContainers(true, new System.Numerics.Vector2(Mouse.current.scroll.value.x, Mouse.current.scroll.value.y), Time.deltaTime);
        Clay.BeginLayout();
    }

    public unsafe void EndUpdate()
    {
        // A positive count here means StartDisabled calls outnumbered EndDisabled calls; it is
        // logged and cleared.
        if (disabled > 0)
        {
            Debug.LogWarning("Too little EndDisabled calls!");
            disabled = 0;
        }

        var commands = Clay.EndLayout();

        // The return comes before lastElementCount is reset, so the previous frame's elements stay
        // in place for rendering.
        if (commands.length > MAX_ELEMENTS)
        {
            Debug.LogError($"TOO MANY COMMANDS: {commands.length}");
            return;
        }

        // Each handled command appends one entry in command order, which keeps the draw order.
        lastElementCount = 0;
        for (int i = 0; i < commands.length; i++)
        {
            var cmd = Clay.RenderCommandArrayGet(commands, i);
            if (cmd == null) continue;


            var bbox = cmd->boundingBox;
            var commandType = cmd->commandType;

            switch (commandType)
            {
                // These command types add no entry to lastElements.
                case Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_NONE:
                case Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_SCISSOR_END:
                    continue;

                // The border fields are zeroed so the entry carries only a filled, rounded
                // rectangle.
                case Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_RECTANGLE:
                    {
                        var data = new UIElementData();
                        data.commandType = cmd->commandType;
                        data.gpu.pos = new Vector2(bbox.x, bbox.y);
                        data.gpu.size = new Vector2(bbox.width, bbox.height);
                        data.gpu.color = ToVec4(cmd->renderData.rectangle.backgroundColor);
                        data.gpu.borderColor = Vector4.zero;
                        data.gpu.borderSize = Vector4.zero;
                        data.gpu.borderRadius = ToVec4(cmd->renderData.rectangle.cornerRadius);

                        lastElements[lastElementCount] = data;
                        lastElementCount++;
                        break;
                    }

                // The fill color is left at zero. Widths are packed as x=left, y=right, z=top,
                // w=bottom.
                case Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_BORDER:
                    {
                        var data = new UIElementData();
                        data.commandType = cmd->commandType;
                        data.gpu.pos = new Vector2(bbox.x, bbox.y);
                        data.gpu.size = new Vector2(bbox.width, bbox.height);
                        data.gpu.color = Vector4.zero;
                        data.gpu.borderColor = ToVec4(cmd->renderData.border.color);
                        var bw = cmd->renderData.border.width;
                        data.gpu.borderSize = new Vector4(bw.left, bw.right, bw.top, bw.bottom);
                        data.gpu.borderRadius = ToVec4(cmd->renderData.border.cornerRadius);

                        lastElements[lastElementCount] = data;
                        lastElementCount++;
                        break;
                    }

                case Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_TEXT:
                    {
                        var data = new UIElementData();
                        data.commandType = cmd->commandType;
                        data.gpu.pos = new Vector2(bbox.x, bbox.y);
                        data.gpu.size = new Vector2(bbox.width, bbox.height);
                        data.gpu.color = ToVec4(cmd->renderData.text.textColor);
                        // Copies the text into a managed string every frame; the hash lookup below
                        // depends on it.
                        data.text = cmd->renderData.text.stringContents.ToCSharpString();

                        data.textSettings.fontId = cmd->renderData.text.fontId;
                        data.textSettings.fontSize = cmd->renderData.text.fontSize;

                        // Wobble stays zero unless Text stored settings for a string with the same
                        // hash.
                        data.textSettings.wobbleAmplitude = 0f;
                        data.textSettings.wobbleSpeed = 0f;

                        // for text effects we need a consistent string identifier between frames
                        if (customTextData.ContainsKey(data.text.GetHashCode()))
                        {
                            // already has custom data
                            data.textSettings.wobbleAmplitude = customTextData[data.text.GetHashCode()].wobble;
                            data.textSettings.wobbleSpeed = customTextData[data.text.GetHashCode()].wobbleSpeed;
                        }

                        lastElements[lastElementCount] = data;
                        lastElementCount++;
                        break;
                    }

                // Only clip bounds are recorded; the gpu fields keep their defaults.
                case Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_SCISSOR_START:
                    {
                        var data = new UIElementData();
                        data.commandType = cmd->commandType;
                        data.clipBounds = new Rect(bbox.x, bbox.y, bbox.width, bbox.height);

                        lastElements[lastElementCount] = data;
                        lastElementCount++;
                        break;
                    }

                // Only the command type is carried.
                case Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_CUSTOM:
                    {
                        var data = new UIElementData();
                        data.commandType = cmd->commandType;

                        lastElements[lastElementCount] = data;
                        lastElementCount++;
                        break;
                    }

                default:
                    {
                        // No entry is added for other command types.
                        Debug.LogWarning($"Unimplemented clay render command: {cmd->commandType}");
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Clay channels are 0 to 255. For example, (255, 128, 0, 255) becomes (1, about 0.502, 0, 1).
    /// </summary>
    public unsafe static Vector4 ToVec4(Clay_Color c)
    {
        return new Vector4(c.r / 255.0f, c.g / 255.0f, c.b / 255.0f, c.a / 255.0f);
    }

    public unsafe static Vector4 ToVec4(Clay_CornerRadius r)
    {
        // Packs the radii clockwise from the top-left: x=topLeft, y=topRight, z=bottomRight,
        // w=bottomLeft.
        return new Vector4(r.topLeft, r.topRight, r.bottomRight, r.bottomLeft);
    }

    /// <summary>
    /// Scales Unity's 0 to 1 channels to 0 to 255 with no rounding, so 0.5 becomes 127.5.
    /// </summary>
    public unsafe static Clay_Color ToClayColor(Color c)
    {
        return new Clay_Color(c.r * 255, c.g * 255, c.b * 255, c.a * 255);
    }

    public unsafe static Color ToUnityColor(Clay_Color c)
    {
        return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    /// <summary>
    /// Errors are only logged; layout goes on.
    /// </summary>
    public unsafe static void HandleError(Clay_ErrorData error)
    {
        Debug.Log("Clay error: " + error.errorText.ToCSharpString());
    }

    /// <summary>
    /// Stores the wobble settings under the text's hash before opening the element, so EndUpdate
    /// can attach them to the matching render command. Uses TextSettings.Default() when settings is
    /// null, and must run between StartUpdate and EndUpdate.
    /// </summary>
    public static void Text(string text, TextSettings? settings = null)
    {
        var outSettings = settings ?? TextSettings.Default();

        var config = new Clay_TextElementConfig()
        {
            fontId = outSettings.fontId,
            fontSize = outSettings.fontSize,
            textColor = ToClayColor(outSettings.color),
        };

        // When the same string is drawn several times in a frame, the last call's wobble wins for
        // all of them.
        var textHash = text.GetHashCode();

        instance.customTextData[textHash] = new UIGPUCustomTextData()
        {
            wobble = outSettings.wobbleAmplitude,
            wobbleSpeed = outSettings.wobbleSpeed
        };

        Clay.OpenTextElement(text, config);
    }

    /// <summary>
    /// tex indexes the textures array passed to Init; the image takes that texture's pixel size.
    /// </summary>
    public Image Img(string id, int tex)
    {
        return new Image(id, tex, staticTextures[tex].width, staticTextures[tex].height);
    }

    /// <summary>
    /// The box id is the label text.
    /// </summary>
    public static BoxData Button(string text, TextSettings? settings = null)
    {
        return Button(new Box(text).DefaultButton(), text, settings);
    }

    public static BoxData ButtonSmall(string text, TextSettings? settings = null)
    {
        // The small default applies only when the caller passed no settings.
        settings ??= TextSettings.DefaultSmall();
        return Button(new Box(text).DefaultButton().Fit(10).Padding(5, 20, 20, 5), text, settings);
    }

    /// <summary>
    /// Input is read inside the open box because Clay.IsHovered refers to the element currently
    /// open. isDown holds while the button is pressed over the element. wasClicked is true only on
    /// the frame of release over it, wherever the press started.
    /// </summary>
    public static BoxData Button(Box box, string text, TextSettings? settings = null)
    {
        var isUIblocked = instance?.disabled > 0; // null check is just for temp usage outside full game

        var data = new BoxData();

        using (box.Build())
        {
            // When blocked, all three flags stay false.
            if (!isUIblocked)
            {
                var mouseOver = Clay.IsHovered();
                data.isHovered = mouseOver;
                data.isDown = mouseOver && Mouse.current.leftButton.isPressed;
                data.wasClicked = mouseOver && Mouse.current.leftButton.wasReleasedThisFrame;
            }

            Text(text, settings);
        }

        return data;
    }

    /// <summary>
    /// An empty element that grows on both axes and pushes its siblings apart. Build is disposed at
    /// once, so it has no children.
    /// </summary>
    public static void Spacer()
    {
        new Box("spacer").Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Grow()).Build().Dispose();
    }

    /// <summary>
    /// While the box is hovered and pressed, the value follows the pointer X relative to the line's
    /// bounding box. For example, with the line at x=100, width 200, range 0 to 100 and the mouse
    /// at 157, t is 0.285 and val is 28 after the int cast truncates 28.5. A pointer past either
    /// end gives t outside 0 to 1, and the clamp fixes that.
    /// </summary>
    public static BoxData SliderInt(Box box, ref int val, int min = 0, int max = 100)
    {
        var data = new BoxData();

        using (box.ChildAlignCenter().Build())
        {
            var mouseOverInner = Clay.IsHovered() && !(instance?.disabled > 0);
            var isClicked = mouseOverInner && Mouse.current.leftButton.IsPressed();
            data.isHovered = mouseOverInner;
            data.isDown = isClicked;
            data.wasClicked = mouseOverInner && Mouse.current.leftButton.wasReleasedThisFrame;

            Clay_BoundingBox lineBounds;
            using (new Box("SliderLine").Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fixed(4)).BackgroundColor(Color.white).Radius(2).Build())
            {
                // IdLocal scopes the name to the enclosing box, so each slider can reuse
                // "SliderLine".
                lineBounds = Clay.GetElementData(Clay.IdLocal("SliderLine")).boundingBox;
            }

            if (isClicked)
            {
                // Raw screen X is used because only the Y axis differs between the Input System
                // and Clay.
                var mouseX = Mouse.current.position.x.ReadValue();
                float t = (mouseX - lineBounds.x) / lineBounds.width;
                val = (int)(min + t * (max - min));
            }

            // Clamping runs even without input, so an out-of-range value from the caller is
            // corrected and written back through ref.
            val = Mathf.Clamp(val, min, max);
            // Sets the handle's horizontal float offset as a fraction of the line width; at the
            // midpoint value the handle sits half a line width in.
            var sliderPercent = (float)(val - min) / (max - min);

            using (new Box("SliderHandle").DefaultButton().Sizing(Clay_SizingAxis.Fixed(15), Clay_SizingAxis.Fixed(30)).Floating(Clay_FloatingAttachPointType.CLAY_ATTACH_POINT_LEFT_CENTER, Clay_FloatingAttachPointType.CLAY_ATTACH_POINT_CENTER_CENTER, sliderPercent * lineBounds.width, 0).Radius(2).Border(1, Color.black).Build()) { }
        }

        return data;
    }

    /// <summary>
    /// Works like SliderInt but keeps the fraction: with range 0 to 1 and t=0.25, val becomes 0.25.
    /// </summary>
    public static BoxData SliderFloat(Box box, ref float val, float min = 0, float max = 1)
    {
        var data = new BoxData();

        using (box.ChildAlignCenter().Build())
        {
            var mouseOverInner = Clay.IsHovered() && !(instance?.disabled > 0);
            data.isHovered = mouseOverInner;
            data.isDown = mouseOverInner && Mouse.current.leftButton.IsPressed();
            data.wasClicked = mouseOverInner && Mouse.current.leftButton.wasReleasedThisFrame;

            Clay_BoundingBox lineBounds;
            using (new Box("SliderLine").BackgroundColor(Color.white).Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fixed(4)).Radius(2).Build())
            {
                lineBounds = Clay.GetElementData(Clay.IdLocal("SliderLine")).boundingBox;
            }

            if (data.isDown)
            {
                var mouseX = Mouse.current.position.x.ReadValue();
                float t = (mouseX - lineBounds.x) / lineBounds.width;
                val = min + t * (max - min);
            }

            val = Mathf.Clamp(val, min, max);
            var sliderPercent = (val - min) / (max - min);

            using (new Box("SliderHandle").DefaultButton().Sizing(Clay_SizingAxis.Fixed(15), Clay_SizingAxis.Fixed(30)).Floating(Clay_FloatingAttachPointType.CLAY_ATTACH_POINT_LEFT_CENTER, Clay_FloatingAttachPointType.CLAY_ATTACH_POINT_CENTER_CENTER, sliderPercent * lineBounds.width, 0).Radius(2).Border(1, Color.black).Build()) { }
        }

        return data;
    }

    /// <summary>
    /// The button shows the label of a matching option, or "---" if none matches. A click on the
    /// button toggles openDropdownId. While open, a floating vertical list of option buttons is
    /// built; picking one writes value, closes the list and sets wasClicked. isDown reports whether
    /// this dropdown is open.
    /// </summary>
    public static BoxData Dropdown<T>(string id, Box box, ref T value, DropdownOption<T>[] options, TextSettings? textSettings = null)
        where T : IEquatable<T>
    {
        using (box.Build())
        {
            var selectedText = "---";
            // There is no break, so when values repeat, the last matching label is shown.
            foreach (var opt in options)
            {
                if (opt.value.Equals(value))
                {
                    selectedText = opt.text;
                }
            }

            var btn = Button(new Box(id).ChildAlignCenter(), selectedText, textSettings);
            if (btn.wasClicked)
            {
                // Clicking an open dropdown closes it; clicking a different one moves the open
                // state to it.
                instance.openDropdownId = instance.openDropdownId == id ? null : id;
            }

            var data = new BoxData();
            data.isHovered = btn.isHovered;
            data.isDown = instance.openDropdownId == id;

            if (data.isDown)
            {
                using (new Box(id + "_dropdown_inner_wrap")
                    .Floating(Clay_FloatingAttachPointType.CLAY_ATTACH_POINT_CENTER_BOTTOM, Clay_FloatingAttachPointType.CLAY_ATTACH_POINT_CENTER_TOP, 0, 0)
                    .DirectionVertical()
                    .Build())
                {
                    // Hovering the open list also counts as hovering the dropdown.
                    data.isHovered |= Clay.IsHovered();
                    foreach (var opt in options)
                    {
                        var optBtn = Button(opt.text, textSettings);
                        if (optBtn.wasClicked)
                        {
                            value = opt.value;
                            instance.openDropdownId = null;
                            data.wasClicked = true;
                        }
                    }
                }
            }

            return data;
        }
    }

    /// <summary>
    /// Fit sizing with no practical upper bound.
    /// </summary>
    public static Clay_SizingAxis Fit()
    {
        return Clay_SizingAxis.Fit(0, float.MaxValue);
    }

    /// <summary>
    /// Clay calls this to size text. It returns a 100 by 100 placeholder when the config is missing
    /// or no fonts are loaded.
    /// </summary>
    public unsafe static Clay_Dimensions MeasureText(Clay_StringSlice text, Clay_TextElementConfig* config, void* data)
    {
        if (config == null)
        {
            Debug.LogError("config is null!!");
            return new Clay_Dimensions(100, 100);
        }

        if (instance.fonts.Length == 0)
        {
            Debug.LogWarning("no fonts!");
            return new Clay_Dimensions(100, 100);
        }

        var settings = TextSettings.FromConfig(*config);

        // An empty string measured as (0, 18) comes back as (2, 19) after the zero guard and the
        // extra pixel.
        var measured = ClayRenderFeature.MeasureText(text.ToCSharpString(), settings);
        if (measured.x == 0) measured.x = 1; // clay doesn't like 0 size
        if (measured.y == 0) measured.y = 1; // clay doesn't like 0 size
                                             // Note: 1px of extra size works around an edge case size issue with clay
        return new Clay_Dimensions(measured.x + 1, measured.y + 1);
    }

    /// <summary>
    /// Holds the memory block the Clay context lives in; Dispose and Destroy free it.
    /// </summary>
    private ClayArenaHandle arena;
    private ClayCtx ctx;

    /// <summary>
    /// Set by Init; Img indexes into it.
    /// </summary>
    private Texture2D[] staticTextures;

    /// <summary>
    /// Start a Disabled Block
    /// This Disables UI Interactions for mouse input and can be nested
    /// Add before calling ClayUI elements
    /// DO NOT FORGET TO CALL ClayUI.EndDisabled after the block!
    /// </summary>
    public static void StartDisabled()
    {
        if (instance == null)
        {
            Debug.LogWarning("Instance is null!");
            return;
        }
        instance.disabled++;
    }

    /// <summary>
    /// Ends a Disabled Block
    /// This Disables UI Interactions for mouse input and can be nested
    /// Add after calling ClayUI elements
    /// DO NOT FORGET TO CALL ClayUI.StartDisabled before the block!
    /// </summary>
    public static void EndDisabled()
    {
        if (instance == null)
        {
            Debug.LogWarning("Instance is null!");
            return;
        }

        // Extra calls are rejected, so the counter never goes below zero.
        if (instance.disabled <= 0)
        {
            Debug.LogError("Too many EndDisabled calls!");
            return;
        }
        instance.disabled--;
    }

    /// <summary>
    /// Clears the text measure cache, detaches the current Clay context, frees the arena and resets
    /// its handle to default.
    /// </summary>
    public unsafe void Destroy()
    {
        Clay.ResetMeasureTextCache();
        Clay.SetCurrentContext(null);
        arena.Dispose();
        arena = default(ClayArenaHandle);
    }
}
