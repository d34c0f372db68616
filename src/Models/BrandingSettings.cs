/*
 * Holds the name, subtitle, logo path and colour strings that theme the operator window and the
 * output. Colours are kept as #RRGGBB text and are not parsed here, and a sync snapshot carries a
 * whole copy of this object to backups.
 */
namespace LorneRia.App.Models;

public sealed class BrandingSettings
{
    public string AppName { get; set; } = "LorneRia";
    public string Subtitle { get; set; } = "Teleprompting";
    public string LogoPath { get; set; } = string.Empty;
    public string BackgroundColor { get; set; } = "#14191B";
    public string HeaderColor { get; set; } = "#1C2326";
    public string PanelColor { get; set; } = "#20282B";
    public string PanelAltColor { get; set; } = "#293644";
    public string TextColor { get; set; } = "#FFFFFF";
    public string MutedTextColor { get; set; } = "#D7DDE1";
    public string AccentColor { get; set; } = "#C9A961";
    public string OutputBackgroundColor { get; set; } = "#000000";
    public string OutputPanelColor { get; set; } = "#000000";
    public string OutputTextColor { get; set; } = "#FFFFFF";
}
