// Stand-in for the engine's physics (placeholder, being written).
namespace UnityEngine
{
    public static class Physics
    {
        public static void Simulate(float step)
        {
        }
    }
}
