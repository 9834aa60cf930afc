// Stand-in for the tail animation component: it animates nothing, so Reset has nothing to reset.
using UnityEngine;

public class TailAnimator : MonoBehaviour
{
    public void Reset()
    {
    }
}
