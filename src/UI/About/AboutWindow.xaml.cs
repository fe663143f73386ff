using System.Windows;

namespace brimeVel.Client.UI.About;

/// <summary>The program's name and version, as the main window's title shows it.</summary>
public partial class AboutWindow : ThemedWindow
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + MainWindow.AppVersion;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
