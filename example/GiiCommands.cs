// The start's console commands: the player's clicks, typing and taps, and `show`, what a player would see.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Runs one typed command a line: click NAME, type NAME TEXT, select NAME VALUE, key NAME KEY [shift],
/// tap X Y, drag X1 Y1 X2 Y2, wheel DY, wait SECONDS, debug, show, quit.
/// </summary>
public class GiiCommands
{
    /// <summary>
    /// The UI controller whose screens and debug view the commands act on; Show also reads its
    /// private _progress field by reflection.
    /// </summary>
    private readonly GiiUIController _controller;
    /// <summary>
    /// Runs one frame of the game loop; tap, drag, wheel and wait call it so the scripts see the
    /// input they set before the next step.
    /// </summary>
    private readonly Action _frame;

    public GiiCommands(GiiUIController controller, Action frame)
    {
        _controller = controller;
        _frame = frame;
    }

    public void Run(string line)
    {
        // At most three words: the last keeps the rest of the line, spaces included, so 'type Chat
        // hello there' gives the text 'hello there'. A blank line yields no words and is ignored.
        var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        try
        {
            // Do returns null for commands that only act, and text for show or an unknown command.
            var answer = Do(words);
            if (answer != null)
            {
                Console.WriteLine(answer);
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing word, a bad number, an unknown key name or no such
            // element, is printed with the line that caused it, and the loop goes on.
            Console.WriteLine($"? {line}: {ex.Message}");
        }
    }

    private string Do(string[] w)
    {
        switch (w[0])
        {
            case "click":
                Find<Button>(w[1]).Click();
                return null;
            case "type":
                var field = Find<TextField>(w[1]);
                // Focus comes first so the field is focused when its value changes, as when a
                // player clicks into it and types.
                field.Focus();
                // With no text given, the field is emptied.
                field.value = w.Length > 2 ? w[2] : "";
                return null;
            case "select":
                Find<DropdownField>(w[1]).value = w[2];
                return null;
            case "key":
                // The third word holds 'KEY' or 'KEY shift'; only the word shift adds the Shift
                // modifier, and the key name is parsed without regard to case.
                var key = w[2].Split(' ');
                var modifiers = key.Length > 1 && key[1] == "shift" ? EventModifiers.Shift : EventModifiers.None;
                Find<VisualElement>(w[1]).SendEvent(KeyDownEvent.GetPooled('\0', Enum.Parse<KeyCode>(key[0], true), modifiers));
                return null;
            case "tap":
                // Pressed for one frame and released the next, so the pointer sees a press and a
                // release at the same spot.
                var p = Numbers(w, 2);
                Pointer(p[0], p[1], true);
                Pointer(p[0], p[1], false);
                return null;
            case "drag":
                var d = Numbers(w, 4);
                // Eleven pressed frames from start to end, i = 0 to 10; for drag 10 20 30 40, the
                // frame with i = 5 is at (20, 30). The release then comes at the end point.
                for (int i = 0; i <= 10; i++)
                {
                    Pointer(d[0] + (d[2] - d[0]) * i / 10, d[1] + (d[3] - d[1]) * i / 10, true);
                }
                Pointer(d[2], d[3], false);
                return null;
            case "wheel":
                // The scroll is set before the frame runs, so a script that reads the wheel in
                // that frame sees DY.
                Mouse.current.scroll.Set(new Vector2(0f, Numbers(w, 1)[0]));
                _frame();
                return null;
            case "wait":
                // Seconds are parsed with the invariant culture, so a dot is always the decimal
                // mark. Frames keep running until that much real time passes or a quit is
                // requested.
                var until = Time.realtimeSinceStartup + float.Parse(w[1], CultureInfo.InvariantCulture);
                while (Time.realtimeSinceStartup < until && !PlayerLoop.QuitRequested)
                {
                    _frame();
                }
                return null;
            case "debug":
                _controller.SetDebugView();
                return null;
            case "show":
                return Show();
            case "quit":
                Application.Quit();
                return null;
        }
        return "? unknown command " + w[0];
    }

    private static float[] Numbers(string[] w, int count)
    {
        // Run split the line into at most three words, so the numbers after the command are joined
        // and split again; 'drag 1 2 3 4' gives [1, 2, 3, 4]. Extra numbers are dropped, and too
        // few give an index error in the caller.
        return string.Join(' ', w.Skip(1)).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(count).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>Holds the pointer at (x, y), pressed or not, for one frame.</summary>
    private void Pointer(float x, float y, bool pressed)
    {
        // Position first, then press state, then one frame, so the press or release is seen at
        // this position.
        Mouse.current.position.Set(new Vector2(x, y));
        Mouse.current.press.Set(pressed);
        _frame();
    }

    private VisualElement VisibleScreen(out string name)
    {
        // Screens are tried in this order and the first root set to Flex is taken, so if two are
        // shown, TopUI wins over MainUI and MainUI wins over PlayUI.
        foreach (var screen in new[] { "TopUI", "MainUI", "PlayUI" })
        {
            var root = _controller.GetZalvinorUI(screen).GetComponent<UIDocument>().rootVisualElement;
            if (root.style.display == DisplayStyle.Flex)
            {
                name = screen;
                return root;
            }
        }
        throw new InvalidOperationException("no screen is shown");
    }

    private T Find<T>(string name) where T : VisualElement
    {
        // Looks only inside the shown screen, by element name and type; if none is found it
        // throws, and Run prints the message.
        return VisibleScreen(out _).Q<T>(name) ?? throw new ArgumentException("no element " + name);
    }

    /// <summary>What a player would see: the screen, the loading overlay, the world.</summary>
    public string Show()
    {
        var text = new StringBuilder();
        var root = VisibleScreen(out var screen);
        text.AppendLine("screen " + screen);
        ShowElements(root, text, "  ");

        // The loading overlay's GameObject sits in a private field of the controller and is read
        // by reflection; a null value skips the overlay.
        var progress = (GameObject)typeof(GiiUIController).GetField("_progress", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_controller);
        var overlay = progress?.GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("LoadingOverlay");
        if (overlay != null && overlay.style.display == DisplayStyle.Flex)
        {
            // Line breaks in the progress text become spaces, so the status stays on one output
            // line.
            text.AppendLine("loading: " + overlay.Q<Label>("ProgressText").text.Replace("\r\n", " "));
        }

        // GiiAnimController keeps no state, so a fresh one reads the action that any Animator
        // holds.
        var animCtrl = new GiiAnimController();
        foreach (var avatar in UnityEngine.Object.FindObjectsByType<Animator>(FindObjectsSortMode.None))
        {
            // Animators without an avatar component are not players and are skipped.
            var avatarBase = avatar.GetComponent<IGiiAvatarBase>();
            if (avatarBase == null)
            {
                continue;
            }
            var plate = avatar.GetComponentInChildren<TextMesh>();
            text.AppendLine($"avatar {avatarBase.GetPlayerName()} ({(avatarBase.IsLocalPlayer() ? "local" : "remote")}) plate \"{plate?.text}\" at {avatar.transform.position} action {animCtrl.GetAction(avatar)}");
        }
        // Items are sorted by name so the output keeps the same order between runs.
        foreach (var item in UnityEngine.Object.FindObjectsByType<GiiItem>(FindObjectsSortMode.None).OrderBy(i => i.name))
        {
            var line = $"item {item.name} at {item.transform.position} occupied {item.IsOccupied()}";
            if (item is GiiItemBonfire bonfire)
            {
                line += $" fire {bonfire.GetFlameSize():0.000}";
            }
            if (item is GiiItemWoods)
            {
                // Firewood counts as carried when it has a parent and as hidden when its renderer
                // is off.
                line += $" carried {item.transform.parent != null} visible {item.GetComponent<MeshRenderer>().enabled}";
            }
            text.AppendLine(line);
        }
        // The first light found is reported as the sun; with no light, First throws and Run prints
        // the error.
        var sun = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).First();
        text.AppendLine($"sky {RenderSettings.skybox?.name} sun {sun.color} intensity {sun.intensity}");
        var chunks = UnityEngine.Object.FindObjectsByType<MeshCollider>(FindObjectsSortMode.None).Select(c => c.name).OrderBy(n => n);
        text.AppendLine("chunks " + string.Join(' ', chunks));
        // Only an enabled camera is reported; with none enabled, First throws.
        var camera = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).First(c => c.enabled);
        text.Append($"camera {camera.name} at {camera.transform.position} facing {camera.transform.eulerAngles}");
        return text.ToString();
    }

