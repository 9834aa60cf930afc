/*
 * Keeps the best time for each player name, level and finish group in a JSON file, held in memory
 * as a list sorted by ascending time. Load replaces SaveData from the file, and AddEntry merges a
 * result and saves at once. GetEntryAtIdx walks that list to find the n-th fastest entry of one
 * location, so it relies on the sort that Load and Save apply.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;

[Serializable]
public class LeaderboardEntry
{
    public string UserName = "default";
    public int Level = 0;
    public int FinishGroup = 0;
    public float Time = 1000;

    public bool MatchesLocation(int level, int finishGroup)
    {
        return this.Level == level && this.FinishGroup == finishGroup;
    }
    public bool MatchesPlayer(LeaderboardEntry other)
    {
        return this.UserName == other.UserName;
    }
}

[Serializable]
public class LeaderboardSave
{
    public List<LeaderboardEntry> Entries = new();
}

public class Leaderboard
{
    public LeaderboardSave SaveData = new LeaderboardSave();
    public string LastSubmittedName = "";
    private bool loadFailed = false;
    
    public void Load()
    {
        try
        {
            var json = File.ReadAllText("leaderboard.json");
            SaveData = JsonUtility.FromJson<LeaderboardSave>(json);
            // The comparer returns 1 for equal times, so tied entries have no defined order.
            SaveData.Entries.Sort((a, b) => a.Time < b.Time ? -1 : 1);
        }
        catch (Exception e)
        {
            // Bail out, do not save.
            Debug.LogWarning("Loading leaderboard failed:");
            Debug.LogWarning(e);
            // A missing file counts as a normal first run and still allows saving; any other
            // failure blocks Save for the rest of the session.
            loadFailed = !(e is FileNotFoundException);
        }
    }
    public void Save()
    {
        // A file that is there but could not be read is kept, not overwritten.
        if (loadFailed)
        {
            return;
        }
        try
        {
            SaveData.Entries.Sort((a, b) => a.Time < b.Time ? -1 : 1);
            var json = JsonUtility.ToJson(SaveData);
            File.WriteAllText("leaderboard.json", json);
        }
        catch (Exception e)
        {
            // Bail out, do not save.
            Debug.LogError("Saving leaderboard failed!");
            Debug.LogError(e);
        }
    }

    public void AddEntry(LeaderboardEntry newEntry)
    {
        // Entries with an empty name are dropped and leave LastSubmittedName unchanged.
        if(newEntry.UserName == "")
        {
            return;
        }

        var hasEntry = false;
        foreach (var entry in SaveData.Entries)
        {
            // An existing record for the same name, level and group can only improve: stored 42.5
            // with a new 40.1 becomes 40.1, while a new 45 leaves 42.5.
            if (entry.MatchesPlayer(newEntry) && entry.MatchesLocation(newEntry.Level, newEntry.FinishGroup))
            {
                hasEntry = true;
                if (entry.Time > newEntry.Time)
                {
                    entry.Time = newEntry.Time;
                }
                break;
            }
        }
        if (!hasEntry)
        {
            SaveData.Entries.Add(newEntry);
        }

        LastSubmittedName = newEntry.UserName;

        Save();
    }

    /// <summary>
    /// offset counts only entries of this level and group, so 0 is that location's fastest; returns
    /// null when fewer entries exist.
    /// </summary>
    public LeaderboardEntry GetEntryAtIdx(int level, int group, int offset)
    {
        int idx = 0;
        foreach (var entry in SaveData.Entries)
        {
            if (entry.Level == level && entry.FinishGroup == group)
            {
                if (idx == offset)
                {
                    return entry;
                }
                ++idx;
            }
        }
        return null;
    }
}
