// The engine's part: runs the frames, feeds the mouse, the keyboard and the input actions from
// typed commands, one a line, and prints what the screen shows. See README.md for the commands.
using System;
using System.IO;
using System.Linq;
using Clay_cs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Each command runs on its own. Only frames, click, tap and key advance the engine, so mouse,
/// down, up, hold, release, type, enter and button take effect at the next frame that one of those
/// runs.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Scenes.Start();
        string line;
        // Reading stops at the end of input, or as soon as a command leaves EngineLoop.Running
        // false.
        while (EngineLoop.Running && (line = Console.ReadLine()) != null)
        {
            Console.Write(Command(line));
        }
    }

    static void Frames(int count)
    {
        // Stops early once the engine stops running, so "frames 100" can run fewer than 100
        // frames.
        for (int i = 0; i < count && EngineLoop.Running; i++)
        {
            EngineLoop.Frame();
        }
    }

    /// <summary>
    /// The name must match an action of the gameplay map, and Scenes names one action after each
    /// InputName value.
    /// </summary>
    static InputAction Action(string name) => Scenes.Input.FindActionMap(Scenes.GameplayMap).FindAction(name);

    static TextField NameField => Player.instance.Leaderboard.rootVisualElement.Q<TextField>("NameField");

    /// <summary>Runs one typed command and gives back what it prints.</summary>
    public static string Command(string line)
    {
        // The line splits into at most two parts, the command word and the rest untouched, so
        // "click Start Game" keeps the space inside the text it looks for.
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Blank lines, and lines whose first word starts with #, print nothing.
        if (words.Length == 0 || words[0].StartsWith("#"))
        {
            return "";
        }
        var rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "frames":
                // A missing or non-numeric count leaves rest unparseable, and int.Parse throws.
                Frames(int.Parse(rest));
                break;
            case "mouse":
                var xy = rest.Split(' ');
                // These are input-system coordinates, x then y, with y counted up from the bottom
                // of the screen, as the flip under click shows.
                Mouse.current.position.Set(new Vector2(float.Parse(xy[0]), float.Parse(xy[1])));
                break;
            case "down":
                Mouse.current.leftButton.Press();
                break;
            case "up":
                Mouse.current.leftButton.Release();
                break;
            case "click":
                // Only the render commands of the last frame are searched, and the text must match
                // exactly. When several match, the first in render order is used.
                var found = ClayUI.instance.lastElements.Take(ClayUI.instance.lastElementCount)
                    .Where(e => e.commandType == Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_TEXT && e.text == rest).ToArray();
                if (found.Length == 0)
                {
                    return $"no text \"{rest}\" on the screen\n";
                }
                var e = found[0].gpu;
                // Aims at the centre of the text's box. The UI's y runs down from the top and the
                // mouse's up from the bottom, so y is flipped: a box at y 100 and 20 high on a
                // 1080-high screen gives mouse y 1080 - 110 = 970.
                Mouse.current.position.Set(new Vector2(e.pos.x + e.size.x / 2, Screen.height - (e.pos.y + e.size.y / 2)));
                // A frame between steps lets the UI see, in separate frames, the pointer over the
                // element, then the press, then the release.
                Frames(1);
                Mouse.current.leftButton.Press();
                Frames(1);
                Mouse.current.leftButton.Release();
                Frames(1);
                break;
            case "hold":
                var nameValue = rest.Split(' ');
                // "hold <name> 0.5" keeps that value on the action until release or tap sets it
                // back; float.Parse reads the number in the current culture.
                Action(nameValue[0]).SetValue(float.Parse(nameValue[1]));
                break;
            case "release":
                Action(rest).SetValue(0);
                break;
            case "tap":
                // The action is 1 for exactly one frame, then 0.
                Action(rest).SetValue(1);
                Frames(1);
                Action(rest).SetValue(0);
                break;
            case "key":
                // Whatever follows "key", the key pressed for one frame is F3.
                var key = Keyboard.current.f3Key;
                key.Press();
                Frames(1);
                key.Release();
                break;
            case "type":
                // Nothing is typed into a read-only field.
                if (!NameField.isReadOnly)
                {
                    NameField.value = rest;
                }
                break;
            case "enter":
                // Only a key-up of Return is sent, with no key-down before it.
                NameField.SendEvent(new KeyUpEvent { keyCode = KeyCode.Return });
                break;
            case "button":
                // rest is the element name of a button in the leaderboard document.
                Player.instance.Leaderboard.rootVisualElement.Q<Button>(rest).SendEvent(new ClickEvent());
                break;
            case "screen":
                return PrintScreen();
            default:
                return $"unknown command: {words[0]}\n";
        }
        return "";
    }

    /// <summary>What a screen would show: the UI's last frame, the visible documents, a status line.</summary>
    public static string PrintScreen()
    {
        var output = new StringWriter();
        var ui = ClayUI.instance;
        // Entries at or past lastElementCount are not read.
        for (int i = 0; i < ui.lastElementCount; i++)
        {
            var e = ui.lastElements[i];
            var box = $"at ({e.gpu.pos.x:F0}, {e.gpu.pos.y:F0}) size ({e.gpu.size.x:F0}, {e.gpu.size.y:F0})";
            // Only text and rectangle commands are printed; borders and all other kinds are
            // skipped.
            if (e.commandType == Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_TEXT)
            {
                // Alpha is the colour's w, from 0 to 1.
                output.WriteLine($"text \"{e.text}\" {box} alpha {e.gpu.color.w:F2} wobble {e.textSettings.wobbleAmplitude}/{e.textSettings.wobbleSpeed}");
            }
            else if (e.commandType == Clay_RenderCommandType.CLAY_RENDER_COMMAND_TYPE_RECTANGLE)
            {
                output.WriteLine($"rect {box} color {e.gpu.color}");
            }
        }
        var player = Player.instance;
        // Player is made only by the level scene, so before the level loads this is false and the
        // documents and bike values are left out.
        if (player)
        {
            foreach (var document in new[] { player.EndGameDocument, player.Leaderboard })
            {
                // Documents that are not visible are not printed, nor are any of their elements.
                if (document.rootVisualElement.visible)
                {
                    output.WriteLine($"document {document.name} opacity {document.rootVisualElement.style.opacity.value:F2}");
                    PrintDocument(output, document.rootVisualElement);
                }
            }
        }
        var global = GlobalUI.instance;
        var status = $"time {Time.time:F2} scene {global.sceneState} menu {global.mainMenuState}/{global.gameMenuState} fade {global.screenFadeMaterial.GetFloat("_Progress"):F2}";
        if (player)
        {
            // rpm is the value last set on the RTPC for the body's game object, or 0 if none was
            // set.
            status += $" bike {player.Body.transform.position} speed {player.Body.linearVelocity.magnitude:F2} fov {player.Cam.fieldOfView:F1} rpm {player.RpmRTCP.GetValue(player.Body.gameObject):F0}";
        }
        output.WriteLine(status + $" vsync {QualitySettings.vSyncCount}");
        return output.ToString();
    }

    static void PrintDocument(TextWriter output, VisualElement element)
    {
        // A label with empty text prints nothing, but its children are still walked.
        if (element is Label label && label.text != "")
        {
            output.WriteLine($"label {label.name}: \"{label.text}\" opacity {label.style.opacity.value:F2}");
        }
        else if (element is TextField field)
        {
            output.WriteLine($"field {field.name}: \"{field.value}\"{(field.isReadOnly ? " read-only" : "")}");
        }
        foreach (var child in element.Children())
        {
            PrintDocument(output, child);
        }
    }
}
