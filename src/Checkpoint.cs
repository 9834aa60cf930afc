/*
 * Records when the player passes through a trigger zone and supplies a respawn pose; Awake
 * subscribes to the relay's player event, so Trigger must already be assigned.
 */
using UnityEngine;

public class Checkpoint : MonoBehaviour
{
    public TriggerRelay Trigger;
    public bool IsCompleted = false;
    public bool IsLocked = false;
    public float FirstHitTime = 0;
    public float LastHitTime = 0;

    private void Awake()
    {
        Trigger.TriggeredByPlayer += OnPlayerEnter;
    }

    public PosRot GetRespawn()
    {
        Bounds bounds = GetComponent<Collider>().bounds;
        // Casts down from the top centre of the collider bounds over its full height, so the
        // respawn sits on a surface inside the checkpoint; with no hit it falls back to the
        // transform position.
        if (Physics.Raycast(new Vector3(bounds.center.x, bounds.max.y, bounds.center.z), Vector3.down, out RaycastHit info, bounds.size.y))
        {
            return new PosRot(info.point, transform.rotation);
        }
        return new PosRot(transform.position, transform.rotation);
    }

    private void OnPlayerEnter()
    {
        if (!IsLocked)
        {
            if(!IsCompleted)
            {
                FirstHitTime = Time.time;
            }
            IsCompleted = true;
            LastHitTime = Time.time;
        }
    }
}
