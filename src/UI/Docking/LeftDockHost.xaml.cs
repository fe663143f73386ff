using System.Windows.Controls;

namespace brimeVel.Client.UI.Docking;

/// <summary>
/// A reusable vertical dock panel placed at the far-left of the MUD area.
/// Can host text, lists, or any content set programmatically.
/// </summary>
public partial class LeftDockHost : UserControl
{
    public LeftDockHost()
    {
        InitializeComponent();
    }

    /// <summary>Sets a simple text string in the content area.</summary>
    public void SetContent(string text)
    {
        ContentText.Text = text;
        // Empty or null text hides the whole panel; any non-empty text makes it visible again.
        Visibility = string.IsNullOrEmpty(text)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    /// <summary>Sets the header title text.</summary>
    public void SetTitle(string title)
    {
        // Unlike the content, the title never changes the panel's visibility.
        PanelTitle.Text = title;
    }
}
