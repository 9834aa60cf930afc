/*
 * Derives each frame, from the finish checkpoints of its groups, whether the level is completed,
 * when, and which group's finish the player touched most recently. Update recomputes these fields
 * from scratch instead of accumulating them. ResetLevel clears the finishes' completion flags, so
 * the next Update reports the level incomplete and the next entry into a finish records a new
 * first-hit time.
 */
using System;
using UnityEngine;

[Serializable]
public class CheckpointGroup
{
    public Checkpoint Finish;
    public string Name;
    public Color Col;
}

public class Level : MonoBehaviour
{
    public CheckpointGroup[] CheckpointGroups;
    [NonSerialized]
    public bool IsCompleted = false;
    [NonSerialized]
    public float CompletionTime = 0;
    [NonSerialized]
    public float LastCheckpointTime = -100;
    [NonSerialized]
    public CheckpointGroup LastCheckpointGroup = null;

    private void Update()
    {
        // -100 is below any game time, so any completed finish wins the comparison;
        // LastCheckpointGroup is not cleared and keeps its previous value when no finish is
        // completed.
        LastCheckpointTime = -100;
        CompletionTime = 0;
        IsCompleted = false;
        foreach (CheckpointGroup group in CheckpointGroups)
        {
            if(group == null || group.Finish == null)
            {
                continue;
            }
            if (group.Finish.IsCompleted)
            {
                IsCompleted = true;
                // When several groups are finished, CompletionTime ends as the first-hit time of
                // the last one in array order.
                CompletionTime = group.Finish.FirstHitTime;
                // The group whose finish was hit most recently becomes LastCheckpointGroup.
                if (group.Finish.LastHitTime > LastCheckpointTime)
                {
                    LastCheckpointTime = group.Finish.LastHitTime;
                    LastCheckpointGroup = group;
                }
            }
        }
    }

    public void ResetLevel()
    {
        foreach (var group in CheckpointGroups)
        {
            if(group.Finish == null)
            {
                continue;
            }
           group.Finish.IsCompleted = false;
        }
        IsCompleted = false;
    }
}
