using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ValneVik.Zeit.Views;
using ValneVik.Zeit.ViewModels;
using H.NotifyIcon;
using Microsoft.Toolkit.Uwp.Notifications;

namespace ValneVik.Zeit;

public partial class App : Application
{
    private static Mutex?                  _singleInstanceMutex;
    private        TaskbarIcon?            _trayIcon;
    private        PopupWindow?            _popup;
    private        MainViewModel?          _vm;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single-instance guard: second launch exits silently
        _singleInstanceMutex = new Mutex(true, "ValneVik.Zeit.SingleInstance", out bool isFirst);
        if (!isFirst)
        {
            // Clearing the reference keeps OnExit from calling ReleaseMutex on a mutex this
            // instance does not own, which would throw.
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Show splash on UI thread immediately
        var splash = new SplashWindow();
        splash.Show();

        // Defer setup until after the window is visible (ensures it renders before blocking calls)
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            try
            {
                try
                {
                    // A failure to clear old toasts is ignored so it cannot abort startup.
                    ToastNotificationManagerCompat.History.Clear();
                }
                catch
                {
                }

                _vm = new MainViewModel();
                _popup = new PopupWindow(_vm);

                // Handle toast notification clicks — show popup with Benachrichtigungen tab
                ToastNotificationManagerCompat.OnActivated += toastArgs =>
                {
                    // Toast activation can arrive off the UI thread, so window calls are
                    // marshalled through the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        _popup?.ShowAtTray();
                        _popup?.SwitchToNotifications();
                    });
                };

                // Throws if the "TrayIcon" resource is missing; the outer catch then reports it.
                _trayIcon = (TaskbarIcon)FindResource("TrayIcon");
                // A TaskbarIcon declared as a resource appears in the tray only once created.
                _trayIcon.ForceCreate(false);

                // WPF can't read multi-res .ico directly, load PNG
                var logoIcon = LoadLogoIcon();
                // On null the icon set in the resource stays in place.
                if (logoIcon != null)
                    _trayIcon.Icon = logoIcon;

                _trayIcon.TrayLeftMouseUp  += (_, _) => TogglePopup();
                _trayIcon.TrayRightMouseUp += (_, _) => ShowContextMenu();

                // Reflect timer state in tray tooltip
                _vm.PropertyChanged += (_, args) =>
                {
                    // Only TrayTooltip changes touch the tray; other property changes are ignored.
                    if (args.PropertyName == nameof(MainViewModel.TrayTooltip))
                        _trayIcon.ToolTipText = _vm.TrayTooltip;
                };

                // Close splash and show tray popup once everything is ready
                splash.Closed += (_, _) =>
                {
                    // The popup opens only when the splash closes, so it appears even if the
                    // splash is closed early.
                    _popup?.ShowAtTray();
                };
            }
            catch (Exception ex)
            {
                // The catch covers the whole deferred setup; the app keeps running without a tray
                // icon, so the user must close the message box and the process may stay alive.
                File.WriteAllText(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                                 "valnevik_startup_error.txt"),
                    ex.ToString());

                MessageBox.Show(
                    "Startup error — details saved to Desktop:\n\n" + ex.Message,
                    "ValneVik Zeit",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        });
    }

    /// <summary>
    /// Load the ValneVik logo PNG and create an icon from the bitmap bytes.
    /// Falls back to null if loading the resource fails (e.g. design-time).
    /// </summary>
    private static System.Drawing.Icon? LoadLogoIcon()
    {
        try
        {
            var stream = GetResourceStream(new Uri("pack://application:,,,/Resources/logo.png"));
            if (stream?.Stream == null) return null;

            using var original = new System.Drawing.Bitmap(stream.Stream);
            // Scaling to 256×256 matches the width and height bytes of 0 below, which the ICO
            // format reads as 256.
            using var bmp = new System.Drawing.Bitmap(original, new System.Drawing.Size(256, 256));
            using var pngStream = new System.IO.MemoryStream();
            bmp.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
            var pngBytes = pngStream.ToArray();

            using var ms = new System.IO.MemoryStream();
            // ICO header: reserved 0, type 1 (icon), one image; the 16-byte directory entry
            // follows, so the image data starts at 6 + 16 = 22.
            ms.Write(new byte[] { 0, 0, 1, 0, 1, 0 });
            ms.WriteByte(0);    // width (256 → 0)
            ms.WriteByte(0);    // height (256 → 0)
            ms.WriteByte(0);    // color count (0 = truecolor)
            ms.WriteByte(0);    // reserved
            ms.Write(BitConverter.GetBytes((short)1));    // planes
            ms.Write(BitConverter.GetBytes((short)32));   // bit count
            // The directory entry holds the PNG byte length, so the entry must be written after
            // the PNG is fully encoded.
            ms.Write(BitConverter.GetBytes(pngBytes.Length));
            ms.Write(BitConverter.GetBytes(6 + 16));      // data offset
            ms.Write(pngBytes);
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            return new System.Drawing.Icon(ms);
        }
        catch
        {
            return null;
        }
    }

    private void TogglePopup()
    {
        if (_popup is null) return;
        if (_popup.IsVisible) _popup.Hide();
        else _popup.ShowAtTray();
    }

    private void ShowContextMenu()
    {
        // A new menu is built on every right-click, so no menu state carries over between
        // openings.
        var menu = new ContextMenu();

        var openItem = new MenuItem { Header = "Öffnen" };
        openItem.Click += (_, _) => _popup?.ShowAtTray();
        menu.Items.Add(openItem);
        menu.Items.Add(new Separator());
        var quitItem = new MenuItem { Header = "Beenden" };
        quitItem.Click += (_, _) =>
        {
            // The icon is disposed before Shutdown so it is removed from the tray right away;
            // OnExit disposing it again is harmless.
            _trayIcon?.Dispose();
            _popup?.Close();
            Shutdown();
        };
        menu.Items.Add(quitItem);

        menu.IsOpen = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _trayIcon?.Dispose();
        // Only the first instance reaches here with a non-null mutex, and it owns it from the
        // constructor call.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
