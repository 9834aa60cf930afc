// Stand-in for the engine's runtime services: Time, Debug, Screen, Application, QualitySettings,
// JsonUtility, the inspector attributes and the small enums that the scripts use.
using System;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => inFixedStep ? fixedTime : frameTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static float fixedTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => time - levelLoadTime;

        internal static float levelLoadTime;
        static float frameTime;
        static float frameDelta;
        static bool inFixedStep;

        internal static void BeginFrame()
        {
            frameCount++;
            // A frame always lasts EngineLoop.FrameLength scaled by timeScale, not the measured
            // time between frames as in the engine.
            frameDelta = EngineLoop.FrameLength * timeScale;
            frameTime += frameDelta;
        }

        internal static void BeginFixedStep()
        {
            fixedTime += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedStep()
        {
            inFixedStep = false;
        }

        internal static void Reset()
        {
            frameTime = frameDelta = fixedTime = levelLoadTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            inFixedStep = false;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);

        /// <summary>No renderer: nothing is drawn.</summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values; Unity reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        public static void Quit()
        {
            EngineLoop.Running = false;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json with IncludeFields also writes public properties, which Unity's
        /// JsonUtility skips. It also leaves out private [SerializeField] fields, which Unity
        /// keeps.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
    }
}
