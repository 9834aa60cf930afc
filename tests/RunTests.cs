/*
 * Plays whole runs and checks what follows the finish: the staged end screen, the replay of the
 * run, leaderboard entry and saving to leaderboard.json, the HUD timer, the pause menu and the
 * replay debug panel. It also checks Leaderboard and MemoryArena directly. The Clay HUD is read
 * from the render commands of the last UI pass, while the end screen and leaderboard are
 * UIElements documents queried by element name. The current replay is private and is read with
 * reflection. Tests that touch leaderboard.json either start through Session, which deletes or
 * writes the file, or delete it themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Clay_cs;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class RunTests
{
    // Unsorted, with an entry at the other finish that the North list must leave out.
    const string Board = "{\"Entries\":[{\"UserName\":\"Slow\",\"Time\":99},"
        + "{\"UserName\":\"East\",\"FinishGroup\":1,\"Time\":0.5},{\"UserName\":\"Fast\",\"Time\":1}]}";

    /// <summary>
    /// The replay is a private field, read here so tests can walk its recorded frames.
    /// </summary>
    static Replay ReplayOf(Player p) => (Replay)typeof(Player).GetField("CurrentReplay", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);

    /// <summary>
    /// Takes only the first lastElementCount entries, the count from the last UI pass, and keeps
    /// only text commands.
    /// </summary>
    static IEnumerable<UIElementData> Texts() => ClayUI.instance.lastElements.Take(ClayUI.instance.lastElementCount)
        .Where(e => e.commandType == Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_TEXT);

    /// <summary>
    /// The run timer is the text drawn about 20 pixels from the left edge; null means no timer was
    /// drawn.
    /// </summary>
    static string TopLeft() => Texts().Where(e => Math.Abs(e.gpu.pos.x - 20) < 2).Select(e => e.text).FirstOrDefault();

    /// <summary>
    /// Body, front wheel, back wheel: the same order used whenever poses are compared with replay
    /// frames.
    /// </summary>
    static Vector3[] Poses(Player p) => new[] { p.Body.transform.position, p.FrontWheel.transform.position, p.BackWheel.transform.position };

    static void RideToNorth(Player p)
    {
        Session.Run("hold Accel 1");
        // Gives up after 600 frames, so a bike that never reaches North fails the test.
        for (int i = 0; i < 600 && !p.CurrentLevel.IsCompleted; i++)
        {
            Session.Run("frames 1");
        }
        Assert.True(p.CurrentLevel.IsCompleted);
    }

    [Fact]
    public void ExampleSessionRidesToTheNorthFinish()
    {
        Session.Start();
        // Ninety frames cover the start hold, then 330 frames of throttle reach the finish and
        // give the end labels time to appear in the screen dump.
        var screen = Session.Run("click Play", "frames 90", "hold Accel 1", "frames 330", "screen");
        Assert.Contains("label FinishName: \"North\"", screen);
        Assert.Contains("label FinishRank: \"Rank 1\"", screen);
    }

    [Fact]
    public void EndScreenFadesInTurnThenTheRunReplaysWhereTheBodiesWere()
    {
        Session.Start();
        // Accel is held before Play, so the bike sets off the moment the hold ends and the
        // recorded poses start on the first frame the player exists.
        Session.Run("hold Accel 1", "click Play");
        var poses = new List<Vector3[]>();
        while (Player.instance == null || !Player.instance.CurrentLevel.IsCompleted)
        {
            Session.Run("frames 1");
            // An empty array keeps frames before the player exists out of the list.
            poses.AddRange(Player.instance ? new[] { Poses(Player.instance) } : new Vector3[0][]);
        }
        var p = Player.instance;
        var end = p.EndGameDocument.rootVisualElement;
        float Opacity(string name) => end.Q<Label>(name).style.opacity.value;
        // After 53 frames past the finish, the end screen shows only the finish name, time and
        // rank are still invisible, and the bike has rolled past z 60.
        for (int i = 0; i < 53; i++)
        {
            Session.Run("frames 1");
            poses.Add(Poses(p));
        }
        Assert.True(end.visible);
        Assert.Equal(new[] { "North", p.State.LastRunTime.ToString("F3"), "Rank 1" },
            new[] { "FinishName", "FinishTime", "FinishRank" }.Select(n => end.Q<Label>(n).text));
        Assert.True(Opacity("FinishName") == 1 && Opacity("FinishTime") == 0 && Opacity("FinishRank") == 0);
        Assert.False(p.IsInReplayMode);
        Assert.True(p.Body.transform.position.z > 60);
        // Twelve frames later the replay starts and the time label fades in, while the rank still
        // waits.
        Session.Run("frames 12");
        Assert.True(p.IsInReplayMode);
        Assert.True(Opacity("FinishTime") > 0 && Opacity("FinishRank") == 0);
        for (int i = 0; i < 60; i++)
        {
            Session.Run("frames 1");
            // Zip with Vector3.Distance compares the three bodies pairwise, and Max < 1e-4
            // requires all three to match one recorded frame together.
            Assert.Contains(poses, pose => pose.Zip(Poses(p), Vector3.Distance).Max() < 1e-4f);
        }
        // Sixty replay frames in, the bodies are back near the start and the rank label has
        // appeared.
        Assert.True(p.Body.transform.position.z < 5 && Opacity("FinishRank") > 0);
        Session.Run("frames 360");
        Assert.False(end.visible);
        Assert.Equal(0, Opacity("FinishName"));
    }

    [Fact]
    public void LeaderboardSavesANameOnceAndContinueStartsANewRun()
    {
        // Board holds North times of 1 and 99, and a ridden run lasts over 2 s, so it must rank 2;
        // the 0.5 s East entry is left out.
        var p = Session.StartLevel(Board);
        RideToNorth(p);
        var root = p.Leaderboard.rootVisualElement;
        var accel = Scenes.Input.FindActionMap(Scenes.GameplayMap).FindAction("Accel");
        // 370 frames carry the end screen on to the leaderboard; while it shows, Accel reads 0
        // even though it is still held.
        Session.Run("frames 370");
        Assert.True(root.visible);
        Assert.Equal(0, accel.ReadValue<float>());
        Assert.Equal("North - Rank 2", root.Q<Label>("FinishName").text);
        var time = p.State.LastRunTime.ToString("F3");
        Assert.Equal(time, root.Q<Label>("TimeLabel").text);
        // Pressing Enter with an empty name saves nothing: the file still matches Board exactly.
        Session.Run("enter", "frames 1");
        Assert.Equal(Board, File.ReadAllText("leaderboard.json"));
        // Only the first named entry is saved. After it the name field is cleared and read-only
        // and the confirm button is disabled, so Bob never reaches the file.
        var screen = Session.Run("type Ann", "enter", "frames 1", "type Bob", "enter", "frames 1", "screen");
        var saved = File.ReadAllText("leaderboard.json");
        Assert.True(saved.Contains("\"Ann\"") && !saved.Contains("Bob"));
        Assert.Contains("field NameField: \"\" read-only", screen);
        Assert.False(root.Q<Button>("ConfirmEntryButton").enabledSelf);
        // The list is sorted by time and keeps labels for unused places, so the fourth reads
        // empty.
        Assert.Equal(new[] { "1 - 1.000 - Fast", $"2 - {time} - Ann", "3 - 99.000 - Slow", "" },
            root.Q<VisualElement>("LeaderboardList").Children().Take(4).Select(l => ((Label)l).text));
        Assert.Equal("North - Rank 2", root.Q<Label>("FinishName").text);

        // Continue restarts the run, and the held Accel reads 1 again once gameplay input is back.
        Session.Run("button ContinueButton", "frames 2");
        Assert.False(p.CurrentLevel.IsCompleted);
        Assert.Equal(1, accel.ReadValue<float>());
        RideToNorth(p);
        // The confirm button saves a name just as Enter does.
        Session.Run("frames 370", "type Cy", "button ConfirmEntryButton", "frames 1");
        Assert.Contains("\"Cy\"", File.ReadAllText("leaderboard.json"));
        Assert.Contains(root.Q<VisualElement>("LeaderboardList").Children(), l => ((Label)l).text.EndsWith(" - Cy"));
    }

    [Fact]
    public void LeaderboardLoadsWarnsAndKeepsOneBestTimePerNameLevelAndFinish()
    {
        // Console output is captured to count warnings, and restored before the asserts.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        File.Delete("leaderboard.json");
        var board = new Leaderboard();
        // Loading a missing file and loading a truncated file each print one warning and leave the
        // board empty.
        board.Load();
        File.WriteAllText("leaderboard.json", "{\"Entries\":[{");
        board.Load();
        Console.SetOut(console);
        Assert.Empty(board.SaveData.Entries);
        Assert.Equal(2, output.ToString().Split("Warning: Loading leaderboard failed").Length - 1);

        File.Delete("leaderboard.json");
        board = new Leaderboard();
        // An empty name is rejected before any save, so no file is created.
        board.AddEntry(new LeaderboardEntry { UserName = "", Time = 1 });
        Assert.False(File.Exists("leaderboard.json"));
        // Each AddEntry writes the file, so a fresh Leaderboard loads every kept entry. Only the
        // best time per name, level and finish survives: Ann's 5 and 7 at 0/0 give way to 4, while
        // 0/1 and 1/0 are kept separately.
        foreach (var (name, level, finish, time) in new[] { ("Ann", 0, 0, 5), ("Ann", 0, 0, 7), ("Ann", 0, 0, 4), ("Ann", 0, 1, 9), ("Ann", 1, 0, 8), ("Bea", 0, 0, 6) })
        {
            board.AddEntry(new LeaderboardEntry { UserName = name, Level = level, FinishGroup = finish, Time = time });
        }
        var read = new Leaderboard();
        read.Load();
        // Loaded entries are ordered by time across all levels and finishes: 4, 6, 8, 9.
        Assert.Equal(new[] { "Ann 0/0 4", "Bea 0/0 6", "Ann 1/0 8", "Ann 0/1 9" },
            read.SaveData.Entries.Select(e => $"{e.UserName} {e.Level}/{e.FinishGroup} {e.Time}"));
        // The list picked by (0, 0) puts Bea second, behind Ann's 4. The list picked by (0, 1)
        // holds a single entry, so index 1 there is null.
        Assert.Equal("Bea", read.GetEntryAtIdx(0, 0, 1).UserName);
        Assert.Null(read.GetEntryAtIdx(0, 1, 1));
    }

    [Fact]
    public void TimerShowsFromTheSecondAttempt()
    {
        var p = Session.StartLevel();
        // A first attempt draws no timer at all.
        Session.Run("frames 30");
        Assert.Null(TopLeft());
        // After Reset the counter is 1, but the timer stays hidden while the new lock holds.
        Session.Run("tap Reset", "frames 10");
        Assert.Equal(1, p.attemptCounter);
        Assert.Null(TopLeft());
        Session.Run("frames 40");
        // Once the second attempt is running, the timer shows the live run time with three
        // decimals.
        Assert.Equal(p.State.RunTime.ToString("F3"), TopLeft());
        RideToNorth(p);
        Session.Run("frames 30");
        // After the finish it shows the recorded run time instead.
        Assert.Equal(p.State.LastRunTime.ToString("F3"), TopLeft());
    }

    [Fact]
    public void PauseMenuStopsTimeAndItsButtonsWork()
    {
        var p = Session.StartLevel();
        try
        {
            // Menu sets the time scale to 0, so Time.time stays put through 30 frames; a second
            // tap restores it to 1.
            Session.Run("tap Menu", "frames 1");
            var time = Time.time;
            Session.Run("frames 30");
            Assert.Equal(0, Time.timeScale);
            Assert.Equal(time, Time.time);
            Session.Run("tap Menu", "frames 2");
            Assert.Equal(1, Time.timeScale);
            Assert.True(Time.time > time);

            Session.Run("tap Menu", "frames 1", "click Continue");
            Assert.Equal(GameMenuState.Playing, GlobalUI.instance.gameMenuState);
            Session.Run("tap Menu", "frames 1", "click Main Menu", "click UI Debug");
            // After Main Menu and UI Debug the game is still paused and Clay's debug mode is on.
            Assert.Equal(GameMenuState.Paused, GlobalUI.instance.gameMenuState);
            Assert.True(Clay.IsDebugModeEnabled());
            // Replay Debug toggles replay mode on and then off.
            Session.Run("click Replay Debug");
            Assert.True(p.IsInReplayMode);
            Session.Run("click Replay Debug");
            Assert.False(p.IsInReplayMode);

            // Reset from the menu counts an attempt, starts a new lock and returns to play.
            Session.Run("hold Accel 1", "click Reset", "frames 20");
            Assert.Equal(1, p.attemptCounter);
            Assert.True(p.IsLocked);
            Assert.Equal(GameMenuState.Playing, GlobalUI.instance.gameMenuState);
            // Tapping Reset again after 60 frames counts the second attempt and puts the bike back
            // near z 0.
            Session.Run("frames 60", "tap Reset", "frames 2");
            Assert.True(p.attemptCounter == 2 && p.Body.transform.position.z < 0.5f);
        }
        finally
        {
            // Clay's debug mode is global, so it is turned off even when an assertion fails,
            // before other tests draw UI.
            Clay.SetDebugModeEnabled(false);
        }
    }

    [Fact]
    public void ReplayPanelShowsFramesAndForcesAndRewindsTheRecording()
    {
        var p = Session.StartLevel();
        var replay = ReplayOf(p);
        Session.Run("hold Jump 1", "frames 3", "release Jump", "frames 150");
        // Scans every recorded frame for a body jump force above 499 upward; forces are read
        // through the replay's Memory.
        int[] Jumps() => Enumerable.Range(0, replay.CurrentFrameIdx)
            .Where(i => replay.GetFrameAt(i).Body.GetForce(ForceType.Jump, ref replay.Memory).y > 499).ToArray();
        // Holding Jump for three frames still records the jump force on exactly one frame.
        var jump = Assert.Single(Jumps());
        Session.Run("hold Accel 1", "frames 120");
        var last = replay.GetFrameAt(replay.CurrentFrameIdx - 1);
        // AccelerationForce 20 * 0.7 (rear share) * 0.02 s forward; the front wheel's downforce 3 down.
        Assert.True(Vector3.Distance(new Vector3(0, 0, 0.28f), last.BackWheel.GetForce(ForceType.Acceleration, ref replay.Memory)) < 0.02f);
        Assert.True(Vector3.Distance(new Vector3(0, -3, 0), last.FrontWheel.GetForce(ForceType.Downforce, ref replay.Memory)) < 0.02f);

        // f3 opens the replay panel on the newest frame, count - 1, with force lines per wheel.
        Session.Run("key f3", "frames 1");
        var count = replay.CurrentFrameIdx;
        var texts = Texts().Select(e => e.text).ToArray();
        Assert.Contains($"Replay ({count} frames)", texts);
        Assert.Contains($"Frame {count - 1}", texts);
        Assert.Contains("Back Wheel:", texts);
        Assert.Contains(texts, t => t.StartsWith("Acceleration: "));
        // |< goes to frame 0 and each > steps one frame, so two steps show Frame 2. No throttle
        // was held then, so no Acceleration line is drawn.
        Session.Run("click |<", "frames 1", "click >", "frames 1", "click >", "frames 1");
        Assert.Contains(Texts(), e => e.text == "Frame 2");
        Assert.DoesNotContain(Texts(), e => e.text.StartsWith("Acceleration: "));
        var frame = replay.GetFrameAt(2);
        // Stepping puts the bodies at the stored positions exactly.
        Assert.Equal(new[] { frame.Body.Position, frame.FrontWheel.Position, frame.BackWheel.Position }, Poses(p));

        // Playing 50 frames from frame 2 and then pausing leaves the panel on a frame between 30
        // and the one before the jump.
        Session.Run("click Play", "frames 50", "click Pause", "frames 1");
        // Substring(6) drops "Frame " so the frame number can be parsed.
        var shown = int.Parse(Texts().First(e => e.text.StartsWith("Frame ")).text.Substring(6));
        Assert.InRange(shown, 30, jump - 1);
        // Closing with x resumes live play from the shown frame. The recording is cut to shown + 1
        // frames, and the body is put back at that frame's position.
        Session.Run("click x");
        Assert.False(p.IsInReplayMode);
        Assert.Equal(shown + 1, replay.CurrentFrameIdx);
        Assert.Equal(replay.GetFrameAt(shown).Body.Position, p.Body.transform.position);
        Session.Run("frames 60");
        // Sixty more frames add about that many new frames, and the bike moves forward under the
        // still-held Accel.
        Assert.InRange(replay.CurrentFrameIdx, shown + 45, shown + 55);
        Assert.True(p.Body.transform.position.z > replay.GetFrameAt(shown).Body.Position.z);
        // The frames recorded again hold only their own step's forces: the jump is gone.
        Assert.True(replay.CurrentFrameIdx > jump && Jumps().Length == 0);
    }

    [Fact]
    public void MemoryArenaAlignsOffsetsAndFailsWhenFull()
    {
        // Align rounds up to a multiple of the alignment, so 13 becomes 16 for both 16 and 8.
        Assert.Equal(16, MemoryArena.Align(13, 16));
        Assert.Equal(16, MemoryArena.Align(13, 8));
        // An 80-byte arena; in every allocation here the next offset lands on a multiple of 16.
        var arena = new MemoryArena(80);
        arena.Allocate<int>() = 7;
        // The int took offset 0 and 4 bytes, so the Vector3 goes to 16.
        Assert.Equal(16, arena.AllocateOffset<Vector3>());
        // 16 + 12 = 28 rounds up to 32, and the three Vector3s then fill bytes 32 to 68.
        Assert.Equal(32, arena.AllocateArrayOffset<Vector3>(3));
        // Element 2 of the array at 32 lies at 32 + 2 * 12 = 56, which is read back below as a
        // single Vector3.
        arena.GetAtOffset<Vector3>(32, 2) = new Vector3(1, 2, 3);
        Assert.Equal(7, arena.GetAtOffset<int>(0));
        Assert.Equal(new Vector3(1, 2, 3), arena.GetAtOffset<Vector3>(56));
        // The offset of 68 rounds up to 80, so not even one more byte fits.
        Assert.Throws<InvalidOperationException>(() => arena.AllocateBytes(1));
        arena.Clear();
        // Clear makes the whole 80 bytes available again from offset 0.
        Assert.Equal(0, arena.AllocateOffset<byte>());
        // One byte at 0 pushes the array to 16, and its 64 bytes end exactly at 80, so the next
        // byte fails.
        Assert.Equal(16, arena.AllocateArrayOffset<byte>(64));
        Assert.Throws<InvalidOperationException>(() => arena.AllocateBytes(1));
        arena.Clear();
        // AllocateArray returns storage inside the arena, so writing element 1 shows up at offset
        // 0, index 1.
        arena.AllocateArray<Vector3>(2)[1] = new Vector3(4, 5, 6);
        Assert.Equal(new Vector3(4, 5, 6), arena.GetAtOffset<Vector3>(0, 1));
        arena.Dispose();
    }
}
