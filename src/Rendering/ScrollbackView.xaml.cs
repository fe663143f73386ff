using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace brimeVel.Client.Rendering;

/// <summary>
/// Full scrollback viewer that displays all output lines from the buffer.
/// </summary>
public partial class ScrollbackView : UserControl
{
    public ObservableCollection<OutputLine> Lines { get; } = new();

    public ScrollbackView()
    {
        InitializeComponent();
        // Lets {Binding Lines} in the XAML resolve against this control.
        DataContext = this;
    }

    /// <summary>
    /// Replaces the displayed lines with all lines currently in the buffer.
    /// </summary>
    public void LoadFromBuffer(OutputBuffer buffer)
    {
        // This is a snapshot taken at call time. Lines added to the buffer later don't appear
        // until this runs again.
        Lines.Clear();
        foreach (var line in buffer.GetAllLines())
            Lines.Add(line);
    }
}
