// Stand-in for the engine's UI Toolkit (UnityEngine.UIElements): UIDocument, whose element tree is
// built from a UXML view file, the elements the views use, their inline style and their events.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : Object
    {
        XElement uxml;

        /// <summary>Stand-in only: reads a UXML view file, as the engine imports it.</summary>
        public static VisualTreeAsset Load(string path) => new VisualTreeAsset { uxml = XElement.Load(path) };

        public VisualElement CloneTree() => Build(uxml);

        static VisualElement Build(XElement x)
        {
            // Only Label, Button and TextField get their own type; any other UXML tag becomes a
            // plain VisualElement. Attributes other than name and text are not read.
            VisualElement e = x.Name.LocalName switch
            {
                "Label" => new Label(),
                "Button" => new Button(),
                "TextField" => new TextField(),
                _ => new VisualElement(),
            };
            e.name = (string)x.Attribute("name");
            if (e is TextElement t)
            {
                t.text = (string)x.Attribute("text") ?? "";
            }
            foreach (var child in x.Elements())
            {
                e.Add(Build(child));
            }
            return e;
        }
    }

    public class UIDocument : MonoBehaviour
    {
        VisualElement root;
        public VisualTreeAsset visualTreeAsset;
        public VisualElement rootVisualElement => root ??= visualTreeAsset ? visualTreeAsset.CloneTree() : new VisualElement();
    }

    public class VisualElement
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<Action<EventBase>> callbacks = new List<Action<EventBase>>();

        public string name;
        public bool visible = true;
        public IStyle style { get; } = new InlineStyle();
        public VisualElement parent { get; private set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void Add(VisualElement child)
        {
            // A child with another parent is not taken out of it here, unlike Unity's Add, which
            // removes it from its old hierarchy first.
            child.parent = this;
            children.Add(child);
        }

        public IEnumerable<VisualElement> Children() => children;
        public void SetEnabled(bool value) => enabledSelf = value;

        /// <summary>The first element of type T and that name, this one or a descendant, depth first.</summary>
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T t && (name == null || this.name == name))
            {
                return t;
            }
            foreach (var child in children)
            {
                var found = child.Q<T>(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            callbacks.Add(e =>
            {
                if (e is TEventType typed)
                {
                    callback(typed);
                }
            });
        }

        /// <summary>Dispatches at once to this element's callbacks; a disabled element takes no event.</summary>
        public void SendEvent(EventBase e)
        {
            if (enabledInHierarchy)
            {
                // Only this element's callbacks run; the event does not trickle down or bubble up
                // through parents as in Unity's dispatch.
                foreach (var callback in callbacks.ToArray())
                {
                    callback(e);
                }
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text = "";
    }

    public class Label : TextElement
    {
    }

    public class Button : TextElement
    {
    }

    public class TextField : VisualElement
    {
        public string value = "";
        public bool isReadOnly;
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public class ClickEvent : EventBase<ClickEvent>
    {
    }

    public class KeyUpEvent : EventBase<KeyUpEvent>
    {
        public KeyCode keyCode { get; set; }
    }

    public interface IStyle
    {
        StyleFloat opacity { get; set; }
        StyleColor color { get; set; }
        StyleLength left { get; set; }
    }

    class InlineStyle : IStyle
    {
        public StyleFloat opacity { get; set; } = 1f;
        public StyleColor color { get; set; }
        public StyleLength left { get; set; }
    }

    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct Length
    {
        public float value;
        public static implicit operator Length(float v) => new Length { value = v };
    }

    public struct StyleLength
    {
        public Length value;
        public static implicit operator StyleLength(float v) => new StyleLength { value = v };
    }
}
