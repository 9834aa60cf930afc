using UnityEngine;

/// <summary>
/// Sits on a trigger collider and tells its subscribers when a collider of the player's bike enters it.
/// </summary>
public class TriggerRelay : MonoBehaviour
{
    public event System.Action TriggeredByPlayer;

    private void OnTriggerEnter(Collider other)
    {
        var player = Player.instance;
        var body = other.attachedRigidbody;
        if (player && body && (body == player.Body || body == player.FrontWheel || body == player.BackWheel))
        {
            TriggeredByPlayer?.Invoke();
        }
    }
}
