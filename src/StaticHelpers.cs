/*
 * Adds an input-array extension and a position-rotation pair. WasPressedThisFrame returns true as
 * soon as any action was pressed this frame, and false for an empty array.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public static class StaticHelpers
{
    static public bool WasPressedThisFrame(this InputActionProperty[] actions)
    {
        foreach (var action in actions)
        {
            if (action.action.WasPressedThisFrame())
            {
                return true;
            }
        }
        return false;
    }
}

public class PosRot
{
    public PosRot(Vector3 position, Quaternion rotation)
    {
        this.Position = position;
        this.Rotation = rotation;
    }

    public Vector3 Position;
    public Quaternion Rotation;
}
