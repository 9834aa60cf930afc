using System.IO;
using Xunit;

// The engine stand-in is static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the example does and plays typed commands.</summary>
static class Session
{
    /// <summary>Opens the game on the main menu, with no leaderboard file unless one is given.</summary>
    public static void Start(string leaderboardJson = null)
    {
        File.Delete("leaderboard.json");
        if (leaderboardJson != null)
        {
            File.WriteAllText("leaderboard.json", leaderboardJson);
        }
        Scenes.Start();
        Run("frames 10");
    }

    /// <summary>Clicks Play and plays until the bike is free of the start hold.</summary>
    public static Player StartLevel(string leaderboardJson = null)
    {
        Start(leaderboardJson);
        Run("click Play", "frames 90");
        return Player.instance;
    }

    public static string Run(params string[] commands)
    {
        var output = "";
        foreach (var command in commands)
        {
            output += Program.Command(command);
        }
        return output;
    }
}
