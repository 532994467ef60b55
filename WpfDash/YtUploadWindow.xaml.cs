/*
 * Dialog that shows the file name, lets the user edit the title, comma-separated tags and
 * description, and sets Confirmed only when Upload is pressed with a non-blank title. The caller
 * reads Confirmed and the Video properties after the window closes.
 */
using System.Linq;
using System.Windows;

namespace WpfDash;

public partial class YtUploadWindow : Window
{
    public bool Confirmed { get; private set; }
    public string VideoTitle => TitleBox.Text.Trim();
    public string VideoDescription => DescBox.Text;
    /// <summary>
    /// Splits on commas, trims, and drops empties: "a, b,,c " becomes a, b and c.
    /// </summary>
    public string[] VideoTags => TagsBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                         .Where(t => t.Length > 0).ToArray();

    public YtUploadWindow(string fileName, string title, string tags, string description)
    {
        InitializeComponent();
        FileLabel.Text = fileName;
        TitleBox.Text = title;
        TagsBox.Text = tags;
        DescBox.Text = description;
    }

    private void OnUpload(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only title keeps the dialog open and returns focus to the title
        // box.
        if (VideoTitle.Length == 0) { TitleBox.Focus(); return; }
        Confirmed = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
