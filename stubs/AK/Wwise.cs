// Stand-in for the audio engine's Unity integration (AK.Wwise): no sound; an RTPC keeps the last
// value set for each game object and an event counts its posts.
using System.Collections.Generic;
using UnityEngine;

namespace AK.Wwise
{
    public class RTPC
    {
        readonly Dictionary<GameObject, float> values = new Dictionary<GameObject, float>();

        public void SetValue(GameObject gameObject, float value) => values[gameObject] = value;
        public float GetValue(GameObject gameObject) => values.TryGetValue(gameObject, out var v) ? v : 0f;
    }

    public class Event
    {
        public int PostCount { get; private set; }

        public uint Post(GameObject gameObject)
        {
            PostCount++;
            return (uint)PostCount;
        }
    }
}
