// TEMP until tools merge: the tools helper's MainWindow.Tools.cs holds these handlers; the lead deletes this file.
using System.Windows;

namespace FenbeTra.App;

public partial class MainWindow
{
    private void OnPasteWithoutAiClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnInsertImageClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnInsertChartClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnExportPdfClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnExportDocxClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnExportHtmlClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnExportPackageClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnImportPackageClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnLintClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void OnTrackChangesClick(object sender, RoutedEventArgs e) { } // TEMP until tools merge
    private void InsertImages(string[] files) { } // TEMP until tools merge
}
