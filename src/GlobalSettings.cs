/*
 * Holds volume and vsync settings plus the vsync dropdown choices. Load returns all-zero defaults,
 * and Apply pushes only vSyncCount to QualitySettings.
 */
using UnityEngine;

public struct GlobalSettings
{
    public float globalVolume;
    public float effectsVolume;
    public float musicVolume;
    public int vSyncCount;

    /// <summary>
    /// Each value is written directly to QualitySettings.vSyncCount by Apply.
    /// </summary>
    public static DropdownOption<int>[] vsyncOptions = new DropdownOption<int>[]
    {
        new() { text = "Off", value = 0 },
        new() { text = "One Frame (Default)", value = 1 },
        new() { text = "Two Frames", value = 2 },
        new() { text = "Three Frames", value = 3 },
        new() { text = "Four Frames", value = 4 },
    };

    public static GlobalSettings Load()
    {
        return new GlobalSettings();
    }

    public void Apply()
    {
        QualitySettings.vSyncCount = vSyncCount;
    }
}
