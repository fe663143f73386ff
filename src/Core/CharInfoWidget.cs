namespace brimeVel.Client.Core;

/// <summary>
/// One widget of the character-info panel, kept in <see cref="ConnectionProfile.CharInfoWidgets"/>.
/// Type is one of the kinds CharInfoWidgetViewModelFactory knows.
/// </summary>
public class CharInfoWidget
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Type { get; set; } = "TextField";
    public string Label { get; set; } = string.Empty;
    public string GmcpPackage { get; set; } = string.Empty;
    public string ValueField { get; set; } = string.Empty;
    public string MaxField { get; set; } = string.Empty;
    public string ValueVar { get; set; } = string.Empty;
    public string MaxVar { get; set; } = string.Empty;
    public string BarColor { get; set; } = "#4CAF50";
    public bool Visible { get; set; } = true;
}
