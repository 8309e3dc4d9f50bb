/*
 * Turns a bound WorkerStatus into its Label text for display; any other value, null included,
 * shows as an empty string, and converting back always throws.
 */
using System.Globalization;
using System.Windows.Data;
using ValneVik.Zeit.Models;

namespace ValneVik.Zeit.Views;

/// <summary>
/// Shows a WorkerStatus as WorkerStatusHelper.Label gives it.
/// </summary>
public class WorkerStatusLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is WorkerStatus status ? status.Label() : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
