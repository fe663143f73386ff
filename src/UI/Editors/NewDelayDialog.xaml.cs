using System.Windows;

namespace brimeVel.Client.UI.Editors;

/// <summary>Dialog used by the Delays tab to create a new <c>#delay</c> entry.</summary>
public partial class NewDelayDialog : ThemedWindow
{
    /// <summary>The numeric ID chosen by the user (or auto-generated if left blank).</summary>
    public string DelayId { get; private set; } = string.Empty;

    /// <summary>Delay in seconds entered by the user.</summary>
    public double Seconds { get; private set; }

    /// <summary>Body script entered by the user.</summary>
    public string Body { get; private set; } = string.Empty;

    public NewDelayDialog()
    {
        InitializeComponent();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Invariant culture means "1.5" parses but "1,5" does not; zero and negatives are
        // rejected.
        if (!double.TryParse(SecondsBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var secs) || secs <= 0)
        {
            MessageBox.Show("Please enter a positive number of seconds.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(BodyBox.Text))
        {
            MessageBox.Show("Please enter a body script.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A blank ID gets a unique generated name of the form "_delay_" plus 32 hex digits, so
        // separate delays never collide.
        DelayId = string.IsNullOrWhiteSpace(IdBox.Text)
            ? $"_delay_{Guid.NewGuid():N}"
            : IdBox.Text.Trim();
        Seconds = secs;
        Body = BodyBox.Text.Trim();
        // Setting DialogResult closes the dialog; properties are only assigned once every check
        // passes.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
