/*
 * Turns a markdown help document into a searchable help panel. The document is split into sections
 * at "## " headings. Every change to the search box re-runs Render, which scores each section with
 * ScoreParts, hides those scoring zero, lists the rest best first and highlights the search terms
 * in each body line. Queries confirmed with Enter go into a persisted recent list shown as
 * buttons. A hidden reset panel at the bottom restores keybindings, media settings, search history
 * or layouts after a MessageBox confirmation. The constructor loads the document and state before
 * building controls, because its closing RefreshRecent and Render calls read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WpfDash;

public sealed class HelpPanelControl : UserControl
{
    /// <summary>
    /// Lowercased copies are computed once per section, so scoring on every keystroke compares
    /// against ready-made strings instead of lowercasing the whole document each time.
    /// </summary>
    private sealed record Section(string Heading, string Body)
    {
        public string HeadingLower { get; } = Heading.ToLowerInvariant();
        public string BodyLower { get; } = Body.ToLowerInvariant();
    }

    /// <summary>
    /// Kept in document order, which is the order shown when the search box is empty.
    /// </summary>
    private readonly List<Section> _sections = new();
    private readonly TextBox _search;
    private readonly StackPanel _recentBar;
    private readonly StackPanel _content = new();
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Shared by Render and Done, so a reset message stays only until the next change to the search
    /// text replaces it with a section count.
    /// </summary>
    private readonly TextBlock _status = new() { Foreground = Dim, FontSize = 11, Margin = new Thickness(0, 2, 0, 2) };
    private readonly StackPanel _resetPanel = new() { Visibility = Visibility.Collapsed };
    private readonly Action<string> _flash;
    /// <summary>
    /// Invoked by the Close button and by Escape when the search box is already empty.
    /// </summary>
    private readonly Action _onClose;
    private readonly KeyboardConfig _keys;
    private readonly MediaSettings _media;
    /// <summary>
    /// Holds the recent-search list. The constructor replaces this default with the loaded state
    /// before any UI reads it.
    /// </summary>
    private HelpState _state = new();

    public HelpPanelControl(Action<string> flash, Action onClose, KeyboardConfig keys, MediaSettings media)
    {
        _flash = flash; _onClose = onClose; _keys = keys; _media = media;
        // Sections must exist before the Render call at the end of the constructor, and the state
        // must be loaded before RefreshRecent.
        LoadDocument();
        _state = HelpState.Load();

        Background = Bg;
        FlatChrome.ApplyDarkScrollBars(this);

        // Children are added top rows first, then the bottom panel, then the scroll viewer last,
        // so with LastChildFill the document takes all remaining space.
        var root = new DockPanel { Margin = new Thickness(10, 8, 10, 8), LastChildFill = true };
        this.Content = new Border
        {
            Background = Bg,
            BorderBrush = new SolidColorBrush(Color.FromRgb(34, 48, 63)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = root,
        };

        // Header.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(header, Dock.Top);
        var close = Btn("✕  Close", "Close the help (same key that opened it).", (_, _) => _onClose());
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock
        {
            Text = "RACEVISOR HELP", Foreground = Accent, FontWeight = FontWeights.Bold,
            FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        });
        root.Children.Add(header);

        // Search row.
        var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(searchRow, Dock.Top);
        _search = new TextBox
        {
            Background = Panel2, Foreground = Fg, CaretBrush = Accent,
            BorderBrush = new SolidColorBrush(Color.FromRgb(34, 48, 63)),
            FontSize = 13, Padding = new Thickness(6, 3, 6, 3),
            ToolTip = "Type to search. Ranked by relevance, not just literal matches - headings count for more than body text, and near-misses still turn up.",
        };
        // Typing, the Clear button, recent buttons and Search all change Text, so each of them
        // re-ranks through this handler.
        _search.TextChanged += (_, _) => Render();
        _search.KeyDown += OnSearchKey;
        var clear = Btn("Clear", "Empty the search box.", (_, _) => { _search.Clear(); _search.Focus(); });
        DockPanel.SetDock(clear, Dock.Right);
        searchRow.Children.Add(clear);
        searchRow.Children.Add(_search);
        root.Children.Add(searchRow);

        // Recent searches.
        var recent = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(recent, Dock.Top);
        var recentLabel = new TextBlock
        {
            Text = "Recent:", Foreground = Dim, FontSize = 11,
            Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(recentLabel, Dock.Left);
        recent.Children.Add(recentLabel);
        // _recentBar is assigned inside the initializer, and RefreshRecent later fills this
        // horizontal strip.
        recent.Children.Add(new ScrollViewer
        {
            Content = _recentBar = new StackPanel { Orientation = Orientation.Horizontal },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        root.Children.Add(recent);

        // Reset panel lives at the bottom, hidden until asked for.
        var bottom = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Each click flips the panel between Visible and Collapsed.
        var resetBtn = Btn("Reset…", "Put settings back to their defaults - all of them, or one section at a time.",
            (_, _) => _resetPanel.Visibility = _resetPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
        var resetRow = new StackPanel { Orientation = Orientation.Horizontal };
        resetRow.Children.Add(resetBtn);
        resetRow.Children.Add(_status);
        bottom.Children.Add(resetRow);
        // Fills _resetPanel before it is added to the bottom stack; it starts collapsed.
        BuildResetPanel();
        bottom.Children.Add(_resetPanel);
        root.Children.Add(bottom);

        // Document.
        _scroll = new ScrollViewer
        {
            Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly,
        };
        root.Children.Add(_scroll);

        RefreshRecent();
        // The box is empty here, so every section is listed in document order.
        Render();
    }

    public void FocusSearch()
    {
        // Selecting the existing text lets the next keystroke replace the previous query.
        _search.SelectAll();
        _search.Focus();
    }

    private void LoadDocument()
    {
        var text = ReadDocText();
        // CRLF is normalised so no line keeps a trailing '\r' that could spoil heading text.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // Any text before the first "## " line is collected under this heading.
        var heading = "Overview";
        var body = new StringBuilder();
        // Adds a section only when body text has been collected, so two headings in a row produce
        // no empty section. A heading followed by a blank line still yields a section with an
        // empty body.
        void Flush()
        {
            if (body.Length > 0) _sections.Add(new Section(heading, body.ToString().TrimEnd()));
            body.Clear();
        }
        foreach (var raw in lines)
        {
            // Only "## " starts a section. "### Sub" matches neither prefix, so it stays in the
            // body as a plain line.
            if (raw.StartsWith("## ")) { Flush(); heading = raw.Substring(3).Trim(); }
            else if (raw.StartsWith("# ")) { continue; }   // drop the document title
            else body.AppendLine(raw);
        }
        // Emits the last section, which no following heading would flush.
        Flush();
    }

    /// <summary>
    /// Uses the first manifest resource whose name ends in CONTROLS.md, ignoring case. Any
    /// exception falls through to the file paths. If nothing is found, the returned text starts
    /// with "## ", so LoadDocument builds a single "Help unavailable" section.
    /// </summary>
    internal static string ReadDocText()
    {
        // Embedded first (normal), plain files as a fallback (old builds, or a user replacing it).
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var resName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("CONTROLS.md", StringComparison.OrdinalIgnoreCase));
            if (resName != null)
            {
                using var s = asm.GetManifestResourceStream(resName);
                if (s != null)
                {
                    using var r = new StreamReader(s);
                    return r.ReadToEnd();
                }
            }
        }
        catch { }
        // Candidates are tried in order, a copy beside the executable first. An exception on one
        // path only skips that path.
        foreach (var p in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "CONTROLS.md"),
            @"C:\Users\devuser\Documents\iRacingTelemetry-Dev\CONTROLS.md",
        })
        {
            try { if (File.Exists(p)) return File.ReadAllText(p); } catch { }
        }
        return "## Help unavailable\nCONTROLS.md was not embedded in this build and no copy was found "
             + "next to the exe.";
    }

    // Relevance: heading hits dominate, body hits count a little, and a term not found
    // literally still gets a small credit when its letters appear in order in a section.
    private static int Score(Section s, string phrase, string[] terms)
        => ScoreParts(s.HeadingLower, s.BodyLower, phrase, terms);

    /// <summary>The ranking function itself, separate from the records so it can be tested
    /// without building WPF sections - an exact phrase hit, a token hit in the heading,
    /// a token hit in the body, and a subsequence near-miss must all rank distinctly.</summary>
    internal static int ScoreParts(string headingLower, string bodyLower, string phrase, string[] terms)
    {
        // Example for the query "pit limiter", scored against a heading "pit limiter" and a body
        // with one "pit" and three "limiter": 220 for the phrase in the heading, 70+12 for "pit",
        // 70+36 for "limiter", plus 60 because both words appear, giving 468. For one-word queries
        // the phrase equals the term, so a heading hit earns 220+70.
        int score = 0;
        if (phrase.Length > 0)
        {
            if (headingLower.Contains(phrase)) score += 220;
            if (bodyLower.Contains(phrase)) score += 90;
        }
        // Each term scores on its own, and a term repeated in the query counts twice.
        foreach (var t in terms)
        {
            if (t.Length == 0) continue;
            if (headingLower.Contains(t)) score += 70;
            // Counts non-overlapping body occurrences, stopping at 6, so body text adds at most 72
            // per term.
            int hits = 0, from = 0;
            while (true)
            {
                int i = bodyLower.IndexOf(t, from, StringComparison.Ordinal);
                if (i < 0) break;
                hits++;
                // Resuming after the match keeps hits non-overlapping: "aa" in "aaaa" counts 2,
                // not 3.
                from = i + t.Length;
                if (hits >= 6) break;
            }
            score += hits * 12;
            // The near-miss credit applies only when the term appears nowhere literally. For
            // example, "lmtr" is a subsequence of "limiter" and earns 30 in a heading but 6 in a
            // body.
            if (hits == 0 && !headingLower.Contains(t))
            {
                // Subsequence near-miss. Reward it, harder if it lands in the heading.
                if (IsSubsequence(t, headingLower)) score += 30;
                else if (IsSubsequence(t, bodyLower)) score += 6;
            }
        }
        // Bonus when every word is found somewhere in the section.
        if (terms.Length > 1 && terms.All(t => headingLower.Contains(t) || bodyLower.Contains(t)))
            score += 60;
        return score;
    }

    /// <summary>Fill the search box with a query and put the caret at its end.</summary>
    public void Search(string q)
    {
        // Setting Text triggers Render through TextChanged. It does not add the query to the
        // recent list; only Enter does that.
        _search.Text = q;
        _search.CaretIndex = q.Length;
    }

    /// <summary>
    /// Greedy left-to-right match of the needle's characters in order. For example, "ffb" matches
    /// "force feedback" via f, f, b. An empty needle returns true, though ScoreParts skips empty
    /// terms.
    /// </summary>
    private static bool IsSubsequence(string needle, string hay)
    {
        int n = 0;
        foreach (char c in hay)
        {
            if (n < needle.Length && c == needle[n]) n++;
            // Returns as soon as the last needle character is matched, without scanning the rest
            // of the haystack.
            if (n == needle.Length) return true;
        }
        return needle.Length == 0;
    }

    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            RememberSearch(_search.Text);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // The first Escape empties the box and a second one closes the panel; marking it
            // handled keeps the key from reaching other handlers.
            if (_search.Text.Length > 0) _search.Clear();
            else _onClose();
            e.Handled = true;
        }
    }

    private void RememberSearch(string q)
    {
        // Null is treated as empty, and queries shorter than two characters after trimming are not
        // kept.
        q = (q ?? "").Trim();
        if (q.Length < 2) return;
        // A case-insensitive duplicate is removed, so re-entering a query moves it to the front in
        // its new casing. For example, ["Pit","fuel"] plus "pit" gives ["pit","fuel"].
        _state.Recent.RemoveAll(r => string.Equals(r, q, StringComparison.OrdinalIgnoreCase));
        _state.Recent.Insert(0, q);
        while (_state.Recent.Count > 12) _state.Recent.RemoveAt(_state.Recent.Count - 1);
        // Saved before the bar is rebuilt, which caps the persisted list at 12 entries, newest
        // first.
        _state.Save();
        RefreshRecent();
    }

    private void RefreshRecent()
    {
        _recentBar.Children.Clear();
        foreach (var q in _state.Recent)
        {
            // Each iteration's q is captured separately, so each button restores its own query and
            // re-renders through TextChanged.
            var b = Btn(q, "Search for this again.", (_, _) => { _search.Text = q; _search.CaretIndex = q.Length; });
            b.FontSize = 11;
            _recentBar.Children.Add(b);
        }
        // The hint replaces the buttons only when the list is empty.
        if (_state.Recent.Count == 0)
            _recentBar.Children.Add(new TextBlock
            {
                Text = "(searches you press Enter on are kept here)",
                Foreground = Dim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            });
    }

    private void Render()
    {
        _content.Children.Clear();
        // The whole trimmed query is the phrase. Terms come from splitting on single spaces, with
        // runs of spaces dropped as empty entries.
        var q = (_search.Text ?? "").Trim().ToLowerInvariant();
        var terms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // An empty query shows every section unranked. Terms is empty here, so nothing is
        // highlighted.
        if (q.Length == 0)
        {
            _status.Text = $"{_sections.Count} sections";
            foreach (var s in _sections) AddSection(s, terms);
            _scroll?.ScrollToTop();
            return;
        }

        // Sections scoring 0 are dropped. OrderByDescending is stable, so tied sections keep their
        // document order.
        var ranked = _sections
            .Select(s => (Section: s, Score: Score(s, q, terms)))
            .Where(t => t.Score > 0)
            .OrderByDescending(t => t.Score)
            .ToList();

        _status.Text = ranked.Count == 0
            ? "nothing matched - try fewer words"
            : $"{ranked.Count} of {_sections.Count} sections, best match first";

        foreach (var (s, _) in ranked) AddSection(s, terms);
        _scroll?.ScrollToTop();
    }

    /// <summary>
    /// Headings are never highlighted; only cleaned body lines go through AddHighlighted.
    /// </summary>
    private void AddSection(Section s, string[] terms)
    {
        _content.Children.Add(new TextBlock
        {
            Text = s.Heading, Foreground = Accent, FontWeight = FontWeights.Bold, FontSize = 14,
            Margin = new Thickness(0, 10, 0, 3), TextWrapping = TextWrapping.Wrap,
        });
        // Body lines were built with AppendLine, so on Windows they can end in '\r'; Clean's
        // TrimEnd removes it.
        var lines = s.Body.Split('\n');
        foreach (var line in lines)
        {
            var clean = Clean(line);
            if (clean.Length == 0) continue;
            var tb = new TextBlock
            {
                Foreground = Fg, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6, 1, 0, 1),
            };
            AddHighlighted(tb, clean, terms);
            _content.Children.Add(tb);
        }
    }

    private static string Clean(string line)
    {
        // Strips bold markers, backticks and line-break tags so raw markdown syntax does not show
        // in the panel.
        line = line.Replace("**", "").Replace("`", "").Replace("<br/>", " ");
        line = Regex.Replace(line, @"\[([^\]]+)\]\([^)]+\)", "$1");   // [text](link) -> text
        // Table separator rows such as "|---|:--:|", rules such as "---" and lines of only spaces
        // become empty and are skipped by AddSection.
        if (Regex.IsMatch(line, @"^\s*\|?[\s\-:|]+\|?\s*$")) return "";
        // Example: "| Key | Action |" trims to " Key | Action ", then becomes " Key    •  Action".
        if (line.StartsWith("|"))
        {
            // A table row: drop the pipes, space the cells out.
            line = line.Trim('|').Replace("|", "   • ");
        }
        return line.TrimEnd();
    }

    // Colour the runs of any search term inside the line, case-insensitively.
    private static void AddHighlighted(TextBlock tb, string line, string[] terms)
    {
        // With no terms the line is added as a single plain run.
        if (terms.Length == 0)
        {
            tb.Inlines.Add(new Run(line));
            return;
        }
        var lower = line.ToLowerInvariant();
        // Marks every character covered by any occurrence of any term, so overlapping or adjacent
        // matches merge into one highlighted stretch.
        var mark = new bool[line.Length];
        foreach (var t in terms)
        {
            if (t.Length == 0) continue;
            int from = 0;
            while (true)
            {
                int i = lower.IndexOf(t, from, StringComparison.Ordinal);
                if (i < 0) break;
                // The bound keeps marking within the original line's length.
                for (int k = i; k < i + t.Length && k < mark.Length; k++) mark[k] = true;
                from = i + t.Length;
            }
        }
        // Groups consecutive characters with the same mark into one run. For example, "Pit lane"
        // with the term "pit" gives a bold "Pit" and a plain " lane".
        int p = 0;
        while (p < line.Length)
        {
            var hot = mark[p];
            int start = p;
            while (p < line.Length && mark[p] == hot) p++;
            var run = new Run(line.Substring(start, p - start));
            if (hot) { run.Foreground = Warn; run.FontWeight = FontWeights.Bold; }
            tb.Inlines.Add(run);
        }
    }

    // ---------------- reset ----------------

    private void BuildResetPanel()
    {
        _resetPanel.Margin = new Thickness(0, 6, 0, 0);
        _resetPanel.Children.Add(new TextBlock
        {
            Text = "RESET TO DEFAULTS", Foreground = Dim, FontSize = 11, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4),
        });

        var row = new WrapPanel();
        row.Children.Add(Btn("Keybindings", "Every hotkey and controller binding back to the shipped defaults.", (_, _) =>
        {
            // Every reset except search history asks for confirmation, and nothing changes unless
            // Yes is chosen.
            if (!Confirm("Reset ALL keybindings and controller bindings to defaults?")) return;
            // The defaults are applied through the instance passed to the constructor, then Save
            // writes them out.
            _keys.CopyFrom(new KeyboardConfig());
            _keys.Save();
            Done("keybindings reset");
        }));
        row.Children.Add(Btn("Settings", "Capture, cursor, overlay and VR settings back to defaults. Layouts are untouched.", (_, _) =>
        {
            if (!Confirm("Reset media / cursor / overlay settings to defaults?\n\nYour layouts are NOT affected.")) return;
            _media.ResetToDefaults();
            _media.Save();
            Done("settings reset");
        }));
        row.Children.Add(Btn("Search history", "Forget the recent searches kept in this panel.", (_, _) =>
        {
            _state.Recent.Clear();
            _state.Save();
            RefreshRecent();
            Done("search history cleared");
        }));
        row.Children.Add(Btn("Layouts", "DELETES your saved layouts and regenerates the shipped ones.", (_, _) =>
        {
            if (!Confirm("This DELETES every layout you have saved in\nDocuments\\RaceVisor\\layouts and regenerates the shipped ones.\n\nAre you sure?")) return;
            // Layout deletion needs two Yes answers in a row; No on either dialog stops before
            // anything is deleted.
            if (!Confirm("Last chance - your saved layouts cannot be recovered.\n\nDelete them?")) return;
            LayoutStore.ResetToDefaults();
            Done("layouts reset - restart to load the defaults");
        }));
        // Combines the keybinding, settings and history resets under a single confirmation and
        // leaves layouts alone.
        row.Children.Add(Btn("Everything", "Keybindings, settings and search history. Layouts are left alone - reset those on purpose.", (_, _) =>
        {
            if (!Confirm("Reset keybindings, settings and search history?\n\nSaved layouts are NOT touched.")) return;
            _keys.CopyFrom(new KeyboardConfig()); _keys.Save();
            _media.ResetToDefaults(); _media.Save();
            _state.Recent.Clear(); _state.Save(); RefreshRecent();
            Done("keybindings, settings and history reset");
        }));
        _resetPanel.Children.Add(row);
        _resetPanel.Children.Add(new TextBlock
        {
            Text = "Some resets only show up after a restart.", Foreground = Dim, FontSize = 10,
            Margin = new Thickness(0, 2, 0, 0),
        });
    }

    /// <summary>
    /// Returns true only for Yes; closing the dialog counts as No.
    /// </summary>
    private static bool Confirm(string msg)
        => MessageBox.Show(msg, "RaceVisor - reset", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// The message goes both to the local status line and to the flash callback supplied by the
    /// host.
    /// </summary>
    private void Done(string what)
    {
        _status.Text = what;
        _flash(what);
    }

    // ---------------- chrome ----------------

    private static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(14, 20, 27));
    /// <summary>
    /// Palette shared by every control this panel builds. These are static, so they exist before
    /// the _status field initializer reads Dim.
    /// </summary>
    private static readonly Brush Panel2 = new SolidColorBrush(Color.FromRgb(19, 26, 35));
    private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(215, 227, 239));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(125, 143, 163));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(56, 182, 255));
    private static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(255, 176, 32));
    private static readonly Brush BtnBg = new SolidColorBrush(Color.FromRgb(29, 40, 53));
    private static readonly Brush HoverBg = new SolidColorBrush(Color.FromRgb(39, 53, 69));

    private static Button Btn(string text, string tip, RoutedEventHandler onClick)
    {
        var b = new Button
        {
            Content = text,
            Margin = new Thickness(0, 0, 4, 4),
            Padding = new Thickness(8, 2, 8, 2),
            BorderThickness = new Thickness(0),
            ToolTip = tip,
            Cursor = Cursors.Hand,
            Template = FlatChrome.FlatTemplate(typeof(Button)),
        };
        // Background and Foreground are set only through this style, not as local values, because
        // a local value would outrank the trigger setters and the hover and disabled colours would
        // never show.
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, BtnBg));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Fg));
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, HoverBg));
        style.Triggers.Add(hover);
        var dis = new Trigger { Property = IsEnabledProperty, Value = false };
        dis.Setters.Add(new Setter(Control.BackgroundProperty, FlatChrome.DisabledBg));
        dis.Setters.Add(new Setter(Control.ForegroundProperty, FlatChrome.DisabledFg));
        style.Triggers.Add(dis);
        b.Style = style;
        // Handlers are attached last, after the template and style are in place.
        b.Click += onClick;
        return b;
    }
}
