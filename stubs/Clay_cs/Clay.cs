// Stand-in for Clay_cs, the C# binding of the Clay layout library: a small layout of boxes and texts
// whose render commands and text bytes live in the arena given to Initialize.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Vector2 = System.Numerics.Vector2;

namespace Clay_cs
{
    public struct Clay_Context
    {
        internal int maxElementCount;
    }

    public struct Clay_Dimensions
    {
        public float width;
        public float height;

        public Clay_Dimensions(float width, float height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public struct Clay_Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Clay_Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Clay_BoundingBox
    {
        public float x;
        public float y;
        public float width;
        public float height;
    }

    public struct Clay_CornerRadius
    {
        public float topLeft;
        public float topRight;
        public float bottomLeft;
        public float bottomRight;
    }

    public struct Clay_BorderWidth
    {
        public ushort left;
        public ushort right;
        public ushort top;
        public ushort bottom;
    }

    public struct Clay_Padding
    {
        public ushort left;
        public ushort right;
        public ushort top;
        public ushort bottom;
    }

    public unsafe struct Clay_String
    {
        public int length;
        public byte* chars;

        public string ToCSharpString() => Encoding.UTF8.GetString(chars, length);
    }

    public unsafe struct Clay_StringSlice
    {
        public int length;
        public byte* chars;

        public string ToCSharpString() => Encoding.UTF8.GetString(chars, length);
    }

    public struct Clay_ErrorData
    {
        public Clay_String errorText;
    }

    public struct Clay_ElementId
    {
        public uint id;
    }

    public struct Clay_ElementData
    {
        public Clay_BoundingBox boundingBox;
    }

    public enum Clay__SizingType
    {
        CLAY__SIZING_TYPE_FIT,
        CLAY__SIZING_TYPE_GROW,
        CLAY__SIZING_TYPE_PERCENT,
        CLAY__SIZING_TYPE_FIXED,
    }

    public struct Clay_SizingAxis
    {
        public float min;
        public float max;
        public float percent;
        public Clay__SizingType type;

        public static Clay_SizingAxis Fit(float min = 0, float max = float.MaxValue) => new Clay_SizingAxis { min = min, max = max };
        public static Clay_SizingAxis Grow() => new Clay_SizingAxis { max = float.MaxValue, type = Clay__SizingType.CLAY__SIZING_TYPE_GROW };
        public static Clay_SizingAxis Fixed(float size) => new Clay_SizingAxis { min = size, max = size, type = Clay__SizingType.CLAY__SIZING_TYPE_FIXED };
        public static Clay_SizingAxis Percent(float percent) => new Clay_SizingAxis { percent = percent, type = Clay__SizingType.CLAY__SIZING_TYPE_PERCENT };
    }

    public struct Clay_Sizing
    {
        public Clay_SizingAxis width;
        public Clay_SizingAxis height;
    }

    public enum Clay_LayoutDirection
    {
        CLAY_LEFT_TO_RIGHT,
        CLAY_TOP_TO_BOTTOM,
    }

    public enum Clay_LayoutAlignmentX
    {
        CLAY_ALIGN_X_LEFT,
        CLAY_ALIGN_X_RIGHT,
        CLAY_ALIGN_X_CENTER,
        Right = CLAY_ALIGN_X_RIGHT,
    }

    public enum Clay_LayoutAlignmentY
    {
        CLAY_ALIGN_Y_TOP,
        CLAY_ALIGN_Y_BOTTOM,
        CLAY_ALIGN_Y_CENTER,
        Top = CLAY_ALIGN_Y_TOP,
        Center = CLAY_ALIGN_Y_CENTER,
    }

    public struct Clay_ChildAlignment
    {
        public Clay_LayoutAlignmentX x;
        public Clay_LayoutAlignmentY y;
    }

    public struct Clay_LayoutConfig
    {
        public Clay_Sizing sizing;
        public Clay_Padding padding;
        public ushort childGap;
        public Clay_ChildAlignment childAlignment;
        public Clay_LayoutDirection layoutDirection;
    }

    // Ordered so that value / 3 and value % 3 give the point's column and row (0 start, 1 centre, 2 end).
    public enum Clay_FloatingAttachPointType
    {
        CLAY_ATTACH_POINT_LEFT_TOP,
        CLAY_ATTACH_POINT_LEFT_CENTER,
        CLAY_ATTACH_POINT_LEFT_BOTTOM,
        CLAY_ATTACH_POINT_CENTER_TOP,
        CLAY_ATTACH_POINT_CENTER_CENTER,
        CLAY_ATTACH_POINT_CENTER_BOTTOM,
        CLAY_ATTACH_POINT_RIGHT_TOP,
        CLAY_ATTACH_POINT_RIGHT_CENTER,
        CLAY_ATTACH_POINT_RIGHT_BOTTOM,
        LEFT_TOP = CLAY_ATTACH_POINT_LEFT_TOP,
        CENTER_TOP = CLAY_ATTACH_POINT_CENTER_TOP,
    }

    public struct Clay_FloatingAttachPoints
    {
        public Clay_FloatingAttachPointType element;
        public Clay_FloatingAttachPointType parent;
    }

    public enum Clay_FloatingAttachToElement
    {
        CLAY_ATTACH_TO_NONE,
        CLAY_ATTACH_TO_PARENT,
    }

    public struct Clay_FloatingElementConfig
    {
        public Vector2 offset;
        public Clay_FloatingAttachPoints attachPoints;
        public Clay_FloatingAttachToElement attachTo;
    }

    public struct Clay_BorderElementConfig
    {
        public Clay_Color color;
        public Clay_BorderWidth width;
    }

    public struct Clay_ElementDeclaration
    {
        public Clay_ElementId id;
        public Clay_LayoutConfig layout;
        public Clay_Color backgroundColor;
        public Clay_CornerRadius cornerRadius;
        public Clay_FloatingElementConfig floating;
        public Clay_BorderElementConfig border;
    }

    public enum Clay_TextAlignment
    {
        LEFT,
        CENTER,
        RIGHT,
    }

    public struct Clay_TextElementConfig
    {
        public Clay_Color textColor;
        public ushort fontId;
        public ushort fontSize;
        public Clay_TextAlignment textAlignment;
    }

    public enum Clay_RenderCommandType
    {
        CLAY_RENDER_COMMAND_TYPE_NONE,
        CLAY_RENDER_COMMAND_TYPE_RECTANGLE,
        CLAY_RENDER_COMMAND_TYPE_BORDER,
        CLAY_RENDER_COMMAND_TYPE_TEXT,
        CLAY_RENDER_COMMAND_TYPE_SCISSOR_START,
        CLAY_RENDER_COMMAND_TYPE_SCISSOR_END,
        CLAY_RENDER_COMMAND_TYPE_CUSTOM,
    }

    public struct Clay_RectangleRenderData
    {
        public Clay_Color backgroundColor;
        public Clay_CornerRadius cornerRadius;
    }

    public struct Clay_TextRenderData
    {
        public Clay_StringSlice stringContents;
        public Clay_Color textColor;
        public ushort fontId;
        public ushort fontSize;
    }

    public struct Clay_BorderRenderData
    {
        public Clay_Color color;
        public Clay_CornerRadius cornerRadius;
        public Clay_BorderWidth width;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct Clay_RenderData
    {
        [FieldOffset(0)] public Clay_RectangleRenderData rectangle;
        [FieldOffset(0)] public Clay_TextRenderData text;
        [FieldOffset(0)] public Clay_BorderRenderData border;
    }

    public struct Clay_RenderCommand
    {
        public Clay_BoundingBox boundingBox;
        public Clay_RenderData renderData;
        public uint id;
        public Clay_RenderCommandType commandType;
    }

    public unsafe struct Clay_RenderCommandArray
    {
        public int length;
        public Clay_RenderCommand* internalArray;
    }

    public unsafe struct ClayArenaHandle : IDisposable
    {
        internal byte* memory;
        internal uint size;

        public void Dispose()
        {
            Clay.Release(memory);
            Marshal.FreeHGlobal((nint)memory);
            memory = null;
        }
    }

    public delegate void ClayErrorDelegate(Clay_ErrorData errorData);
    public unsafe delegate Clay_Dimensions ClayMeasureTextDelegate(Clay_StringSlice text, Clay_TextElementConfig* config, void* userData);

    /// <summary>
    /// One layout per frame: BeginLayout, then elements opened, configured and closed (texts are leaves), then
    /// EndLayout sizes them (fit to content, then grow and percent from the parent), places them and lists the
    /// render commands, main tree first and each floating subtree after it, above it.
    /// </summary>
    public static unsafe class Clay
    {
        const int MaxElementCount = 8192, TextBytesPerElement = 32, Header = 16;

        sealed class Node
        {
            public Clay_ElementDeclaration d;
            public Node parent;
            public List<Node> kids = new List<Node>();
            public bool isText;
            public Clay_TextElementConfig textConfig;
            public Clay_StringSlice str;
            public float[] pos = new float[2], size = new float[2];

            public bool Floating => d.floating.attachTo != Clay_FloatingAttachToElement.CLAY_ATTACH_TO_NONE;
            public Clay_SizingAxis Axis(int a) => a == 0 ? d.layout.sizing.width : d.layout.sizing.height;
            public bool Along(int a) => (int)d.layout.layoutDirection == a;
            public float Gap => d.layout.childGap;
            public float PadStart(int a) => a == 0 ? d.layout.padding.left : d.layout.padding.top;
            public float Pad(int a) => a == 0 ? d.layout.padding.left + d.layout.padding.right : d.layout.padding.top + d.layout.padding.bottom;
            public Clay_BoundingBox Box => new Clay_BoundingBox { x = pos[0], y = pos[1], width = size[0], height = size[1] };
        }

        sealed class State
        {
            public Clay_Dimensions dims;
            public ClayErrorDelegate onError;
            public ClayMeasureTextDelegate measure;
            public int capacity, count, textUsed;
            public bool overflow, debug;
            public Clay_RenderCommand* commands;
            public byte* text;
            public Stack<Node> open = new Stack<Node>();
            public List<Node> roots = new List<Node>();
            public Dictionary<uint, Clay_BoundingBox> boxes = new Dictionary<uint, Clay_BoundingBox>();
            public HashSet<uint> hovered = new HashSet<uint>();
        }

        static readonly Dictionary<nint, State> contexts = new Dictionary<nint, State>();
        static readonly Dictionary<string, nint> errorTexts = new Dictionary<string, nint>();
        static State current;
        static Clay_Context* currentContext;

        public static uint MinMemorySize() => (uint)(Header + MaxElementCount * (2 * sizeof(Clay_RenderCommand) + TextBytesPerElement));

        public static ClayArenaHandle CreateArena(uint size) => new ClayArenaHandle { memory = (byte*)Marshal.AllocHGlobal((nint)size), size = size };

        internal static void Release(byte* memory)
        {
            if (contexts.Remove((nint)memory, out var s) && s == current)
            {
                SetCurrentContext(null);
            }
        }

        public static Clay_Context* Initialize(ClayArenaHandle arena, Clay_Dimensions layoutDimensions, ClayErrorDelegate errorHandler)
        {
            int capacity = (int)((arena.size - Header) / (2 * sizeof(Clay_RenderCommand) + TextBytesPerElement));
            var s = new State { dims = layoutDimensions, onError = errorHandler, capacity = capacity };
            s.commands = (Clay_RenderCommand*)(arena.memory + Header);
            s.text = (byte*)(s.commands + 2 * capacity);
            var ctx = (Clay_Context*)arena.memory;
            ctx->maxElementCount = capacity;
            contexts[(nint)ctx] = s;
            SetCurrentContext(ctx);
            return ctx;
        }

        public static Clay_Context* GetCurrentContext() => currentContext;

        public static void SetCurrentContext(Clay_Context* context)
        {
            currentContext = context;
            current = context == null ? null : contexts[(nint)context];
        }

        public static void SetMeasureTextFunction(ClayMeasureTextDelegate measureText) => current.measure = measureText;

        public static void ResetMeasureTextCache()
        {
            // Texts are measured each time they are opened: there is no cache to empty.
        }

        public static void SetLayoutDimensions(Clay_Dimensions dimensions) => current.dims = dimensions;

        /// <summary>
        /// This stub only keeps the flag; Clay itself draws its debug view into the layout while
        /// debug mode is on.
        /// </summary>
        public static void SetDebugModeEnabled(bool enabled) => current.debug = enabled;

        public static bool IsDebugModeEnabled() => current.debug;

        public static void UpdateScrollContainers(bool enableDragScrolling, Vector2 scrollDelta, float deltaTime)
        {
            // No scroll containers here.
        }

        /// <summary>
        /// Marks the elements of the last layout that hold the point: those of the topmost tree (a floating
        /// subtree is above the tree it floats from) that holds it, and the elements that tree floats from.
        /// </summary>
        public static void SetPointerState(Vector2 position, bool isPointerDown)
        {
            // isPointerDown is ignored in this stub. Clay itself uses it to track whether the
            // pointer was pressed or released this frame.
            var s = current;
            s.hovered.Clear();
            for (int i = s.roots.Count - 1; i >= 0 && s.hovered.Count == 0; i--)
            {
                MarkHovered(s, s.roots[i], position);
                for (var p = s.roots[i].parent; p != null && s.hovered.Count > 0; p = p.parent)
                {
                    s.hovered.Add(p.d.id.id);
                }
            }
        }

        static void MarkHovered(State s, Node e, Vector2 p)
        {
            if (p.X >= e.pos[0] && p.Y >= e.pos[1] && p.X <= e.pos[0] + e.size[0] && p.Y <= e.pos[1] + e.size[1])
            {
                s.hovered.Add(e.d.id.id);
            }
            foreach (var k in e.kids)
            {
                if (!k.Floating) MarkHovered(s, k, p);
            }
        }

        public static bool IsHovered() => current.hovered.Contains(current.open.Peek().d.id.id);

        public static bool PointerOver(Clay_ElementId id) => current.hovered.Contains(id.id);

        public static Clay_ElementData GetElementData(Clay_ElementId id)
        {
            // An unknown id gives an all-zero box in this stub. Clay's own element data also
            // carries a found flag, which this struct lacks.
            current.boxes.TryGetValue(id.id, out var box);
            return new Clay_ElementData { boundingBox = box };
        }

        static uint Hash(string key, uint seed)
        {
            uint h = 2166136261u ^ seed;
            foreach (char c in key)
            {
                h = (h ^ c) * 16777619u;
            }
            return h == 0 ? 1 : h;
        }

        public static Clay_ElementId Id(string id) => new Clay_ElementId { id = Hash(id, 0) };

        /// <summary>Seeded with the id of the parent of the element open now.</summary>
        public static Clay_ElementId IdLocal(string id) => new Clay_ElementId { id = Hash(id, current.open.Peek().parent?.d.id.id ?? 0) };

        static void Error(State s, string text)
        {
            if (!errorTexts.TryGetValue(text, out var chars))
            {
                errorTexts[text] = chars = Marshal.StringToCoTaskMemUTF8(text);
            }
            // In this stub, errors carry only their text. Clay also passes an error type and the
            // user data given with the handler.
            s.onError(new Clay_ErrorData { errorText = new Clay_String { length = Encoding.UTF8.GetByteCount(text), chars = (byte*)chars } });
        }

        public static void BeginLayout()
        {
            var s = current;
            s.count = s.textUsed = 0;
            s.overflow = false;
            s.open.Clear();
            var root = new Node();
            root.d.id = Id("Clay__RootContainer");
            root.d.layout.sizing = new Clay_Sizing { width = Clay_SizingAxis.Fixed(s.dims.width), height = Clay_SizingAxis.Fixed(s.dims.height) };
            s.open.Push(root);
        }

        static Node Add(State s)
        {
            var e = new Node { parent = s.open.Peek() };
            e.parent.kids.Add(e);
            if (++s.count > s.capacity) Overflow(s, $"Clay: more elements than the arena holds ({s.capacity}); this layout is dropped.");
            return e;
        }

        static void Overflow(State s, string text)
        {
            if (!s.overflow) Error(s, text);
            s.overflow = true;
        }

        public static void OpenElement() => current.open.Push(Add(current));

        public static void ConfigureOpenElement(Clay_ElementDeclaration declaration) => current.open.Peek().d = declaration;

        public static void CloseElement()
        {
            if (current.open.Count <= 1)
            {
                Error(current, "Clay: CloseElement was called with no element open.");
                return;
            }
            current.open.Pop();
        }

        public static void OpenTextElement(string text, Clay_TextElementConfig textConfig)
        {
            var s = current;
            var e = Add(s);
            e.isText = true;
            e.textConfig = textConfig;
            int length = Encoding.UTF8.GetByteCount(text);
            if (s.textUsed + length > s.capacity * TextBytesPerElement)
            {
                Overflow(s, "Clay: the arena's text memory is full; this layout is dropped.");
                text = "";
                length = 0;
            }
            e.str = new Clay_StringSlice { length = length, chars = s.text + s.textUsed };
            Encoding.UTF8.GetBytes(text, new Span<byte>(e.str.chars, length));
            s.textUsed += length;
            // The whole string is measured once as a single line, so text never wraps in this
            // stub. Clay by default breaks text into words and wraps it to the width of its
            // parent.
            var measured = s.measure(e.str, &textConfig, null);
            e.size[0] = measured.width;
            e.size[1] = measured.height;
        }

        public static Clay_RenderCommandArray EndLayout()
        {
            var s = current;
            if (s.open.Count > 1)
            {
                Error(s, "Clay: EndLayout was called with elements still open.");
            }
            while (s.open.Count > 1)
            {
                s.open.Pop();
            }
            var root = s.open.Peek();
            if (s.overflow)
            {
                return new Clay_RenderCommandArray { internalArray = s.commands };
            }
            for (int a = 0; a < 2; a++)
            {
                FitContent(root, a);
                Distribute(root, a);
            }
            Place(root);
            s.roots.Clear();
            s.roots.Add(root);
            s.boxes.Clear();
            int n = 0;
            for (int i = 0; i < s.roots.Count; i++)
            {
                Emit(s, s.roots[i], ref n);
            }
            return new Clay_RenderCommandArray { length = n, internalArray = s.commands };
        }

        public static Clay_RenderCommand* RenderCommandArrayGet(Clay_RenderCommandArray array, int index) => index >= 0 && index < array.length ? array.internalArray + index : null;

        // Bottom up: fixed sizes, and fit sizes from the content within min and max; grow starts at its content.
        static float FitContent(Node e, int a)
        {
            if (e.isText) return e.size[a];
            float content = 0;
            int flowCount = 0;
            foreach (var k in e.kids)
            {
                float size = FitContent(k, a);
                if (k.Floating) continue;
                content = e.Along(a) ? content + size : Math.Max(content, size);
                flowCount++;
            }
            if (e.Along(a) && flowCount > 1) content += (flowCount - 1) * e.Gap;
            var axis = e.Axis(a);
            return e.size[a] = axis.type == Clay__SizingType.CLAY__SIZING_TYPE_PERCENT ? 0 : Math.Clamp(content + e.Pad(a), axis.min, Max(axis));
        }

        // Top down: percent of the parent's inner size, grow children share the free space along the parent's
        // direction and fill it across. A floating element keeps its content size when it grows.
        static void Distribute(Node e, int a)
        {
            float inner = e.size[a] - e.Pad(a), used = 0;
            int flowCount = 0, growCount = 0;
            foreach (var k in e.kids)
            {
                if (k.Floating) continue;
                flowCount++;
                if (k.Axis(a).type == Clay__SizingType.CLAY__SIZING_TYPE_GROW && !k.isText) growCount++;
            }
            float gaps = e.Along(a) ? Math.Max(0, flowCount - 1) * e.Gap : 0;
            foreach (var k in e.kids)
            {
                var axis = k.Axis(a);
                if (axis.type == Clay__SizingType.CLAY__SIZING_TYPE_PERCENT) k.size[a] = (k.Floating || !e.Along(a) ? inner : inner - gaps) * axis.percent;
                else if (axis.type == Clay__SizingType.CLAY__SIZING_TYPE_GROW && !k.Floating && !e.Along(a)) k.size[a] = Math.Clamp(inner, axis.min, Max(axis));
                if (!k.Floating) used += k.size[a];
            }
            float free = inner - gaps - used;
            // In this stub, only spare space is shared out. When children overflow their parent,
            // Clay shrinks its resizable children toward their minimum, while this stub leaves
            // them at their size.
            if (e.Along(a) && free > 0 && growCount > 0)
            {
                foreach (var k in e.kids)
                {
                    if (!k.Floating && !k.isText && k.Axis(a).type == Clay__SizingType.CLAY__SIZING_TYPE_GROW) k.size[a] = Math.Min(k.size[a] + free / growCount, Max(k.Axis(a)));
                }
            }
            foreach (var k in e.kids)
            {
                Distribute(k, a);
            }
        }

        // A max of 0 is an axis left unset: no limit.
        static float Max(Clay_SizingAxis axis) => axis.max > 0 ? axis.max : float.MaxValue;

        static float AlignFactor(Node e, int a)
        {
            int align = a == 0 ? (int)e.d.layout.childAlignment.x : (int)e.d.layout.childAlignment.y;
            return align == 0 ? 0 : align == 1 ? 1 : 0.5f;
        }

        static float AttachFactor(Clay_FloatingAttachPointType point, int a) => (a == 0 ? (int)point / 3 : (int)point % 3) * 0.5f;

        static void Place(Node e)
        {
            int along = (int)e.d.layout.layoutDirection, across = 1 - along;
            float content = 0;
            int flowCount = 0;
            foreach (var k in e.kids)
            {
                if (k.Floating) continue;
                content += k.size[along];
                flowCount++;
            }
            content += Math.Max(0, flowCount - 1) * e.Gap;
            float cursor = e.pos[along] + e.PadStart(along) + (e.size[along] - e.Pad(along) - content) * AlignFactor(e, along);
            foreach (var k in e.kids)
            {
                if (k.Floating)
                {
                    var f = k.d.floating;
                    for (int a = 0; a < 2; a++)
                    {
                        k.pos[a] = e.pos[a] + e.size[a] * AttachFactor(f.attachPoints.parent, a) - k.size[a] * AttachFactor(f.attachPoints.element, a) + (a == 0 ? f.offset.X : f.offset.Y);
                    }
                }
                else
                {
                    k.pos[along] = cursor;
                    cursor += k.size[along] + e.Gap;
                    k.pos[across] = e.pos[across] + e.PadStart(across) + (e.size[across] - e.Pad(across) - k.size[across]) * AlignFactor(e, across);
                }
                Place(k);
            }
        }

        static void Emit(State s, Node e, ref int n)
        {
            if (e.d.id.id != 0) s.boxes[e.d.id.id] = e.Box;
            if (e.isText)
            {
                var text = new Clay_TextRenderData { stringContents = e.str, textColor = e.textConfig.textColor, fontId = e.textConfig.fontId, fontSize = e.textConfig.fontSize };
                s.commands[n++] = new Clay_RenderCommand { boundingBox = e.Box, renderData = new Clay_RenderData { text = text }, commandType = Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_TEXT };
                return;
            }
            if (e.d.backgroundColor.a > 0)
            {
                var rectangle = new Clay_RectangleRenderData { backgroundColor = e.d.backgroundColor, cornerRadius = e.d.cornerRadius };
                s.commands[n++] = new Clay_RenderCommand { boundingBox = e.Box, renderData = new Clay_RenderData { rectangle = rectangle }, id = e.d.id.id, commandType = Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_RECTANGLE };
            }
            foreach (var k in e.kids)
            {
                // With no zIndex in this stub, floating subtrees are emitted after their tree in
                // the order they are met; Clay orders them by their zIndex.
                if (k.Floating) s.roots.Add(k);
                else Emit(s, k, ref n);
            }
            var w = e.d.border.width;
            if (w.left + w.right + w.top + w.bottom > 0)
            {
                var border = new Clay_BorderRenderData { color = e.d.border.color, cornerRadius = e.d.cornerRadius, width = w };
                s.commands[n++] = new Clay_RenderCommand { boundingBox = e.Box, renderData = new Clay_RenderData { border = border }, id = e.d.id.id, commandType = Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_BORDER };
            }
        }
    }
}
