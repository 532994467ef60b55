/*
 * Lets the user pick a layout file through the standard Windows save and open dialogs, and reads
 * or writes it as JSON. AskSave returns a SaveTarget whose IsPreset flag is set when the chosen
 * folder matches LayoutStore.Dir. Write then passes presets to LayoutStore.Save by name and writes
 * any other path directly. AskOpen shows read and parse failures in a message box and returns null
 * instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace WpfDash;

/// <summary>
/// Explorer save/load for layouts. A chosen file inside the normal preset folder is still treated
/// as a preset; anywhere else is a portable .json you can email or put on a USB stick.
/// </summary>
public static class LayoutFileDialogs
{
    private const string Filter = "RaceVisor layout (*.json)|*.json|All files (*.*)|*.*";

    public readonly record struct SaveTarget(string Path, string Name, bool IsPreset);

    /// <summary>
    /// Returns an empty string rather than a missing folder, so the dialogs only start in the
    /// preset folder when it exists.
    /// </summary>
    private static string DirOrNull() => Directory.Exists(LayoutStore.Dir) ? LayoutStore.Dir : "";

    /// <param name="initialName">Filename suggestion (without .json).</param>
    public static SaveTarget? AskSave(string initialName, Window? owner)
    {
        var suggested = LayoutStore.NormalizeSaveName(initialName);
        // If normalizing leaves nothing, the default name "Layout" is normalized instead.
        if (suggested.Length == 0)
            suggested = LayoutStore.NormalizeSaveName("Layout");

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save layout as",
            Filter = Filter,
            DefaultExt = ".json",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = DirOrNull(),
            FileName = suggested + ".json",
        };
        // A cancelled or closed dialog yields null; callers must not call Write then.
        if (dlg.ShowDialog(owner) != true) return null;

        var path = dlg.FileName;
        var name = Path.GetFileNameWithoutExtension(path);
        var preset = SameFolderAsPresets(path);
        return new SaveTarget(path, name, preset);
    }

    /// <summary>Returns a loaded layout + suggested tab name, or null if cancelled / error.</summary>
    public static (WidgetLayout Layout, string Name)? AskOpen(Window? owner)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load layout",
            Filter = Filter,
            InitialDirectory = DirOrNull(),
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(owner) != true) return null;

        try
        {
            var json = File.ReadAllText(dlg.FileName);
            var layout = JsonSerializer.Deserialize<WidgetLayout>(json);
            // A file containing JSON null deserializes to null without throwing, so it is handled
            // here rather than by the catch.
            if (layout == null)
            {
                MessageBox.Show("That file did not contain a layout.", "Load layout",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            return (layout, Path.GetFileNameWithoutExtension(dlg.FileName));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not read that layout:\n\n" + ex.Message, "Load layout",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    public static void Write(SaveTarget target, WidgetLayout layout)
    {
        // For presets only Name is used and Path is ignored.
        if (target.IsPreset)
        {
            LayoutStore.Save(target.Name, layout);
            return;
        }
        var json = JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(target.Path, json);
    }

    private static bool SameFolderAsPresets(string filePath)
    {
        try
        {
            // Trailing backslashes are trimmed so "C:\x\" and "C:\x" compare equal; any path error
            // falls through to false, treating the file as portable.
            var dir = Path.GetFullPath(Path.GetDirectoryName(filePath) ?? "").TrimEnd('\\');
            var presetDir = Path.GetFullPath(LayoutStore.Dir).TrimEnd('\\');
            return string.Equals(dir, presetDir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
