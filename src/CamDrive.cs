/*
 * On entering this animator state, sets the animator's integer parameter State to 1.
 */
using UnityEngine;

public class CamDrive : StateMachineBehaviour
{
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.SetInteger("State", 1);
    }
}
