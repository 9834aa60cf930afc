using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The game's input map, in the persistent scene: for each InputName, the input actions that give it.
/// </summary>
public class StormInput : MonoBehaviour
{
    [System.Serializable]
    public class Binding
    {
        public InputName name;
        public InputActionProperty[] actions = new InputActionProperty[0];
    }

    public static StormInput instance;
    public Binding[] bindings = new Binding[0];

    void Awake()
    {
        instance = this;
    }

    /// <summary>The actions bound to the name; none without an instance or a binding.</summary>
    static InputActionProperty[] Actions(InputName name)
    {
        if (instance)
        {
            foreach (var binding in instance.bindings)
            {
                if (binding.name == name)
                {
                    return binding.actions;
                }
            }
        }
        return new InputActionProperty[0];
    }

    public static bool GetButtonWasPressed(InputName name)
    {
        return Actions(name).WasPressedThisFrame();
    }

    /// <summary>The value of the bound action with the largest magnitude, so two devices do not add up.</summary>
    public static float GetFloat(InputName name)
    {
        float result = 0.0f;
        foreach (var action in Actions(name))
        {
            var value = action.action.ReadValue<float>();
            if (Mathf.Abs(value) > Mathf.Abs(result))
            {
                result = value;
            }
        }
        return result;
    }
}
