/*
 * Turns a WPF window into a custom-chromed frame. It shows an acrylic blur behind the window when
 * the system allows it, and an opaque dark fill when it does not. Prepare installs WindowChrome
 * and the font. Apply must run once the native handle exists: it checks OpaqueReason, asks the
 * shell for the accent, then picks the matching background. Ground switches between that glass and
 * a solid paper colour, and recolours the caption glyphs that Caption stored in its bar's Tag.
 * LastState records the outcome of the latest Apply or paper Ground as "on", or "off:" plus a
 * reason.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Win32;
using EvleDor.Core.Infra;
using Button = System.Windows.Controls.Button;
using FontFamily = System.Windows.Media.FontFamily;
using Orientation = System.Windows.Controls.Orientation;

namespace Solrivel.Desktop
{
    internal static class GlassFrame
    {
        /// <summary>
        /// Fields are laid out in sequence as four ints; their order and width define the bytes
        /// SetAccent copies into unmanaged memory for the shell call.
        /// </summary>
        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        /// <summary>
        /// Attribute, pointer and size passed by reference to SetWindowCompositionAttribute; Data
        /// must stay valid for the whole call, which SetAccent ensures by freeing it only
        /// afterwards.
        /// </summary>
        private struct CompositionData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref CompositionData data);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        private const int GlassTint = unchecked((int)0xC7241C16);

        public const double CaptionHeight = 40;

        public static readonly Color Bg = Color.FromRgb(20, 22, 26);

        public static readonly Color Ink = Color.FromRgb(244, 246, 250);

        public static readonly Color InkSoft = Color.FromRgb(199, 206, 219);

        public static readonly Color Clay = Color.FromRgb(217, 119, 87);

        /// <summary>
        /// ReadFloorAlpha hands back its fallback, so the floor is near-black at alpha 115 of 255,
        /// about 45% opaque, letting the blur show through under content.
        /// </summary>
        public static readonly Color Floor = Color.FromArgb(ReadFloorAlpha(115), 12, 15, 20);

        public static readonly Thickness ContentMargin = new Thickness(11, 4, 11, 11);

        /// <summary>
        /// The family string lists Rubik from the application's Fonts resources first, with Segoe
        /// UI as the fallback when that face cannot be resolved.
        /// </summary>
        public static readonly FontFamily Font = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Rubik, Segoe UI");

        private static byte ReadFloorAlpha(byte fallback)
        {
            return fallback;
        }

        // The one reason this window cannot be glass, or "" when it can: Acrylic is
        // Windows 10 1803+.
        public static string OpaqueReason()
        {
            // Checks run in order and the first match supplies the reason, so the opt-out variable
            // wins over every system condition.
            if (Environment.GetEnvironmentVariable("SOLRIVEL_NO_GLASS") == "1")
            {
                return "SOLRIVEL_NO_GLASS";
            }

            if (SystemParameters.IsRemoteSession)
            {
                return "remote-session";
            }

            if (WindowsBuild() < 17134)
            {
                return "windows-too-old";
            }

            try
            {
                // GetValue yields the default 1 when the value is absent and null when the key is
                // absent, so only an explicit integer 0 turns glass off.
                var touch = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "EnableTransparency", 1);
                if (touch is int && (int)touch == 0)
                {
                    return "transparency-off";
                }
            }
            catch (Exception)
            {
                // Keep glass; a registry miss should not cost the aesthetic.
            }

            return "";
        }

        private static int WindowsBuild()
        {
            try
            {
                // The build number is stored as a string; a missing or non-numeric value falls
                // back to the runtime's reported version.
                var raw = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "CurrentBuildNumber", null) as string;
                int parsed;
                if (raw != null && int.TryParse(raw, out parsed))
                {
                    return parsed;
                }
            }
            catch (Exception)
            {
                // Fall through to the runtime's own reading.
            }

            return Environment.OSVersion.Version.Build;
        }

        public static string LastState { get; private set; } = "";

        public static void Prepare(Window w)
        {
            WindowChrome.SetWindowChrome(w, new WindowChrome
            {
                CaptionHeight = CaptionHeight,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            });
            w.FontFamily = Font;
        }

        public static bool Apply(Window w)
        {
            // Handle is IntPtr.Zero until the native window exists; Apply does not test for that,
            // whereas Ground does before calling here.
            var h = new WindowInteropHelper(w).Handle;

            var corners = 2;
            try
            {
                // The result is ignored and load or entry-point failures are swallowed, so corner
                // styling is best effort and never affects the glass decision.
                DwmSetWindowAttribute(h, 33, ref corners, 4);
            }
            catch (Exception)
            {
            }

            var reason = OpaqueReason();
            if (reason.Length == 0)
            {
                reason = SetAccent(h, 4); // WCA state 4 = ACCENT_ENABLE_ACRYLICBLURBEHIND
            }

            // Glass only when both OpaqueReason and SetAccent returned empty; for example, a
            // refused accent gives LastState "off:accent-refused".
            var glass = reason.Length == 0;
            LastState = glass ? "on" : "off:" + reason;
            if (glass)
            {
                var src = HwndSource.FromHwnd(h);
                if (src?.CompositionTarget != null)
                {
                    // Glass where nothing paints.
                    src.CompositionTarget.BackgroundColor = Colors.Transparent;
                }

                // The translucent floor sits over the transparent composition target so content
                // gets a tint while the acrylic stays visible; the opaque branch uses Bg instead.
                w.Background = new SolidColorBrush(Floor);
            }
            else
            {
                w.Background = new SolidColorBrush(Bg);
            }

            // The log line is left out when SOLRIVEL_TEST_LOG is "1".
            if (Environment.GetEnvironmentVariable("SOLRIVEL_TEST_LOG") != "1")
            {
                VsLog.Write("ui.glass " + (glass ? "on" : "off:" + reason));
            }

            return glass;
        }

        /// <summary>
        /// Returns "" on success, "accent-refused" when the shell call returns zero, or "accent-"
        /// plus the exception's type name, e.g. "accent-EntryPointNotFoundException" when user32
        /// lacks the export.
        /// </summary>
        private static string SetAccent(IntPtr h, int state)
        {
            try
            {
                var policy = new AccentPolicy { AccentState = state, AccentFlags = 2, GradientColor = GlassTint };
                var size = Marshal.SizeOf(policy);
                var ptr = Marshal.AllocHGlobal(size);
                try
                {
                    // fDeleteOld is false because the block was just allocated and holds no
                    // earlier structure to release.
                    Marshal.StructureToPtr(policy, ptr, false);
                    var data = new CompositionData { Attribute = 19, Data = ptr, SizeOfData = size };
                    return SetWindowCompositionAttribute(h, ref data) == 0 ? "accent-refused" : "";
                }
                finally
                {
                    // Freed in finally, so the block is released whether the call succeeds, is
                    // refused or throws.
                    Marshal.FreeHGlobal(ptr);
                }
            }
            catch (Exception ex)
            {
                return "accent-" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// With paper, the accent is reset to state 0 and the paper colour fills the window, so the
        /// result is false. Without paper, Apply runs only once a handle exists. Before that, the
        /// background and LastState stay unchanged. In every case the caption glyphs are recoloured
        /// with ink.
        /// </summary>
        public static bool Ground(Window w, FrameworkElement caption, Color? paper, Color ink)
        {
            var h = new WindowInteropHelper(w).Handle;
            bool glass;
            if (paper != null)
            {
                if (h != IntPtr.Zero)
                {
                    SetAccent(h, 0); // dwm.off — the sheet owns the frame
                }

                w.Background = new SolidColorBrush(paper.Value);
                LastState = "off:paper-page";
                glass = false;
            }
            else
            {
                glass = h != IntPtr.Zero && Apply(w);
            }

            // Recolouring happens only when Tag holds the array Caption stored; any other Tag is
            // skipped. Text blocks take ink directly, and buttons take it as Foreground, which
            // their glyph text inherits.
            var glyphs = caption.Tag as FrameworkElement[];
            if (glyphs != null)
            {
                foreach (var g in glyphs)
                {
                    var tb = g as TextBlock;
                    if (tb != null)
                    {
                        tb.Foreground = new SolidColorBrush(ink);
                    }
                    else if (g is Control ctl)
                    {
                        ctl.Foreground = new SolidColorBrush(ink);
                    }
                }
            }

            return glass;
        }

        /// <summary>
        /// The bar only lays out title and buttons; dragging comes from the WindowChrome caption
        /// area, which shares its CaptionHeight.
        /// </summary>
        public static FrameworkElement Caption(Window w, string title, string minimise, string maximise, string restore, string close)
        {
            var bar = new DockPanel
            {
                Height = CaptionHeight,
                LastChildFill = false,
                Background = Brushes.Transparent,
            };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight };
            var min = CaptionButton("\uE921", minimise, false);
            var max = CaptionButton("\uE922", maximise, false);
            var cls = CaptionButton("\uE8BB", close, true);
            min.Click += (_, __) => w.WindowState = WindowState.Minimized;
            // Toggles between Normal and Maximized; the StateChanged handler below then updates
            // this button's glyph and labels.
            max.Click += (_, __) => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            cls.Click += (_, __) => w.Close();
            buttons.Children.Add(cls);
            buttons.Children.Add(max);
            buttons.Children.Add(min);
            DockPanel.SetDock(buttons, Dock.Right);
            bar.Children.Add(buttons);

            var label = new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(InkSoft),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0),
                FlowDirection = FlowDirection.LeftToRight,
            };
            DockPanel.SetDock(label, Dock.Left);
            bar.Children.Add(label);

            // GlassFrame.Ground repaints these glyphs when the window changes ground.
            bar.Tag = new FrameworkElement[] { label, min, max, cls };
            // Keeps the middle button's glyph, tooltip and automation name in step with the window
            // state, switching to the restore label while maximised.
            w.StateChanged += (_, __) =>
            {
                var maximised = w.WindowState == WindowState.Maximized;
                ((TextBlock)max.Content).Text = maximised ? "\uE923" : "\uE922";
                max.ToolTip = maximised ? restore : maximise;
                AutomationProperties.SetName(max, maximised ? restore : maximise);
            };

            return bar;
        }

        // A maximised window overflows its monitor by the resize border on every
        // side, so content is inset by that and a little more.
        public static Thickness MaximisedInset(Window w)
        {
            // For example, with a resize border of 8 on each side, a maximised window gets an
            // inset of 12 all round.
            if (w.WindowState != WindowState.Maximized)
            {
                return new Thickness(0);
            }

            var b = SystemParameters.WindowResizeBorderThickness;
            return new Thickness(b.Left + 4, b.Top + 4, b.Right + 4, b.Bottom + 4);
        }

        private static Button CaptionButton(string glyph, string name, bool isClose)
        {
            // Focusable is false so clicking a caption button does not take keyboard focus from
            // the window's content.
            var b = new Button
            {
                Width = 46,
                Height = CaptionHeight,
                Focusable = false,
                ToolTip = name,
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(InkSoft),
                BorderThickness = new Thickness(0),
            };
            b.Content = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
            };
            AutomationProperties.SetName(b, name);
            // Without this, the WindowChrome caption strip would take mouse input over the button
            // for dragging and clicks would never reach it.
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);

            // The custom template drops the stock button chrome; the Border binds to the button's
            // own Background, and the hover setter targets the Border by name so it shows through.
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };

            // TargetName "bd" makes the hover brush replace the template Border's bound
            // background, not the button's own property. Close turns solid red; the other buttons
            // get a faint grey wash.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                isClose ? new SolidColorBrush(Color.FromRgb(196, 43, 28)) : new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)), "bd"));
            if (isClose)
            {
                // The close glyph's style binds to the button's own IsMouseOver, so the glyph
                // turns white while the button under it turns red.
                var glyphHover = new DataTrigger { Binding = new System.Windows.Data.Binding("IsMouseOver") { Source = b }, Value = true };
                glyphHover.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
                var glyphStyle = new Style(typeof(TextBlock));
                glyphStyle.Triggers.Add(glyphHover);
                ((TextBlock)b.Content).Style = glyphStyle;
            }

            template.Triggers.Add(hover);
            b.Template = template;
            return b;
        }
    }
}
