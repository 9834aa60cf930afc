// Stand-in for the engine's Input System package (placeholder, being written).
namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static void Update()
        {
        }
    }
}
