// Stand-in for the engine's scene management: a scene is a name with a builder that the example
// registers through EngineLoop.RegisterScene.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public struct Scene
    {
        public string name;
        public bool isLoaded => EngineLoop.loadedScenes.Contains(name);
    }

    public static class SceneManager
    {
        public static Scene activeScene { get; private set; }

        public static Scene GetSceneByName(string name) => new Scene { name = name };

        /// <summary>The scene is built at the start of the next frame.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            EngineLoop.RequestLoad(sceneName);
        }

        public static void UnloadSceneAsync(string sceneName)
        {
            EngineLoop.Unload(sceneName);
        }

        public static bool SetActiveScene(Scene scene)
        {
            activeScene = scene;
            return true;
        }
    }
}
