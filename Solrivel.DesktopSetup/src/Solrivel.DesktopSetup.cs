/*
 * Runs a right-to-left setup wizard: SetupWindow keeps one SetupState, changes it in response to
 * the view's actions and two timers, and hands it to SetupView to redraw. Install refuses while
 * the app is running, installs a runtime if one is missing, then runs the payload on a worker
 * thread while a timer creeps the progress bar toward 90%, and maps the result to a Done or Error
 * screen. A second timer polls for Revit and the app on the Welcome and Done screens. Caption
 * tints the title bar on newer Windows, StepsLine draws the step indicator, and Wizard holds
 * shared sizes, fonts, colors and photos.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Solrivel.DesktopSetup.Logic;

namespace Solrivel.DesktopSetup
{
    internal sealed class SetupWindow : Window
    {
        private readonly StringTable _t;
        private readonly SetupView _view;
        /// <summary>
        /// True from the start of Install until its result is known; it blocks re-entry, closing
        /// the window and Watch polling.
        /// </summary>
        private bool _installing;
        private readonly SetupState _s = new SetupState();
        /// <summary>
        /// Eases the progress value toward 0.9 while long work runs on a worker thread.
        /// </summary>
        private readonly DispatcherTimer _creep = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Polls running processes every two seconds; it starts on Loaded and stops on Closed.
        /// </summary>
        private readonly DispatcherTimer _watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        public SetupWindow()
        {
            _t = SetupInfo.Strings();
            var brand = new Dictionary<string, string> { ["brand"] = SetupInfo.Brand };
            _s.Version = SetupInfo.Version;
            _s.RevitOpen = Machine.RevitRunning();
            // The view only raises these callbacks; every state change goes through SetupWindow
            // and is followed by a render.
            var actions = new SetupActions
            {
                Install = Install,
                ToggleDesktop = () =>
                {
                    _s.Desktop = !_s.Desktop;
                    Refresh();
                },
                OpenApp = OpenApp,
                Close = Close,
            };
            _view = new SetupView(_t, brand, actions);
            Title = _t.Text("window.title", brand);
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Solrivel.DesktopSetup;component/Assets/solrivel.ico"));

            // The window takes 90% of the work area, capped at 1120x720, and is centred by hand;
            // on a 1920x1040 work area it gets 1120x720 at Left 400, Top 160.
            Rect work = SystemParameters.WorkArea;
            Width = Math.Min(1120, work.Width * 0.9);
            Height = Math.Min(720, work.Height * 0.9);
            MinWidth = Math.Min(720, work.Width);
            MinHeight = Math.Min(520, work.Height);
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = work.Left + (work.Width - Width) / 2;
            Top = work.Top + (work.Height - Height) / 2;
            FlowDirection = FlowDirection.RightToLeft;
            Background = Wizard.Brush(Wizard.SceneBase);
            UseLayoutRounding = true;
            Content = _view;

            // Each tick closes 8% of the gap to 0.9, so from 0.06 the next value is 0.06 + 0.84 *
            // 0.08 = 0.1272; the bar slows down and never reaches 0.9 on its own.
            _creep.Tick += (_, __) =>
            {
                _s.Progress += (0.9 - _s.Progress) * 0.08;
                _view.SetProgress(_s.Progress);
            };
            _watch.Tick += (_, __) => Watch();
            // The native handle exists only from SourceInitialized on, so placement and caption
            // styling wait for it.
            SourceInitialized += (_, __) =>
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                Placement.Apply(this, handle);
                Caption.Apply(handle);
            };
            Loaded += (_, __) =>
            {
                FocusPrimary();
                _watch.Start();
            };
            Closing += (object _, CancelEventArgs e) =>
            {
                // While an install runs, every close request, including the view's Close action,
                // is cancelled.
                if (_installing) e.Cancel = true;
            };
            Closed += (_, __) => _watch.Stop();

            Refresh();
        }

        /// <summary>
        /// Renders the whole state, then moves keyboard focus back to the primary button once the
        /// window is loaded.
        /// </summary>
        private void Refresh()
        {
            _view.Render(_s);
            if (IsLoaded) FocusPrimary();
        }

        private void FocusPrimary()
        {
            // Queued at Input priority so focus is set after the render has created the new
            // button.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (_view.PrimaryButton != null) Keyboard.Focus(_view.PrimaryButton);
            }));
        }

        private void Watch()
        {
            // && binds tighter than ||, so this returns while installing or on any screen other
            // than Welcome and Done.
            if (_installing || _s.Screen != Screen.Welcome && _s.Screen != Screen.Done) return;
            bool revitOpen = Machine.RevitRunning();
            // Only on Welcome, and only after Install found the app running, does the app
            // disappearing count as a change.
            bool appClosed = _s.Screen == Screen.Welcome && _s.AppOpen && !Machine.AppRunning();
            // Renders only when something changed, and calls Render directly so a poll never moves
            // keyboard focus.
            if (revitOpen == _s.RevitOpen && !appClosed) return;
            _s.RevitOpen = revitOpen;
            if (appClosed) _s.AppOpen = false;
            _view.Render(_s);
        }

        /// <summary>
        /// async void so it can be a plain view callback; awaits resume on the UI thread, which is
        /// what lets the code after them touch the state and view.
        /// </summary>
        private async void Install()
        {
            if (_installing) return;
            // Installing over a running app is refused: the flag makes the view show that the app
            // must be closed first.
            if (Machine.AppRunning())
            {
                _s.AppOpen = true;
                Refresh();
                return;
            }
            _s.AppOpen = false;
            _installing = true;

            // Runtime stage: the bar starts at 0.04 and creeps while the runtime installs off the
            // UI thread; any result other than Ok ends on the Error screen.
            if (!Machine.RuntimePresent())
            {
                _s.RuntimeNeeded = true;
                _s.PreparingRuntime = true;
                _s.Screen = Screen.Progress;
                _s.Progress = 0.04;
                Refresh();
                _view.SetProgress(_s.Progress);
                _creep.Start();
                RuntimeResult runtime = await Task.Run(() => Machine.InstallRuntime());
                _creep.Stop();
                _s.PreparingRuntime = false;
                if (runtime != RuntimeResult.Ok)
                {
                    _installing = false;
                    _s.Screen = Screen.Error;
                    _s.Outcome = WebView2Runtime.ToOutcome(runtime);
                    _s.LogPath = "";
                    Refresh();
                    return;
                }
            }

            // Payload stage restarts the bar at 0.06 whether or not the runtime stage ran.
            _s.Screen = Screen.Progress;
            _s.Progress = 0.06;
            Refresh();
            _view.SetProgress(_s.Progress);
            _creep.Start();
            // The checkbox value is copied into a local before the worker starts, so later clicks
            // cannot change what the payload receives.
            bool desktop = _s.Desktop;
            // Read before the payload runs, so it reflects whether an earlier install location
            // existed beforehand.
            bool fresh = Machine.PreviousInstallLocation() == null;
            int exitCode = await Task.Run(() => Machine.RunPayload(desktop));
            _creep.Stop();
            // The outcome depends on both the exit code and whether the installed executable
            // exists afterwards.
            OutcomeKind outcome = SetupOutcome.Map(exitCode, File.Exists(InstalledApp.ExePath(Machine.InstallFolder())));
            // Cleared before the success pause, so the window can already be closed during it.
            _installing = false;
            if (outcome == OutcomeKind.Success)
            {
                Machine.EnableBridge(fresh);
                _view.SetProgress(1);
                // Holds the full bar for half a second, skipped when the system turns client-area
                // animations off.
                await Task.Delay(Wizard.ReducedMotion ? 0 : 500);
                _s.RevitOpen = Machine.RevitRunning();
                _s.Screen = Screen.Done;
            }
            else
            {
                _s.Screen = Screen.Error;
                _s.Outcome = outcome;
                // A log path is shown only if the log file exists.
                _s.LogPath = File.Exists(Machine.LogPath) ? Machine.LogPath : "";
            }
            Refresh();
        }

        private void OpenApp()
        {
            // On success the window closes; otherwise the flag lets the view report that the app
            // could not be opened.
            if (Machine.OpenApp())
            {
                Close();
                return;
            }
            _s.OpenFailed = true;
            Refresh();
        }
    }

    internal static class Caption
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
        private static extern int RtlGetVersion(ref OsVersionInfo info);

        public static void Apply(IntPtr hwnd)
        {
            try
            {
                var version = new OsVersionInfo { Size = Marshal.SizeOf(typeof(OsVersionInfo)) };
                // Build 22000 is the first Windows 11 build; older systems keep the default
                // caption. RtlGetVersion is used because it reports the real build.
                if (RtlGetVersion(ref version) != 0 || version.Build < 22000) return;
                int darkMode = 0;
                // COLORREF values are 0x00BBGGRR, so these equal #F8EEE4 (SceneBase) and #3D342D
                // (Title), matching the window's background and text.
                int captionColor = 0x00E4EEF8;
                int textColor = 0x002D343D;
                // DWM attributes 20, 35, 34 and 36 are immersive dark mode (off), caption color,
                // border color and caption text color.
                DwmSetWindowAttribute(hwnd, 20, ref darkMode, 4);
                DwmSetWindowAttribute(hwnd, 35, ref captionColor, 4);
                DwmSetWindowAttribute(hwnd, 34, ref captionColor, 4);
                DwmSetWindowAttribute(hwnd, 36, ref textColor, 4);
            }
            catch
            {
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo
        {
            /// <summary>
            /// Must equal the struct size before the call; Apply sets it with Marshal.SizeOf.
            /// </summary>
            public int Size;
            public int Major;
            public int Minor;
            public int Build;
            public int Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;
        }
    }

    /// <summary>
    /// Draws the steps from right to left on a hairline, with a reach line, step dots, a glowing
    /// current dot and the current step's name.
    /// </summary>
    internal sealed class StepsLine : FrameworkElement
    {
        private int? _current;
        private AnimationClock _breath;
        private string[] _names = Array.Empty<string>();

        /// <summary>
        /// Fraction of the width, measured from the right edge, that the ink line covers;
        /// AffectsRender redraws on each animated change.
        /// </summary>
        private static readonly DependencyProperty ReachProperty = DependencyProperty.Register(
            "Reach", typeof(double), typeof(StepsLine),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Where the current step's name is drawn, set even when HideName suppresses the text, and
        /// empty when no step is shown.
        /// </summary>
        public Rect NameBox { get; private set; } = Rect.Empty;

        public StepsLine()
        {
            // Left-to-right so the mirroring is done by OnRender's own right-edge arithmetic
            // instead of by WPF.
            FlowDirection = FlowDirection.LeftToRight;
            IsHitTestVisible = false;
            Visibility = Visibility.Hidden;
        }

        private double Reach
        {
            get { return (double)GetValue(ReachProperty); }
            set { SetValue(ReachProperty, value); }
        }

        public bool HideName { get; set; }

        public string NameText
        {
            get { return _current is int current && current < _names.Length ? _names[current] : ""; }
        }

        /// <summary>
        /// A null step hides the line; still or reduced motion sets Reach at once instead of
        /// animating.
        /// </summary>
        public void Show(int? current, string[] names = null, bool still = false)
        {
            _current = current;
            _names = names ?? Array.Empty<string>();
            Visibility = current.HasValue ? Visibility.Visible : Visibility.Hidden;
            if (!current.HasValue)
            {
                NameBox = Rect.Empty;
                return;
            }
            // The target is the centre of the current step: step 1 of 4 gives 1.5 / 4 = 0.375;
            // Max(1, ...) avoids dividing by zero with no names.
            double target = (current.Value + 0.5) / Math.Max(1, _names.Length);
            bool animate = !still && !Wizard.ReducedMotion;
            // Only forward moves animate; going back, or a still update, removes any running
            // animation so the set value takes effect at once.
            if (animate && target > Reach)
            {
                BeginAnimation(ReachProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(420))
                {
                    EasingFunction = new SineEase()
                });
            }
            else
            {
                BeginAnimation(ReachProperty, null);
                Reach = target;
            }
            // The breathing clock is made once and reused; dropping it when not animating leaves
            // the glow and halo at full opacity.
            if (animate && _breath == null)
            {
                _breath = new DoubleAnimation(0.65, 1, TimeSpan.FromSeconds(3))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                }.CreateClock();
            }
            if (!animate) _breath = null;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (!_current.HasValue || _names.Length == 0) return;
            int current = _current.Value;

            double w = ActualWidth;
            // Maps a fraction from the right to an x coordinate: 0 gives the right edge, 1 the
            // left.
            double X(double fractionFromRight) => w - w * fractionFromRight;

            double baseline = 8;
            int count = _names.Length;
            double center = X((current + 0.5) / count);
            SolidColorBrush hair = Wizard.Brush(Wizard.Hair);
            SolidColorBrush ink = Wizard.Brush(Wizard.ClayInk);

            dc.DrawRectangle(hair, null, new Rect(0, baseline, w, 1));
            // Ticks sit on the boundaries between steps, so count steps get count - 1 ticks.
            for (int i = 1; i < count; i++)
                dc.DrawRectangle(hair, null, new Rect(X((double)i / count) - 0.5, 5, 1, 3));

            var glowLine = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            glowLine.GradientStops.Add(new GradientStop(Color.FromArgb(0, 217, 119, 87), 0));
            glowLine.GradientStops.Add(new GradientStop(Color.FromArgb(140, 217, 119, 87), 0.5));
            glowLine.GradientStops.Add(new GradientStop(Color.FromArgb(0, 217, 119, 87), 1));
            if (_breath != null) dc.PushOpacity(1, _breath);
            dc.DrawRoundedRectangle(glowLine, null, new Rect(center - 75, baseline - 1, 150, 3), 2, 2);
            if (_breath != null) dc.Pop();

            // The ink line runs from the reach point to the right edge: with w = 560 and Reach
            // 0.375 it starts at x = 350 and is 210 wide.
            double reach = X(Reach);
            dc.DrawRectangle(ink, null, new Rect(reach, baseline, Math.Max(0, w - reach), 1));

            for (int i = 0; i < count; i++)
            {
                if (i == current) continue;
                var dot = new Point(X((i + 0.5) / count), baseline + 0.5);
                // Steps before the current one are filled ink dots; later steps are hollow paper
                // dots with a stronger hairline ring.
                if (i < current)
                    dc.DrawEllipse(ink, null, dot, 4, 4);
                else
                    dc.DrawEllipse(Wizard.Brush(Wizard.Paper3), new Pen(Wizard.Brush(Wizard.HairStrong), 1), dot, 3.5, 3.5);
            }

            var halo = new RadialGradientBrush();
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(107, 217, 119, 87), 0));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(51, 217, 119, 87), 0.4));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0, 217, 119, 87), 0.7));
            if (_breath != null) dc.PushOpacity(1, _breath);
            dc.DrawEllipse(halo, null, new Point(center, baseline + 0.5), 13, 13);
            if (_breath != null) dc.Pop();
            dc.DrawEllipse(ink, null, new Point(center, baseline + 0.5), 4, 4);

            var text = new FormattedText(_names[current], CultureInfo.GetCultureInfo("he-IL"), FlowDirection.RightToLeft,
                new Typeface(Wizard.Heebo, FontStyles.Normal, FontWeights.Light, FontStretches.Normal), 15,
                Wizard.Brush(Wizard.Title), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // With right-to-left flow the text origin is its right edge, so adding half the width
            // centres the name under the current dot.
            var origin = new Point(center + text.Width / 2, 20);
            NameBox = new Rect(center - text.Width / 2, 20, text.Width, text.Height);
            if (!HideName) dc.DrawText(text, origin);
        }
    }

    /// <summary>
    /// Shared type scale, layout sizes, fonts, colors, brushes and background photos for the
    /// wizard.
    /// </summary>
    internal static class Wizard
    {
        public const double TitleSize = 44;
        public const double BodySize = 19;
        public const double LabelSize = 18;
        public const double HintSize = 15;
        public const double ButtonSize = 18;
        public const double LinkSize = 16;
        public const double ErrorSize = 17;
        public const double FieldSize = 18;
        public const double BodyLineHeight = 1.65;
        public const double TitleLineHeight = 1.2;
        public const double HintLineHeight = 1.5;
        public const double Column = 560;
        public const double TopOffset = 40;
        public const double StepsHeight = 38;
        public const double ControlRadius = 14;
        public const double ButtonRadius = 16;
        public const double PrimaryMinWidth = 200;

        private static FontFamily _heebo;

        public static FontFamily Heebo
        {
            get
            {
                // Loaded once from the embedded fonts, with Segoe UI as fallback when Heebo is
                // missing.
                return _heebo ?? (_heebo = new FontFamily(
                    new Uri("pack://application:,,,/Solrivel.DesktopSetup;component/"), "./Fonts/#Heebo, Segoe UI"));
            }
        }

        /// <summary>
        /// Frozen brushes are immutable and cheaper to render; they cannot be changed after return.
        /// </summary>
        public static SolidColorBrush Brush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        public static BitmapImage Photo(string file)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/Solrivel.DesktopSetup;component/Assets/" + file);
            // OnLoad decodes the image at EndInit, so the frozen bitmap keeps no stream open.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        public static string PhotoFor(Screen screen)
        {
            switch (screen)
            {
                case Screen.Welcome: return "wizard-background-stairs.jpg";
                case Screen.Progress: return "wizard-background-columns.jpg";
                case Screen.Done: return "wizard-background-caryatids.jpg";
                default: return "wizard-background-doric.jpg";
            }
        }

        public static bool ReducedMotion
        {
            // True when the system has client-area animations turned off.
            get { return !SystemParameters.ClientAreaAnimation; }
        }

        private static Color Hex(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        public static readonly Color SceneBase = Hex("#F8EEE4");
        public static readonly Color Paper2 = Hex("#EDE6DA");
        public static readonly Color Paper3 = Hex("#FBF8F2");
        public static readonly Color Line = Hex("#DDD3C4");
        public static readonly Color Ink = Hex("#1C1B18");
        public static readonly Color Title = Hex("#3D342D");
        public static readonly Color InkSoft = Hex("#4A4038");
        public static readonly Color InkFaint = Hex("#51473F");
        public static readonly Color Link = Hex("#73311B");
        public static readonly Color Clay = Hex("#D97757");
        public static readonly Color ClayHover = Hex("#E08A6D");
        public static readonly Color ClayPress = Hex("#D06A49");
        public static readonly Color OnClay = Hex("#1C1B18");
        public static readonly Color ClayInk = Hex("#9C4426");
        public static readonly Color ErrorInk = Hex("#733A2E");
        /// <summary>
        /// Hair colors are Title's RGB at partial alpha: 89 and 153 of 255.
        /// </summary>
        public static readonly Color Hair = Color.FromArgb(89, 61, 52, 45);
        public static readonly Color HairStrong = Color.FromArgb(153, 61, 52, 45);
        public static readonly Color Glow = Hex("#D97757");
    }
}