    private static void ShowElements(VisualElement parent, StringBuilder text, string indent)
    {
        foreach (var element in parent.Children())
        {
            // Read before the switch so any element, whatever its kind, can add its background
            // image size.
            var image = element.style.backgroundImage.value.texture;
            var line = element switch
            {
                DropdownField dropdown => $"{dropdown.name} = \"{dropdown.value}\" of [{string.Join(", ", dropdown.choices)}]",
                TextField field => $"{field.name} = \"{field.value}\"",
                Button button => $"[{button.name}] {button.text}",
                Label label => $"{label.name} \"{label.text}\" {label.style.color.value}",
                _ => element.name,
            };
            if (image != null)
            {
                line += $" image {image.width}x{image.height}";
            }
            // An unnamed element with no image gives an empty line and prints nothing, but its
            // children are still listed.
            if (!string.IsNullOrEmpty(line))
            {
                text.AppendLine(indent + line.Trim());
            }
            // The children of text and dropdown fields are their own inner parts, already summed
            // up by the line above, so they are not walked.
            if (element is not TextField && element is not DropdownField)
            {
                // Only a named element indents its children; unnamed containers add no level, so
                // the printed tree follows the named elements.
                ShowElements(element, text, string.IsNullOrEmpty(element.name) ? indent : indent + "  ");
            }
        }
    }
}
