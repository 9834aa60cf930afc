// Stand-in for the engine's Input System package (UnityEngine.InputSystem): the mouse and keyboard,
// input actions, their maps and the action asset. The example sets device and action states between
// frames; InputSystem.Update, which EngineLoop calls at each frame start, makes them this frame's state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal static readonly List<Action> updates = new List<Action>();

        public static void Update()
        {
            foreach (var update in updates)
            {
                update();
            }
        }
    }

    public class Mouse
    {
        /// <summary>
        /// Here current is always a device. In Unity, current is null while no mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public ButtonControl f3Key { get; } = new ButtonControl();
    }

    public class InputAction
    {
        float held;
        float value;
        bool pressed;
        bool pressedThisFrame;

        public string name { get; }
        public bool enabled { get; private set; }

        public InputAction(string name = null)
        {
            this.name = name;
            InputSystem.updates.Add(Update);
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        /// <summary>
        /// This stub can read only float values: any other TValue, such as Vector2, throws
        /// InvalidCastException when the boxed float is unboxed. Unity reads the value type of the
        /// bound control.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => (TValue)(object)(enabled ? value : 0f);
        public bool WasPressedThisFrame() => enabled && pressedThisFrame;

        /// <summary>Stand-in only: the bound control's value from the next frame on (1 held, 0 released).</summary>
        public void SetValue(float newValue) => held = newValue;

        void Update()
        {
            value = held;
            pressedThisFrame = Math.Abs(value) >= 0.5f && !pressed;
            pressed = Math.Abs(value) >= 0.5f;
        }
    }

    public struct InputActionProperty
    {
        public InputAction action { get; }

        public InputActionProperty(InputAction action)
        {
            this.action = action;
        }
    }

    public class InputActionMap
    {
        readonly List<InputAction> actionList = new List<InputAction>();
        public string name { get; }

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public InputAction AddAction(string name)
        {
            var action = new InputAction(name);
            actionList.Add(action);
            return action;
        }

        /// <summary>
        /// This stub matches the exact name only. Unity's lookup also ignores case and accepts an
        /// action ID.
        /// </summary>
        public InputAction FindAction(string actionName) => actionList.Find(a => a.name == actionName);
        public void Enable() => actionList.ForEach(a => a.Enable());
        public void Disable() => actionList.ForEach(a => a.Disable());
    }

    public class InputActionAsset : Object
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            maps.Add(map);
            return map;
        }

        public InputActionMap FindActionMap(string nameOrId) => maps.Find(m => m.name == nameOrId);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool held;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public ButtonControl()
        {
            InputSystem.updates.Add(Update);
        }

        public bool IsPressed() => isPressed;

        /// <summary>Stand-in only: the button goes down (or up), seen from the next frame on.</summary>
        public void Press() => held = true;
        public void Release() => held = false;

        void Update()
        {
            wasPressedThisFrame = held && !isPressed;
            wasReleasedThisFrame = !held && isPressed;
            isPressed = held;
        }
    }

    public class AxisControl
    {
        internal float value;
        public float ReadValue() => value;
    }

    public class Vector2Control
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();
        public Vector2 value => new Vector2(x.value, y.value);

        /// <summary>Stand-in only: the device moves the control to this value.</summary>
        public void Set(Vector2 newValue)
        {
            x.value = newValue.x;
            y.value = newValue.y;
        }
    }
}
