using UnityEngine;

/// <summary>
/// Small math helpers.
/// </summary>
public static class Util
{
    /// <summary>
    /// Moves a towards b by the same share per second at any frame rate: b + (a - b) * exp(-decay * dt).
    /// </summary>
    public static Vector3 ExpDecay(Vector3 a, Vector3 b, float decay, float dt)
    {
        return b + (a - b) * System.MathF.Exp(-decay * dt);
    }
}
