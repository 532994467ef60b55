/*
 * Holds two help-window pieces: HelpState, a small JSON file of recent topics, and HelpIndex,
 * which splits the help document into "## " sections once and ranks those sections against a
 * query. HelpState falls back to an empty state when loading fails, and it saves without reporting
 * errors. HelpIndex caches each heading and body in lowercase. Both ScoreText and Rank trim the
 * query, lowercase it and split it on spaces, then hand the scoring to
 * HelpPanelControl.ScoreParts, so the same text is scored the same way by either path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace WpfDash;

/// <summary>State file for the help window: recent topics (%Documents%\iRacing\irDash_help.json).</summary>
public sealed class HelpState
{
    private static string FilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "irDash_help.json");
    public List<string> Recent { get; set; } = new();

    /// <summary>
    /// A missing file, unreadable text or invalid JSON each produce a fresh empty state; a file
    /// holding the JSON literal null does too, through the ?? fallback.
    /// </summary>
    public static HelpState Load()
    {
        try { if (File.Exists(FilePath)) return System.Text.Json.JsonSerializer.Deserialize<HelpState>(File.ReadAllText(FilePath)) ?? new HelpState(); }
        catch { }
        return new HelpState();
    }
    /// <summary>
    /// Creates the iRacing folder under Documents before writing; any I/O or serialisation failure
    /// is swallowed.
    /// </summary>
    public void Save() { try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); } catch { } }
}

/// <summary>
/// Lightweight in-memory help index, built from the "## " sections of the help document text.
/// </summary>
public static class HelpIndex
{
    /// <summary>
    /// This stays null until the first Sections call; after that the list is reused for the rest of
    /// the process, even when a failed read left it empty.
    /// </summary>
    private static List<(string Heading, string HeadingLower, string BodyLower)>? _sections;

    private static List<(string Heading, string HeadingLower, string BodyLower)> Sections()
    {
        if (_sections != null) return _sections;
        var list = new List<(string, string, string)>();
        try
        {
            var text = HelpPanelControl.ReadDocText().Replace("\r\n", "\n");
            // Any lines before the first heading are collected under "Overview".
            string heading = "Overview";
            var body = new StringBuilder();
            foreach (var line in text.Split('\n'))
            {
                // Only an exact "## " prefix starts a section: in "### Pit stops" the third
                // character is '#', not a space, so the line stays in the current body.
                if (line.StartsWith("## "))
                {
                    // A section is stored only if it collected at least one line. "## A" directly
                    // followed by "## B" drops A, but a blank line between them keeps A with a
                    // body of "\n".
                    if (body.Length > 0) list.Add((heading, heading.ToLowerInvariant(), body.ToString().ToLowerInvariant()));
                    body.Clear();
                    heading = line[3..].Trim();
                }
                else
                {
                    body.Append(line).Append('\n');
                }
            }
            // Flushes the last section, which has no following heading to trigger its add.
            if (body.Length > 0) list.Add((heading, heading.ToLowerInvariant(), body.ToString().ToLowerInvariant()));
        }
        catch { }
        _sections = list;
        return list;
    }

    /// <summary>Score one section against a query.</summary>
    public static int ScoreText(string heading, string body, string query)
    {
        var q = query.Trim().ToLowerInvariant();
        return HelpPanelControl.ScoreParts(heading.ToLowerInvariant(), body.ToLowerInvariant(), q, q.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Ranked (heading, score) results for a query, best first.</summary>
    public static List<(string Heading, int Score)> Rank(string query)
    {
        // For example, "  Pit  Stop " becomes q = "pit  stop" (the inner double space is kept) and
        // terms = ["pit", "stop"].
        var q = query.Trim().ToLowerInvariant();
        var terms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Sections scoring 0 are dropped; OrderByDescending is a stable sort, so sections with
        // equal scores keep their document order.
        return Sections()
            .Select(s => (s.Heading, Score: HelpPanelControl.ScoreParts(s.HeadingLower, s.BodyLower, q, terms)))
            .Where(t => t.Score > 0)
            .OrderByDescending(t => t.Score)
            .ToList();
    }
}
