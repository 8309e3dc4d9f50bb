using Windows.Devices.Geolocation;

namespace ValneVik.Zeit.Services;

public enum GpsStatus { None, Searching, Ready, Error }

/// <summary>
/// Follows the device position through Windows' location API. Changed is raised on the thread
/// that called Start, so its handlers may set bound properties.
/// </summary>
public class GpsService
{
    private Geolocator? _locator;
    private SynchronizationContext? _context;

    public event Action? Changed;
    public GpsStatus Status { get; private set; } = GpsStatus.None;
    public int? AccuracyMeters { get; private set; }
    public double? Lat { get; private set; }
    public double? Lng { get; private set; }

    public async void Start()
    {
        _context = SynchronizationContext.Current;
        SetStatus(GpsStatus.Searching);
        try
        {
            var access = await Geolocator.RequestAccessAsync();
            // Stop during the access request leaves the status at None; nothing is followed then.
            if (Status != GpsStatus.Searching) return;
            if (access != GeolocationAccessStatus.Allowed) { SetStatus(GpsStatus.Error); return; }
            var locator = new Geolocator { DesiredAccuracy = PositionAccuracy.High, ReportInterval = 5000 };
            locator.PositionChanged += OnPositionChanged;
            locator.StatusChanged += OnStatusChanged;
            _locator = locator;
        }
        catch
        {
            SetStatus(GpsStatus.Error);
        }
    }

    public void Stop()
    {
        if (_locator != null)
        {
            _locator.PositionChanged -= OnPositionChanged;
            _locator.StatusChanged -= OnStatusChanged;
            _locator = null;
        }
        Lat = null;
        Lng = null;
        AccuracyMeters = null;
        SetStatus(GpsStatus.None);
    }

    // Location events arrive on a worker thread; they are posted back to the caller's context,
    // and dropped there if Stop ran in between.
    private void OnPositionChanged(Geolocator sender, PositionChangedEventArgs args)
    {
        var coordinate = args.Position.Coordinate;
        Post(sender, () =>
        {
            Lat = coordinate.Point.Position.Latitude;
            Lng = coordinate.Point.Position.Longitude;
            AccuracyMeters = (int)Math.Round(coordinate.Accuracy);
            SetStatus(GpsStatus.Ready);
        });
    }

    private void OnStatusChanged(Geolocator sender, StatusChangedEventArgs args)
    {
        if (args.Status is PositionStatus.Disabled or PositionStatus.NotAvailable)
            Post(sender, () => SetStatus(GpsStatus.Error));
    }

    private void Post(Geolocator sender, Action action)
    {
        void Run() { if (_locator == sender) action(); }
        if (_context != null) _context.Post(_ => Run(), null);
        else Run();
    }

    private void SetStatus(GpsStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }
}
