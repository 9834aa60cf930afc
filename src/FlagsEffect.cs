/*
 * Plays a flag's wave animation for the side the player passes from. A flag registers with
 * EffectsManager in Start only if an instance exists then, and unregisters when destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

public enum FlagAnimation
{
    Forward,
    Backward
}

public class FlagsEffect : MonoBehaviour
{
    public Animator Anim;

    /// <summary>
    /// Trigger names are hashed once for all flags, so SetTrigger receives integer ids.
    /// </summary>
    static private Dictionary<FlagAnimation, int> AnimDict = new Dictionary<FlagAnimation, int>()
    {
        { FlagAnimation.Forward, Animator.StringToHash("WaveForward") },
        { FlagAnimation.Backward, Animator.StringToHash("WaveBackward") }
    };

    void Start()
    {
        EffectsManager.Instance?.RegisterFlagsEffect(this);
    }
    private void OnDestroy()
    {
        EffectsManager.Instance?.UnregisterFlagsEffect(this);
    }

    public void TriggerEffect(FlagAnimation animation)
    {
        if (Anim && AnimDict.ContainsKey(animation))
        {
            Anim.SetTrigger(AnimDict[animation]);
        }
    }
}
