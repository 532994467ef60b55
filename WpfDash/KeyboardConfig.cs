using System.IO;
using System.Text.Json;

namespace WpfDash;

// A binding is a virtual-key code plus a Ctrl flag. That pairing has to match
// exactly for a keypress to fire it, so plain R and Ctrl+R can drive two
// different actions and never both.
// Persisted to Documents\iRacing\irDash_hotkeys.json.
// Each key binding can also carry an optional gamepad button, so a wheel button
// can drive the same dashboard action the key does.
public sealed class ControllerBinding
{
    public string DeviceName { get; set; } = "";  // controller name this button belongs to
    public int    Button     { get; set; } = -1;    // gamepad button index on that device; -1 = unset

    // Same device plus same button. Firing off one device's button index must
    // NOT light another device's identically-numbered button.
    public bool Matches(string devName, int btn)
        => Button == btn && !string.IsNullOrEmpty(DeviceName)
           && devName.Contains(DeviceName, StringComparison.OrdinalIgnoreCase);
}

public sealed class KeyBinding
{
    public int Vk { get; set; }
    public bool Ctrl { get; set; }
    public ControllerBinding Controller { get; set; } = new();
    public KeyBinding() { }
    public KeyBinding(int vk, bool ctrl) { Vk = vk; Ctrl = ctrl; }
}

public sealed class KeyboardConfig
{
    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "iRacing", "irDash_hotkeys.json");

    public static KeyboardConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var o = JsonSerializer.Deserialize<KeyboardConfig>(File.ReadAllText(ConfigPath));
                if (o != null && o.ToggleClickthrough.Vk != 0) return o;
            }
        }
        catch { return new KeyboardConfig(); }   // unreadable: run on defaults, but leave the user's file for them to fix
        var def = new KeyboardConfig();
        def.Save();  // materialise the file so it's discoverable / editable
        return def;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void CopyFrom(KeyboardConfig o)
    {
        ToggleClickthrough = o.ToggleClickthrough;
        ExitApp = o.ExitApp;
        LayoutClassic = o.LayoutClassic;
        LayoutMinimal = o.LayoutMinimal;
        LayoutRacing = o.LayoutRacing;
        LayoutAnalysis = o.LayoutAnalysis;
        OpenLayoutEditor = o.OpenLayoutEditor;
        SaveLayout = o.SaveLayout;
        LoadLayout = o.LoadLayout;
        PrevLayout = o.PrevLayout;
        Undo = o.Undo;
        ResetDefaults = o.ResetDefaults;
        OpenHotkeyEditor = o.OpenHotkeyEditor;
        ToggleRecording = o.ToggleRecording;
        OpenReplay = o.OpenReplay;
        ToggleIRacingLog = o.ToggleIRacingLog;
        RecenterKneeboard = o.RecenterKneeboard;
        ToggleFade = o.ToggleFade;
        ResetRpmPeak = o.ResetRpmPeak;
        ToggleKneeboard = o.ToggleKneeboard;
        ToggleHelp = o.ToggleHelp;
        ChatPushToTalk = o.ChatPushToTalk;
        ChatToggleMic = o.ChatToggleMic;
        ChatOpenText = o.ChatOpenText;
        ChatToggleMute = o.ChatToggleMute;
        StopwatchStartStop = o.StopwatchStartStop;
        StopwatchLap = o.StopwatchLap;
        StopwatchReset = o.StopwatchReset;
        RecenterVr = o.RecenterVr;
        FloDeeSummon = o.FloDeeSummon;
    }

    public static string KeyName(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        >= 0x60 and <= 0x69 => $"Num{vk - 0x60}",
        _ => vk switch
        {
            0x1B => "Esc", 0x20 => "Space", 0x09 => "Tab", 0x0D => "Enter", 0x21 => "PgUp", 0x22 => "PgDn",
            0x23 => "End", 0x24 => "Home", 0x25 => "Left", 0x26 => "Up", 0x27 => "Right", 0x28 => "Down",
            0x2D => "Ins", 0x2E => "Del", _ => $"0x{vk:X2}"
        }
    };

    public static string Describe(KeyBinding b) => (b.Ctrl ? "Ctrl+" : "") + KeyName(b.Vk);
    /// <summary>Binds the four layout switches to the first four buttons of a G29
    /// wheel and saves the result.</summary>
    public void ApplyG29Preset()
    {
        LayoutClassic.Controller = new ControllerBinding { DeviceName = "G29", Button = 0 };
        LayoutMinimal.Controller = new ControllerBinding { DeviceName = "G29", Button = 1 };
        LayoutRacing.Controller = new ControllerBinding { DeviceName = "G29", Button = 2 };
        LayoutAnalysis.Controller = new ControllerBinding { DeviceName = "G29", Button = 3 };
        Save();
    }

    // Actions without a default start at "unset" (Vk=0) so they don't hijack
    // anything until the user assigns a chord.
    public KeyBinding ToggleClickthrough { get; set; } = new(123, false); // F12
    public KeyBinding ExitApp { get; set; } = new(27, false);    // Esc
    public KeyBinding LayoutClassic { get; set; } = new(49, true);     // Ctrl+1
    public KeyBinding LayoutMinimal { get; set; } = new(50, true);     // Ctrl+2
    public KeyBinding LayoutRacing { get; set; } = new(51, true);      // Ctrl+3
    public KeyBinding LayoutAnalysis { get; set; } = new(52, true);    // Ctrl+4
    public KeyBinding OpenLayoutEditor { get; set; } = new(0xC0, true);      // Ctrl+`
    public KeyBinding SaveLayout { get; set; } = new(83, true);        // Ctrl+S
    public KeyBinding LoadLayout { get; set; } = new(78, true);        // Ctrl+N
    public KeyBinding PrevLayout { get; set; } = new(0, false);        // unset
    public KeyBinding Undo { get; set; } = new(90, true);              // Ctrl+Z
    public KeyBinding ResetDefaults { get; set; } = new(48, true);     // Ctrl+0
    public KeyBinding OpenHotkeyEditor { get; set; } = new(81, true);  // Ctrl+Q
    public KeyBinding ToggleRecording { get; set; } = new(82, true);   // Ctrl+R
    public KeyBinding OpenReplay { get; set; } = new(79, true);        // Ctrl+O
    public KeyBinding ToggleIRacingLog { get; set; } = new(0, false);  // unset
    public KeyBinding RecenterKneeboard { get; set; } = new(0, false); // unset
    public KeyBinding ToggleFade { get; set; } = new(0, false);        // unset
    public KeyBinding ResetRpmPeak { get; set; } = new(0, false);      // unset
    public KeyBinding ToggleKneeboard { get; set; } = new(0, false);   // unset
    public KeyBinding ToggleHelp { get; set; } = new(72, true);        // Ctrl+H (toggle help overlay)
    public KeyBinding ChatPushToTalk { get; set; } = new(96, false);   // Numpad0
    public KeyBinding ChatToggleMic { get; set; } = new(77, true);     // Ctrl+M
    public KeyBinding ChatOpenText { get; set; } = new(84, true);      // Ctrl+T
    public KeyBinding ChatToggleMute { get; set; } = new(0, false);    // unset
    public KeyBinding StopwatchStartStop { get; set; } = new(0, false);// unset
    public KeyBinding RecenterVr { get; set; } = new(0, false);        // unset
    public KeyBinding StopwatchLap { get; set; } = new(0, false);      // unset
    public KeyBinding StopwatchReset { get; set; } = new(0, false);    // unset
    public KeyBinding FloDeeSummon { get; set; } = new(0, false);      // unset
}
