// Stand-in for the engine's animation, particles, cameras, materials, fonts, textures, GPU buffers,
// post-processing volumes and profiler markers. Nothing is drawn: each keeps the values set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> parameters = new Dictionary<int, float>();

        /// <summary>
        /// Ids come from string.GetHashCode, not the engine's own hash, so they can differ from
        /// Unity's values and, on .NET Core, from one process run to the next.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();

        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetTrigger(int id) => parameters[id] = 1f;
        public int GetInteger(string name) => (int)GetFloat(name);
        public float GetFloat(string name) => parameters.TryGetValue(StringToHash(name), out var v) ? v : 0f;
        public bool GetBool(string name) => GetFloat(name) != 0f;
    }

    public struct AnimatorStateInfo
    {
    }

    public class StateMachineBehaviour : Object
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        bool emissionEnabled = true;
        float shapeArc = 360f;
        float velocityY;

        public void Play() => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored: with no particles to keep or clear, either stop behaviour
        /// only sets isPlaying to false.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) => this.system = system;
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) => this.system = system;
            public float arc { get => system.shapeArc; set => system.shapeArc = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal VelocityOverLifetimeModule(ParticleSystem system) => this.system = system;
            public MinMaxCurve y { get => system.velocityY; set => system.velocityY = value.constant; }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constant = constant };
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
    }

    public class MeshRenderer : Component
    {
        Material instance;

        /// <summary>Each renderer gets its own material instance on first read, as in the engine.</summary>
        public Material material => instance ??= new Material();
    }

    public struct CharacterInfo
    {
        public int advance;
    }

    public class Font : Object
    {
        /// <summary>No glyphs here: every character advances by half the size.</summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = new CharacterInfo { advance = (size + 1) / 2 };
            // Always true here, where Unity returns false for a character not yet in the font
            // texture.
            return true;
        }
    }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class GraphicsBuffer
    {
        public enum Target
        {
            Structured = 16,
        }

        Array data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count)
        {
            this.data ??= Array.CreateInstance(data.GetType().GetElementType(), this.count);
            Array.Copy(data, managedBufferStartIndex, this.data, graphicsBufferStartIndex, count);
        }

        public void GetData(Array data)
        {
            Array.Copy(this.data, data, Math.Min(data.Length, count));
        }
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeComponent
    {
    }

    public class FloatParameter
    {
        public float value;
    }

    public class VolumeProfile
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored. A second Add of the same type appends another
        /// component, where the engine's VolumeProfile throws.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            return component != null;
        }
    }

    public class Volume : Behaviour
    {
        public VolumeProfile profile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DepthOfField : VolumeComponent
    {
        public readonly FloatParameter focusDistance = new FloatParameter();
        public readonly FloatParameter focalLength = new FloatParameter();
    }

    public class ChromaticAberration : VolumeComponent
    {
    }

    public class MotionBlur : VolumeComponent
    {
    }

    public class Bloom : VolumeComponent
    {
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name)
        {
        }
    }
}

namespace Unity.Collections
{
    // Only here so that ClayUI's using of this namespace resolves; no value of it is used.
    public enum Allocator
    {
    }
}
