namespace FenbeTra.App.Services;

/// <summary>
/// The main window's placement in device-independent pixels, saved in the preferences on close.
/// </summary>
public sealed record WindowGeometry(double Left, double Top, double Width, double Height, bool IsMaximized);
