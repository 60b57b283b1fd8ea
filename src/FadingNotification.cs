/*
 * Shows a topmost notification window, hidden from the taskbar, in the bottom-right corner of the
 * work area. It fades in over two seconds, stays fully visible for one second, then fades out over
 * two seconds and closes itself. The constructor prepares both animations. Loaded positions the
 * window and starts the fade-in, whose Completed starts a one-shot timer. The timer's tick starts
 * the fade-out, whose Completed closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace QUARENEX
{
    /// <summary>
    /// Interaction logic for FadingNotification.xaml
    /// </summary>
    public partial class FadingNotification : Window
    {
        public static DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(FadingNotification));
        private DoubleAnimation _fadeInAnimation;
        private DoubleAnimation _fadeOutAnimation;
        private DispatcherTimer _activeTimer;

        public FadingNotification()
        {
            InitializeComponent();
            this.Visibility = Visibility.Visible;
            ShowInTaskbar = false;
            Topmost = true;
            AllowsTransparency = true;
            this.Opacity = 1;
            
            _fadeInAnimation = new DoubleAnimation();
            _fadeInAnimation.From = 0;
            _fadeInAnimation.To = 1;
            _fadeInAnimation.Duration = TimeSpan.Parse("0:0:2");

            // The fade-out has no From, so it starts from the window's current opacity.
            _fadeOutAnimation = new DoubleAnimation();
            _fadeOutAnimation.To = 0;
            _fadeOutAnimation.Duration = TimeSpan.Parse("0:0:2");

            Loaded += FadingNotification_Loaded;
            
        }

        [System.ComponentModel.Bindable(true)]
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }
        private void FadingNotification_Loaded(object sender, RoutedEventArgs e)
        {
            // Set position on right-bottom
            Rect workingArea = System.Windows.SystemParameters.WorkArea;
            // Width and Height must be explicit values here. The window sits 2 pixels plus the
            // border thickness inside the right and bottom edges of the work area, which excludes
            // the taskbar.
            Left = workingArea.Right - Width - BorderThickness.Left - 2;
            Top = workingArea.Bottom - Height - BorderThickness.Top - 2;

            _fadeInAnimation.Completed += _fadeInAnimation_Completed;
            this.BeginAnimation(UIElement.OpacityProperty, _fadeInAnimation);
        }

        void _fadeInAnimation_Completed(object sender, EventArgs e)
        {
            _activeTimer = new DispatcherTimer();
            _activeTimer.Interval = TimeSpan.Parse("0:0:1");
            _activeTimer.Tick += (object obj, EventArgs ea) =>
            {
                // Stopping first makes the timer fire only once.
                _activeTimer.Stop();
                FadeOut();
            };
            _activeTimer.Start();
        }

        private void FadeOut()
        {
            _fadeOutAnimation.Completed += (object sender, EventArgs e) =>
            {
                Close();
            };

            this.BeginAnimation(UIElement.OpacityProperty, _fadeOutAnimation, HandoffBehavior.SnapshotAndReplace);
        }
    }
}
