/*
 * Shows a splash window that types out a fixed tagline one character per 65 ms tick once loaded.
 * After the last character it hides the cursor, waits one second on a second timer, then closes
 * itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ValneVik.Zeit.Views
{
    public partial class SplashWindow : Window
    {
        private const string FullText = "Das Betriebssystem für Bau & Handwerk.";
        private int _charIndex;
        private DispatcherTimer _typeTimer;

        public SplashWindow()
        {
            InitializeComponent();
            // Typing starts on Loaded rather than here, so it begins only once the window has
            // loaded.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _typeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(65)
            };
            _typeTimer.Tick += OnTypeTick;
            _typeTimer.Start();
        }

        private void OnTypeTick(object sender, EventArgs e)
        {
            _charIndex++;
            // _charIndex runs from 1 to FullText.Length, so Substring stays in range; the first
            // tick shows only "D".
            TypewriterText.Text = FullText.Substring(0, _charIndex);

            if (_charIndex >= FullText.Length)
            {
                _typeTimer.Stop();
                // Stop blinking cursor
                BlinkCursor.Visibility = Visibility.Collapsed;
                // Hold briefly then close
                var closeTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                closeTimer.Tick += (_, _) =>
                {
                    // Stopping first makes this a one-shot timer, so Close runs once.
                    closeTimer.Stop();
                    Close();
                };
                closeTimer.Start();
            }
        }
    }
}
