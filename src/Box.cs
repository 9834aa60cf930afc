using System;
using Clay_cs;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Builder of one Clay element. A bare Box grows on both axes. Build opens and configures the element;
/// disposing the handle it returns closes it, so the elements made in between are its children.
/// </summary>
public class Box
{
    private readonly string name;
    private Clay_ElementDeclaration decl;
    private bool defaultButton;

    public Box(string id)
    {
        name = id;
        decl.layout.sizing = new Clay_Sizing { width = Clay_SizingAxis.Grow(), height = Clay_SizingAxis.Grow() };
    }

    /// <summary>
    /// Grows across and fits its content's height, which it centres vertically, with the default style's
    /// border; the background is picked at Build from the pointer: default, hover, or active while held.
    /// </summary>
    public Box DefaultButton()
    {
        defaultButton = true;
        return Sizing(Clay_SizingAxis.Grow(), Clay_SizingAxis.Fit()).Padding(10).Radius(4).Border(1, GlobalUI.GetDefaultStyle().buttonBorder)
            .ChildAlign(Clay_LayoutAlignmentX.CLAY_ALIGN_X_LEFT, Clay_LayoutAlignmentY.CLAY_ALIGN_Y_CENTER);
    }

    public Box Fit(float min = 0)
    {
        return Sizing(Clay_SizingAxis.Fit(min), Clay_SizingAxis.Fit(min));
    }

    public Box Padding(ushort all)
    {
        return Padding(all, all, all, all);
    }

    public Box Padding(ushort top, ushort left, ushort right, ushort bottom)
    {
        decl.layout.padding = new Clay_Padding { left = left, right = right, top = top, bottom = bottom };
        return this;
    }

    public Box Sizing(Clay_SizingAxis width, Clay_SizingAxis height)
    {
        decl.layout.sizing = new Clay_Sizing { width = width, height = height };
        return this;
    }

    public Box ChildAlignCenter()
    {
        return ChildAlign(Clay_LayoutAlignmentX.CLAY_ALIGN_X_CENTER, Clay_LayoutAlignmentY.CLAY_ALIGN_Y_CENTER);
    }

    public Box ChildAlign(Clay_LayoutAlignmentX x, Clay_LayoutAlignmentY y)
    {
        decl.layout.childAlignment = new Clay_ChildAlignment { x = x, y = y };
        return this;
    }

    public Box BackgroundColor(Color color)
    {
        decl.backgroundColor = ClayUI.ToClayColor(color);
        return this;
    }

    public Box Radius(float radius)
    {
        decl.cornerRadius = new Clay_CornerRadius { topLeft = radius, topRight = radius, bottomLeft = radius, bottomRight = radius };
        return this;
    }

    public Box Border(ushort width, Color color)
    {
        decl.border = new Clay_BorderElementConfig { color = ClayUI.ToClayColor(color), width = new Clay_BorderWidth { left = width, right = width, top = width, bottom = width } };
        return this;
    }

    /// <summary>
    /// Out of the parent's flow: the element's own attach point is put on the parent's, then moved by the offset.
    /// </summary>
    public Box Floating(Clay_FloatingAttachPointType parent, Clay_FloatingAttachPointType element, float x = 0, float y = 0)
    {
        decl.floating = new Clay_FloatingElementConfig
        {
            offset = new System.Numerics.Vector2(x, y),
            attachPoints = new Clay_FloatingAttachPoints { element = element, parent = parent },
            attachTo = Clay_FloatingAttachToElement.CLAY_ATTACH_TO_PARENT,
        };
        return this;
    }

    public Box FloatingCenter(float x, float y)
    {
        return Floating(Clay_FloatingAttachPointType.CLAY_ATTACH_POINT_CENTER_CENTER, Clay_FloatingAttachPointType.CLAY_ATTACH_POINT_CENTER_CENTER, x, y);
    }

    public Box DirectionVertical()
    {
        return Direction(Clay_LayoutDirection.CLAY_TOP_TO_BOTTOM);
    }

    public Box DirectionHorizontal()
    {
        return Direction(Clay_LayoutDirection.CLAY_LEFT_TO_RIGHT);
    }

    public Box Direction(Clay_LayoutDirection direction)
    {
        decl.layout.layoutDirection = direction;
        return this;
    }

    public Box Gap(ushort gap)
    {
        decl.layout.childGap = gap;
        return this;
    }

    /// <summary>
    /// The id is local to the parent, so equal names under different parents do not collide.
    /// </summary>
    public ElemHandle Build()
    {
        Clay.OpenElement();
        decl.id = Clay.IdLocal(name);
        if (defaultButton)
        {
            var style = GlobalUI.GetDefaultStyle();
            // Inside a disabled block a button keeps its default look, as it takes no input.
            var color = !Clay.PointerOver(decl.id) || ClayUI.instance?.disabled > 0 ? style.buttonBGDefault : Mouse.current.leftButton.isPressed ? style.buttonBGActive : style.buttonBGHover;
            decl.backgroundColor = ClayUI.ToClayColor(color);
        }
        Clay.ConfigureOpenElement(decl);
        return new ElemHandle();
    }
}

/// <summary>
/// The element that Box.Build opened; Dispose closes it.
/// </summary>
public struct ElemHandle : IDisposable
{
    public void Dispose()
    {
        Clay.CloseElement();
    }
}

public struct BoxData
{
    public bool isHovered;
    public bool isDown;
    public bool wasClicked;
}

public struct DropdownOption<T>
{
    public string text;
    public T value;
}

public class Image
{
    public string id;
    public int tex;
    public int width;
    public int height;

    public Image(string id, int tex, int width, int height)
    {
        this.id = id;
        this.tex = tex;
        this.width = width;
        this.height = height;
    }
}

/// <summary>
/// One render command as the renderer reads it; gpu is uploaded as is.
/// </summary>
public struct UIElementData
{
    public Clay_RenderCommandType commandType;
    public UIGPUElementData gpu;
    public string text;
    public TextSettings textSettings;
    public Rect clipBounds;
}

/// <summary>
/// Colours are 0 to 1; borderSize is left, right, top, bottom; borderRadius runs clockwise from the top left.
/// </summary>
public struct UIGPUElementData
{
    public Vector2 pos;
    public Vector2 size;
    public Vector4 color;
    public Vector4 borderColor;
    public Vector4 borderSize;
    public Vector4 borderRadius;
}

public struct UIGPUCustomTextData
{
    public float wobble;
    public float wobbleSpeed;
}

public unsafe struct ClayCtx
{
    public Clay_Context* ctx;

    public bool IsInitialized => ctx != null;

    public void Dispose()
    {
        if (ctx != null && Clay.GetCurrentContext() == ctx) Clay.SetCurrentContext(null);
        ctx = null;
    }
}

public class ClayRenderFeature
{
    /// <summary>
    /// One line of text in the font that settings.fontId indexes in ClayUI's fonts: the sum of the glyph
    /// advances at settings.fontSize, by the font size high.
    /// </summary>
    public static Vector2 MeasureText(string text, TextSettings settings)
    {
        var font = ClayUI.instance.fonts[settings.fontId];
        float width = 0;
        foreach (char c in text)
        {
            if (font.GetCharacterInfo(c, out CharacterInfo info, settings.fontSize)) width += info.advance;
        }
        return new Vector2(width, settings.fontSize);
    }
}
