/*
 * Drives a time-clock desktop window. It signs a worker in, either from stored tokens or from the
 * login form, then loads projects, org units, the org mode and, in craft mode, orders. Start,
 * pause and stop commands build a stamping request from the form fields and the GPS fix, send it
 * through the time service, and always finish with RefreshStatusAsync. That refresh sets the
 * running entry, the derived worker status and the server clock offset, and the one-second timer
 * uses that offset to show elapsed time. A five-second poll compares unread counts to decide which
 * notification toasts to show. InitAfterLogin starts the timers and Logout stops them.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using ValneVik.Zeit.Models;
using ValneVik.Zeit.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Toolkit.Uwp.Notifications;

namespace ValneVik.Zeit.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly ZeitService _zeit;
    private readonly GpsService _gps;
    private readonly NotificationService _notif;
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _tickTimer;
    private readonly DispatcherTimer _notifPollTimer;
    /// <summary>
    /// Seconds the server's time of day is ahead of the local clock, taken from the last status
    /// reply. UpdateRunningTimer adds it to local time so elapsed time is measured against the
    /// server's clock.
    /// </summary>
    private int _serverTimeOffsetSec;
    /// <summary>
    /// -1 means no count has been seen since login. The first poll then only records the count, so
    /// existing unread items do not raise toasts. Logout sets it back to -1.
    /// </summary>
    private int _lastKnownUnread = -1;

    /// <summary>
    /// Fixed activity names. SelectTaetigkeit toggles Taetigkeit to a chosen value, and
    /// DoStartAsync sends it for the Projekt and Geraete categories.
    /// </summary>
    public static readonly string[] Taetigkeiten = [
        "Rohbau", "Schalung", "Bewehrung", "Betonage", "Mauerwerk", "Erdarbeiten",
        "Estrich", "Trockenbau", "Elektro", "Sanitär", "Heizung", "Lüftung",
        "Dach", "Fassade", "Maler", "Boden", "Abbruch", "Aufräumen", "Sonstiges"
    ];

    /// <summary>
    /// Typ is the value SelectSonstigesTyp stores in SonstigesTyp and DoStartAsync sends. Label is
    /// the readable text paired with it.
    /// </summary>
    public static readonly (string Typ, string Label)[] SonstigeTypen = [
        ("schulung", "Schulung / Fortbildung"),
        ("arztbesuch", "Arztbesuch"),
        ("behoerdengang", "Behördengang"),
        ("werkstatt", "Werkstatt / Lager"),
        ("besprechung", "Besprechung / Meeting"),
        ("sonstiges", "Sonstiges"),
    ];

    public MainViewModel()
    {
        _api = new ApiService();
        _zeit = new ZeitService(_api);
        _notif = new NotificationService(_api);
        _gps = new GpsService();
        // The generated properties cannot know that GpsStatusText and GpsStatusColor depend on
        // status and accuracy, so this handler raises those changes itself.
        _gps.Changed += () =>
        {
            GpsStatusEnum = _gps.Status;
            GpsAccuracyMeters = _gps.AccuracyMeters;
            OnPropertyChanged(nameof(GpsStatusText));
            OnPropertyChanged(nameof(GpsStatusColor));
        };
        // GPS default: on (persisted setting)
        GpsEnabled = TokenStorage.LoadSetting("gpsEnabled") != "off";
        if (GpsEnabled) _gps.Start();

        // None of the three timers starts here. InitAfterLogin starts the refresh and poll timers,
        // and RefreshStatusAsync starts or stops the tick timer depending on whether an entry is
        // running.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _refreshTimer.Tick += async (_, _) => await RefreshStatusAsync();

        _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tickTimer.Tick += (_, _) => UpdateRunningTimer();

        _notifPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _notifPollTimer.Tick += async (_, _) => await PollUnreadCountAsync();

        // Only the remembered email is filled in here. Logout also restores the remembered
        // password.
        var (email, _) = TokenStorage.LoadCredentials();
        if (email != null) { LoginEmail = email; RememberMe = true; }
        // TryAutoLogin is async void, so the constructor returns before the sign-in attempt
        // finishes. IsLoading stays true until it ends.
        TryAutoLogin();
    }

    // PROPERTIES
    [ObservableProperty] private bool _isLoggedIn;
    [ObservableProperty] private string _loginEmail = "";
    [ObservableProperty] private string _loginPassword = "";
    [ObservableProperty] private string? _loginError;
    [ObservableProperty] private bool _rememberMe;
    [ObservableProperty] private bool _showPassword;
    [ObservableProperty] private string? _userName;
    [ObservableProperty] private string? _userId;
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private bool _isActionLoading;
    [ObservableProperty] private WorkerStatus _myStatus = WorkerStatus.NichtGestartet;
    /// <summary>
    /// A non-null entry means a stamp is open on the server. It drives IsRunning, the start
    /// button's text and the detail line.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsRunning), nameof(StartButtonText), nameof(RunningDetailText))] private RunningEntry? _currentEntry;
    [ObservableProperty] private int _todayWorkMinutes;
    [ObservableProperty] private string _runningTimerDisplay = "00:00:00";
    [ObservableProperty] private string? _statusMessage;

    // START FORM
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanStart))] private StempelCategory? _selectedCategory;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBaustelleTarget))] private List<ZeitProject> _projects = [];
    [ObservableProperty] private string? _selectedProjectId;
    [ObservableProperty] private string _taetigkeit = "";
    [ObservableProperty] private List<OrgUnit> _orgUnits = [];
    [ObservableProperty] private string? _selectedOrgId;
    [ObservableProperty] private string _fahrtVon = "";
    [ObservableProperty] private string _fahrtNach = "";
    [ObservableProperty] private string _fahrstrecke = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanStart))] private string _sonstigesTyp = "";
    [ObservableProperty] private string _kostenstelle = "";
    [ObservableProperty] private string _notiz = "";
    // ORG MODUS
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(BaustelleLabel), nameof(ShowBauHandwerkSwitch), nameof(EffectiveModus))] private bool _orgModusBau = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(BaustelleLabel), nameof(ShowBauHandwerkSwitch), nameof(EffectiveModus))] private bool _orgModusHandwerker;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EffectiveModus))] private string _targetModus = "bau";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBaustelleTarget))] private List<AuftragOption> _auftraege = [];
    [ObservableProperty] private string? _selectedAuftragId;

    public bool HasBaustelleTarget => Projects.Count > 0 || Auftraege.Count > 0;
    public string BaustelleLabel => OrgModusHandwerker ? "Einsatz" : "Baustelle";
    public bool ShowBauHandwerkSwitch => OrgModusBau && OrgModusHandwerker;

    /// <summary>
    /// With Bau on, or with both off, the user's TargetModus applies. With only Handwerker on, the
    /// result is always "handwerk". For example, bau=false and hw=true gives "handwerk" even if
    /// TargetModus is still "bau".
    /// </summary>
    public string EffectiveModus => OrgModusBau || !OrgModusHandwerker ? TargetModus : "handwerk";

    // GPS
    [ObservableProperty] private bool _gpsEnabled = true;
    [ObservableProperty] private GpsStatus _gpsStatusEnum = GpsStatus.None;
    [ObservableProperty] private int? _gpsAccuracyMeters;

    /// <summary>
    /// Ready with a known accuracy shows meters, such as "12m", and otherwise "Verbunden". None and
    /// unknown states show an empty string.
    /// </summary>
    public string GpsStatusText => GpsStatusEnum switch
    {
        GpsStatus.Searching => "Suche...",
        GpsStatus.Ready => GpsAccuracyMeters is { } a ? $"{a}m" : "Verbunden",
        GpsStatus.Error => "Kein Signal",
        _ => ""
    };

    public string GpsStatusColor => GpsStatusEnum switch
    {
        GpsStatus.Searching => "#F59E0B",
        GpsStatus.Ready => "#10B981",
        GpsStatus.Error => "#EF4444",
        _ => "#71717A"
    };

    // NOTIFICATIONS
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUnread), nameof(UnreadBadge))] private int _unreadCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNotifEmpty))] private List<NotificationItem> _notifications = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNotifEmpty))] private bool _notifLoading;

    public bool HasUnread => UnreadCount > 0;
    /// <summary>
    /// Counts above 99 collapse, so 150 shows "99+".
    /// </summary>
    public string UnreadBadge => UnreadCount > 99 ? "99+" : UnreadCount.ToString();
    /// <summary>
    /// Stays false while loading, so the empty state does not flash before the list arrives.
    /// </summary>
    public bool IsNotifEmpty => !NotifLoading && Notifications.Count == 0;

    // THEME
    [ObservableProperty] private bool _isDarkTheme = true;

    // CALENDAR
    [ObservableProperty] private DateTime _selectedDate = DateTime.Today;
    [ObservableProperty] private List<TodayEntry> _entries = [];
    [ObservableProperty] private bool _entriesLoading;

    // COMPUTED
    public bool IsRunning => CurrentEntry != null;
    /// <summary>
    /// Only the Sonstiges category needs a sub-type chosen. Every other category, and no category,
    /// can start.
    /// </summary>
    public bool CanStart => SelectedCategory.GetValueOrDefault() != StempelCategory.Sonstiges || !string.IsNullOrEmpty(SonstigesTyp);

    public string RunningDetailText
    {
        get
        {
            if (CurrentEntry == null) return "";
            var e = CurrentEntry;
            // Joins order number and title, skipping empty parts. Number "A-12" with no title
            // gives "A-12", and a customer name is added after " · ".
            var auftragBit = string.Join(" ", new[] { e.AuftragNummer, e.AuftragTitel }.Where(s => !string.IsNullOrEmpty(s)));
            string? kundeBit = null;
            if (!string.IsNullOrEmpty(auftragBit))
                kundeBit = string.IsNullOrEmpty(e.AuftragKundeName) ? auftragBit : $"{auftragBit} · {e.AuftragKundeName}";
            // Precedence is project name, then order text, then org name. A travel route "from →
            // to" is used only when all three are missing, with "?" standing in for a missing end.
            var orgDetail = e.ProjectName ?? kundeBit ?? e.OrgName ?? "";
            if (string.IsNullOrEmpty(orgDetail) && (e.FahrtVon != null || e.FahrtNach != null))
                orgDetail = $"{e.FahrtVon ?? "?"} → {e.FahrtNach ?? "?"}";
            // Maps the server's entry type to a display label. Types not in the map are shown as
            // they arrive.
            var catLabel = new Dictionary<string, string>
            {
                ["arbeit"] = "Baustelle", ["buero"] = "Büro", ["homeoffice"] = "Home-Office",
                ["fahrt"] = "Fahrt", ["geraete"] = "Geräte", ["sonstiges"] = "Sonstiges", ["pause"] = "Pause"
            }.GetValueOrDefault(e.Typ, e.Typ);
            var lines = new List<string> { catLabel };
            if (!string.IsNullOrEmpty(orgDetail)) lines.Add(orgDetail);
            if (!string.IsNullOrEmpty(e.Taetigkeit)) lines.Add(e.Taetigkeit);
            return string.Join(" · ", lines);
        }
    }

    /// <summary>
    /// Not raised automatically. RefreshStatusAsync and UpdateRunningTimer raise it after changing
    /// status or the timer text.
    /// </summary>
    public string TrayTooltip => MyStatus switch
    {
        WorkerStatus.Arbeitet => $"ValneVik Zeit — Arbeitet ({RunningTimerDisplay})",
        WorkerStatus.Pause => $"ValneVik Zeit — Pause ({RunningTimerDisplay})",
        WorkerStatus.Feierabend => $"ValneVik Zeit — Feierabend ({FormatDauer(TodayWorkMinutes)})",
        _ => "ValneVik Zeit"
    };

    public string StartButtonText => IsRunning ? "Wechseln" : "Starten";

    /// <summary>
    /// Examples: 0 or negative gives "-", 45 gives "45min", 120 gives "2h", 125 gives "2h 05min".
    /// </summary>
    public static string FormatDauer(int minutes)
    {
        if (minutes <= 0) return "-";
        int h = minutes / 60, m = minutes % 60;
        if (h == 0) return $"{m}min";
        if (m == 0) return $"{h}h";
        return $"{h}h {m:D2}min";
    }

    // AUTO LOGIN
    private async void TryAutoLogin()
    {
        var (token, refreshToken, savedUserId, userName) = TokenStorage.Load();
        // With no stored token there is nothing to try, so loading ends and the login form stays.
        if (string.IsNullOrEmpty(token)) { IsLoading = false; return; }
        // A missing refresh token is passed as an empty string.
        _api.SetTokens(token, refreshToken ?? "");
        try
        {
            var me = await _zeit.GetMeAsync();
            // A reply without an Id ends loading without signing in, but the stored tokens are
            // kept.
            if (me?.Id != null)
            {
                UserId = me.Id;
                // Falls back to the name stored with the tokens when the server sends none.
                UserName = me.Name ?? userName;
                IsLoggedIn = true;
                await InitAfterLogin();
            }
            else IsLoading = false;
        }
        // Only a refused session (HTTP 401) drops the stored tokens. A network or server error keeps
        // them, so the next start signs in again on its own.
        catch (Exception ex) { if (ex is ApiException { Message: "HTTP 401" }) TokenStorage.Clear(); IsLoading = false; }
    }

    // LOGIN
    [RelayCommand]
    private async Task LoginAsync()
    {
        // Both fields must be non-blank before any request is made.
        if (string.IsNullOrWhiteSpace(LoginEmail) || string.IsNullOrWhiteSpace(LoginPassword))
        { LoginError = "E-Mail und Passwort eingeben"; return; }
        LoginError = null;
        try
        {
            var (success, error) = await _api.LoginAsync(LoginEmail, LoginPassword);
            if (!success) { LoginError = error ?? "Anmeldung fehlgeschlagen"; return; }
            var me = await _zeit.GetMeAsync();
            UserId = me?.Id; UserName = me?.Name;
            // Assumes a successful LoginAsync left a token on the API service. The tokens are
            // persisted so TryAutoLogin can reuse them on the next start.
            TokenStorage.Save(_api.Token!, _api.RefreshToken ?? "", UserId, UserName);
            // With RememberMe, email and password are stored for refilling the form after logout.
            // Otherwise any stored credentials are removed.
            if (RememberMe) TokenStorage.SaveCredentials(LoginEmail, LoginPassword);
            else TokenStorage.ClearCredentials();
            IsLoggedIn = true;
            // The password is cleared from the bound field once it has been used and optionally
            // saved.
            LoginPassword = "";
            await InitAfterLogin();
        }
        catch (Exception ex)
        { LoginError = ex.Message.Contains("HTTP") ? "Netzwerkfehler" : ex.Message; }
    }

    [RelayCommand]
    private void Logout()
    {
        // Removes the stored tokens, so the next start shows the login form instead of signing in
        // automatically.
        TokenStorage.Clear();
        IsLoggedIn = false;
        // All three timers stop here. PollUnreadCountAsync also checks IsLoggedIn in case a tick
        // is already running.
        _refreshTimer.Stop(); _tickTimer.Stop(); _notifPollTimer.Stop();
        MyStatus = WorkerStatus.NichtGestartet;
        CurrentEntry = null;
        TodayWorkMinutes = 0;
        RunningTimerDisplay = "00:00:00";
        // The sentinel reset makes the next login's first poll a silent baseline again.
        UnreadCount = 0; Notifications = []; _lastKnownUnread = -1;
        var (email, pass) = TokenStorage.LoadCredentials();
        // Refills the form only when credentials were remembered. Otherwise every login field is
        // reset.
        if (email != null) { LoginEmail = email; LoginPassword = pass ?? ""; RememberMe = true; }
        else { LoginEmail = ""; LoginPassword = ""; RememberMe = false; }
        LoginError = null; UserId = null; UserName = null;
    }

    // INIT
    private async Task InitAfterLogin()
    {
        IsLoading = true;
        try
        {
            // These three requests start before the status refresh is awaited, so they run
            // alongside it and are only awaited afterwards.
            var projectsTask = _zeit.GetProjectsAsync();
            var orgUnitsTask = _zeit.GetOrgUnitsAsync();
            var modusTask = _zeit.GetOrgModusAsync();
            await RefreshStatusAsync();
            Projects = await projectsTask;
            OrgUnits = await orgUnitsTask;
            var (bau, hw) = await modusTask;
            OrgModusBau = bau; OrgModusHandwerker = hw;
            // TargetModus defaults to "bau". It switches only when craft mode is the org's sole
            // mode.
            if (hw && !bau) TargetModus = "handwerk";
            if (hw)
            {
                var ak = await _zeit.GetAuftraegeAsync();
                var today = DateTime.Today.ToString("yyyy-MM-dd");
                // Ranks an order against today's date, comparing "yyyy-MM-dd" prefixes as strings.
                // 0 means today falls within planned start and end, 1 means the start is in the
                // future or missing, and 2 covers the rest. A start of yesterday with an end of
                // tomorrow gives 0.
                static int Pri(AuftragOption a, string t)
                {
                    var d = a.GeplantStart?.Length >= 10 ? a.GeplantStart[..10] : null;
                    var e = a.GeplantEnde?.Length >= 10 ? a.GeplantEnde[..10] : null;
                    if (d != null && e != null && string.Compare(t, d) >= 0 && string.Compare(t, e) <= 0) return 0;
                    if (d != null && string.Compare(d, t) > 0) return 1;
                    return d == null ? 1 : 2;
                }
                // Within a rank, later planned starts come first. A missing start sorts as "" and
                // so ends up last.
                Auftraege = ak.OrderBy(a => Pri(a, today)).ThenByDescending(a => a.GeplantStart ?? "").ToList();
            }
            // The first project is preselected whenever any exist.
            if (Projects.Count > 0) SelectedProjectId = Projects[0].Id;
        }
        catch { StatusMessage = "Verbindungsfehler"; }
        finally
        {
            // Runs even after a connection error, so the 30-second refresh keeps retrying and the
            // unread poll begins.
            IsLoading = false;
            _refreshTimer.Start();
            _notifPollTimer.Start();
            await PollUnreadCountAsync();
        }
    }

    // STATUS
    public async Task RefreshStatusAsync()
    {
        try
        {
            var res = await _zeit.GetStatusAsync();
            // Null here means nothing is running. The property change updates IsRunning and the
            // dependent texts.
            CurrentEntry = res.Running;
            TodayWorkMinutes = res.TotalMinutes;
            if (!string.IsNullOrEmpty(res.ServerTime))
            {
                // Expects "HH:mm" or "HH:mm:ss". For "14:05:30" against a local 14:05:00,
                // serverSec is 50730 and localSec is 50700, so the offset is 30. A malformed value
                // keeps the previous offset.
                var parts = res.ServerTime.Split(':');
                if (parts.Length >= 2 && int.TryParse(parts[0], out var sh) && int.TryParse(parts[1], out var sm))
                {
                    var ss = parts.Length >= 3 && int.TryParse(parts[2], out var s2) ? s2 : 0;
                    var serverSec = sh * 3600 + sm * 60 + ss;
                    var localNow = DateTime.Now;
                    var localSec = localNow.Hour * 3600 + localNow.Minute * 60 + localNow.Second;
                    _serverTimeOffsetSec = serverSec - localSec;
                }
            }
            // Resolve MyStatus
            if (res.Running is not null)
            {
                // Checked in order: an open entry (pause or work), then a sick entry today, then
                // vacation, then any worked minutes meaning Feierabend. Otherwise the status is
                // not started.
                MyStatus = res.Running.Typ == "pause" ? WorkerStatus.Pause : WorkerStatus.Arbeitet;
                _tickTimer.Start();
            }
            else if (res.Today.Any(e => e.Typ == "krank")) { MyStatus = WorkerStatus.Krank; }
            else if (res.Today.Any(e => e.Typ == "urlaub")) { MyStatus = WorkerStatus.Urlaub; }
            else if (res.TotalMinutes > 0) { MyStatus = WorkerStatus.Feierabend; }
            else { MyStatus = WorkerStatus.NichtGestartet; }
            // The tick timer runs only while an entry is open.
            if (res.Running is null) _tickTimer.Stop();
            OnPropertyChanged(nameof(TrayTooltip));
            StatusMessage = null;
        }
        catch { StatusMessage = "Verbindungsfehler"; }
    }

    private void UpdateRunningTimer()
    {
        // Needs a start time of day in the same "HH:mm[:ss]" form as the server time. Anything
        // unparsable leaves the display unchanged.
        if (CurrentEntry == null || string.IsNullOrEmpty(CurrentEntry.Beginn)) return;
        var parts = CurrentEntry.Beginn.Split(':');
        if (parts.Length < 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)) return;
        var s = parts.Length >= 3 && int.TryParse(parts[2], out var s2) ? s2 : 0;
        var now = DateTime.Now;
        var startSec = h * 3600 + m * 60 + s;
        // Local time shifted into the server's clock using the last measured offset.
        var curSec = now.Hour * 3600 + now.Minute * 60 + now.Second + _serverTimeOffsetSec;
        // A start of "08:15" with an adjusted now of 10:20:05 gives 37205 - 29700 = 7505 seconds,
        // shown as "02:05:05". A negative difference shows 00:00:00.
        var diff = Math.Max(0, curSec - startSec);
        var hh = diff / 3600; var mm = (diff % 3600) / 60; var ss2 = diff % 60;
        RunningTimerDisplay = $"{hh:D2}:{mm:D2}:{ss2:D2}";
        OnPropertyChanged(nameof(TrayTooltip));
    }

    // START/PAUSE/STOP
    [RelayCommand]
    private async Task DoStartAsync()
    {
        // Start, pause, stop and absence all share this flag, so a second click is ignored while a
        // request is open.
        if (IsActionLoading) return;
        IsActionLoading = true;
        try
        {
            // No category, or one without a mapping, is sent as "arbeit".
            var typ = (SelectedCategory is { } selected ? CategoryHelper.ToTyp(selected) : null) ?? "arbeit";
            string? projectId = null, auftragId = null, orgUnitId = null;
            string? taetigkeit = null, sonstigesTyp = null, fahrtVon = null, fahrtNach = null;
            double? fahrstrecke = null;
            // With no category selected, no case matches. Only type, cost center, note and
            // coordinates are sent.
            switch (SelectedCategory)
            {
                case StempelCategory.Projekt:
                    // Craft mode sends the selected order, and every other mode sends the selected
                    // project, never both.
                    if (EffectiveModus == "handwerk") auftragId = SelectedAuftragId;
                    else projectId = SelectedProjectId;
                    taetigkeit = !string.IsNullOrWhiteSpace(Taetigkeit) ? Taetigkeit : null;
                    break;
                case StempelCategory.Buero or StempelCategory.HomeOffice:
                    orgUnitId = SelectedOrgId;
                    if (EffectiveModus == "handwerk") auftragId = SelectedAuftragId;
                    else projectId = SelectedProjectId;
                    break;
                case StempelCategory.Fahrt:
                    fahrtVon = !string.IsNullOrWhiteSpace(FahrtVon) ? FahrtVon : null;
                    fahrtNach = !string.IsNullOrWhiteSpace(FahrtNach) ? FahrtNach : null;
                    // Parsed with the current culture. Text that does not parse is sent as no
                    // distance.
                    fahrstrecke = double.TryParse(Fahrstrecke, out var fs) ? fs : null;
                    if (EffectiveModus == "handwerk") auftragId = SelectedAuftragId;
                    else projectId = SelectedProjectId;
                    break;
                case StempelCategory.Geraete:
                    taetigkeit = !string.IsNullOrWhiteSpace(Taetigkeit) ? Taetigkeit : null;
                    if (EffectiveModus == "handwerk") auftragId = SelectedAuftragId;
                    else projectId = SelectedProjectId;
                    break;
                case StempelCategory.Sonstiges:
                    sonstigesTyp = !string.IsNullOrWhiteSpace(SonstigesTyp) ? SonstigesTyp : null;
                    break;
            }
            var kostenstelle = !string.IsNullOrWhiteSpace(Kostenstelle) ? Kostenstelle : null;
            var notiz = !string.IsNullOrWhiteSpace(Notiz) ? Notiz : null;
            // Coordinates are attached only when GPS is switched on and has a Ready fix.
            var lat = GpsEnabled && _gps.Status == GpsStatus.Ready ? _gps.Lat : null;
            var lng = GpsEnabled && _gps.Status == GpsStatus.Ready ? _gps.Lng : null;
            var result = await _zeit.StempelnAsync(
                "start", typ, projectId, auftragId, orgUnitId, taetigkeit, sonstigesTyp,
                fahrtVon, fahrtNach, fahrstrecke, kostenstelle, notiz, lat, lng);
            // On a server-reported error the form is kept, so the user can correct it and retry.
            if (result.Error != null) { StatusMessage = result.Error; return; }
            StatusMessage = result.Message;
            // Each warning is appended to the message, joined with " · ".
            if (result.Warnings != null)
                foreach (var w in result.Warnings)
                    StatusMessage += (StatusMessage != null ? " · " : "") + w;
            // Reset form
            SelectedCategory = null; Taetigkeit = ""; FahrtVon = ""; FahrtNach = "";
            Fahrstrecke = ""; SonstigesTyp = ""; Kostenstelle = ""; Notiz = "";
            SelectedOrgId = null; SelectedAuftragId = null;
            // The server's new state is read back instead of being assumed locally.
            await RefreshStatusAsync();
        }
        catch { StatusMessage = "Verbindungsfehler"; }
        finally { IsActionLoading = false; }
    }

    [RelayCommand]
    private async Task DoPauseAsync()
    {
        if (IsActionLoading) return;
        IsActionLoading = true;
        try
        {
            // Pause and stop send only the action. The server decides what they close or open.
            var result = await _zeit.StempelnAsync("pause");
            if (result.Error != null) { StatusMessage = result.Error; return; }
            StatusMessage = result.Message; await RefreshStatusAsync();
        }
        catch { StatusMessage = "Verbindungsfehler"; }
        finally { IsActionLoading = false; }
    }

    [RelayCommand]
    private async Task DoStopAsync()
    {
        if (IsActionLoading) return;
        IsActionLoading = true;
        try
        {
            var result = await _zeit.StempelnAsync("stop");
            if (result.Error != null) { StatusMessage = result.Error; return; }
            StatusMessage = result.Message; await RefreshStatusAsync();
        }
        catch { StatusMessage = "Verbindungsfehler"; }
        finally { IsActionLoading = false; }
    }

    /// <summary>
    /// Resuming reuses the start path with whatever the form currently holds.
    /// </summary>
    [RelayCommand]
    private async Task DoResumeAsync() => await DoStartAsync();

    [RelayCommand]
    private async Task MarkAbsenceAsync(string typ)
    {
        // Needs a signed-in user id, because the absence is recorded for that user.
        if (IsActionLoading || UserId == null) return;
        IsActionLoading = true;
        // The confirmation capitalizes the type, so "krank" becomes "Krank eingetragen".
        try { await _zeit.MarkAbsenceAsync(typ, UserId); StatusMessage = $"{char.ToUpper(typ[0])}{typ[1..]} eingetragen"; await RefreshStatusAsync(); }
        catch { StatusMessage = "Verbindungsfehler"; }
        finally { IsActionLoading = false; }
    }

    /// <summary>
    /// A new shift is also a plain start with the current form.
    /// </summary>
    [RelayCommand]
    private async Task NewShiftAsync() => await DoStartAsync();

    // CALENDAR
    [RelayCommand]
    private async Task LoadEntriesAsync()
    {
        if (UserId == null) return;
        EntriesLoading = true;
        // Loads the selected day as "yyyy-MM-dd". Any failure shows an empty list instead of stale
        // entries.
        try { var d = SelectedDate.ToString("yyyy-MM-dd"); Entries = await _zeit.GetEntriesAsync(d, UserId); }
        catch { Entries = []; }
        finally { EntriesLoading = false; }
    }

    /// <summary>
    /// Moving the date reloads that day's entries at once.
    /// </summary>
    [RelayCommand]
    private async Task PrevDayAsync() { SelectedDate = SelectedDate.AddDays(-1); await LoadEntriesAsync(); }

    [RelayCommand]
    private async Task NextDayAsync() { SelectedDate = SelectedDate.AddDays(1); await LoadEntriesAsync(); }

    // FORM
    [RelayCommand]
    private void SelectCategory(StempelCategory? cat)
    {
        // Pressing the selected category again clears it. Pressing any button other than Projekt
        // also clears the project and order selection.
        SelectedCategory = SelectedCategory == cat ? null : cat;
        if (cat != StempelCategory.Projekt) { SelectedProjectId = null; SelectedAuftragId = null; }
    }

    /// <summary>
    /// Clicking the selected order again deselects it.
    /// </summary>
    [RelayCommand]
    private void SelectAuftrag(string? id)
        => SelectedAuftragId = SelectedAuftragId == id ? null : id;

    /// <summary>
    /// Switching to "bau" clears the order choice, and any other mode clears the project choice, so
    /// only one target remains.
    /// </summary>
    [RelayCommand]
    private void SetTargetModus(string? modus)
    { TargetModus = modus!; if (modus == "bau") SelectedAuftragId = null; else SelectedProjectId = null; }

    [RelayCommand]
    private void ClearStatus() => StatusMessage = null;

    [RelayCommand]
    private void ToggleShowPassword() => ShowPassword = !ShowPassword;

    // NOTIFICATIONS
    private async Task PollUnreadCountAsync()
    {
        // Skipped when signed out, including ticks that land after Logout.
        if (!IsLoggedIn) return;
        var newCount = await _notif.GetUnreadCountAsync();
        if (_lastKnownUnread == -1) { _lastKnownUnread = newCount; UnreadCount = newCount; return; }
        // Shows toasts only for the increase. Going from 3 to 5 shows the first two unread items
        // of the fetched list, and a failed fetch shows none.
        if (newCount > _lastKnownUnread)
        {
            try
            {
                var fresh = await _notif.GetListAsync(20);
                foreach (var item in fresh.Where(n => !n.IsRead).Take(newCount - _lastKnownUnread))
                    ShowToast(item);
            }
            catch { }
        }
        // A drop, such as items read elsewhere, is recorded without any toast.
        _lastKnownUnread = newCount;
        UnreadCount = newCount;
    }

    /// <summary>
    /// Builds a toast with the app logo from Resources, a one-line title and the notification id as
    /// an argument. Body and context are added only when present, and any failure to show it is
    /// ignored.
    /// </summary>
    private static void ShowToast(NotificationItem item)
    {
        try
        {
            var builder = new ToastContentBuilder()
                .AddAppLogoOverride(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "logo.png")))
                .AddText(item.Title, hintMaxLines: 1)
                .AddArgument("notifId", item.Id);
            if (!string.IsNullOrWhiteSpace(item.Body)) builder.AddText(item.Body);
            if (!string.IsNullOrWhiteSpace(item.Context)) builder.AddAttributionText(item.Context);
            builder.Show();
        }
        catch { }
    }

    [RelayCommand]
    private async Task LoadNotificationsAsync()
    {
        // Prevents overlapping loads.
        if (NotifLoading) return;
        NotifLoading = true;
        // The unread count here is taken from the fetched items only, at most 20, and replaces the
        // polled count.
        try { Notifications = await _notif.GetListAsync(20); UnreadCount = Notifications.Count(n => !n.IsRead); }
        catch { }
        finally { NotifLoading = false; }
    }

    [RelayCommand]
    private async Task MarkNotifReadAsync(string id)
    {
        // Only a known, still-unread item is sent. Local state changes only after the server call
        // succeeds.
        var item = Notifications.FirstOrDefault(n => n.Id == id);
        if (item == null || item.IsRead) return;
        try { await _notif.MarkReadAsync(id); }
        catch { return; }
        item.IsRead = true;
        UnreadCount = Math.Max(0, UnreadCount - 1);
        // Items change in place, so a new list instance is assigned to make the property setter
        // raise a change.
        Notifications = [.. Notifications];
    }

    [RelayCommand]
    private async Task MarkAllReadAsync()
    {
        // If the server call fails, nothing is marked locally.
        try { await _notif.MarkAllReadAsync(); }
        catch { return; }
        foreach (var n in Notifications) n.IsRead = true;
        UnreadCount = 0; Notifications = [.. Notifications];
    }

    // THEME
    [RelayCommand]
    private void ToggleTheme() => IsDarkTheme = !IsDarkTheme;

    // GPS
    [RelayCommand]
    private void ToggleGps()
    {
        // The new setting is persisted, so the constructor restores it on the next start.
        GpsEnabled = !GpsEnabled;
        TokenStorage.SaveSetting("gpsEnabled", GpsEnabled ? "on" : "off");
        if (GpsEnabled) _gps.Start(); else _gps.Stop();
    }

    [RelayCommand]
    private void SelectTaetigkeit(string t) => Taetigkeit = Taetigkeit == t ? "" : t;

    [RelayCommand]
    private void SelectOrgUnit(string? id) => SelectedOrgId = SelectedOrgId == id ? null : id;

    [RelayCommand]
    private void SelectSonstigesTyp(string t) => SonstigesTyp = SonstigesTyp == t ? "" : t;
}
