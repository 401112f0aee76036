/*
 * Draws the setup window's content as a two-column grid: a fixed-width column with the steps line
 * above a column of texts and buttons, and a photo filling the rest. Render is called with a
 * SetupState and rebuilds the text column for its Screen, choosing the photo, the step and the
 * PrimaryButton the window focuses. Every text goes through Text, which fills {brand} from the
 * constructor's values and {version} from the state. Buttons call the SetupActions delegates. The
 * progress bar is a single instance re-added on each render, so SetProgress can move it between
 * renders without rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Solrivel.DesktopSetup.Logic;

namespace Solrivel.DesktopSetup
{
    /// <summary>
    /// The setup's screens: the steps line over a column of texts and buttons, beside the screen's
    /// photo. Render rebuilds the column from the state; the progress bar is kept between renders so
    /// SetProgress can move it.
    /// </summary>
    internal sealed class SetupView : Grid
    {
        /// <summary>
        /// The margin on both sides of the content; it also widens the first column, so that column
        /// is Wizard.Column plus 112.
        /// </summary>
        private const double Side = 56;

        /// <summary>
        /// Built once and shared by every button; AddButton compares a style by reference with
        /// PrimaryStyle to give primary buttons their minimum width.
        /// </summary>
        private static readonly Style PrimaryStyle = ButtonStyle(Wizard.Clay, Wizard.ClayHover, Wizard.ClayPress, Wizard.OnClay);
        private static readonly Style QuietStyle = ButtonStyle(Colors.Transparent, Wizard.Paper2, Wizard.Line, Wizard.Link);

        private readonly StringTable _t;
        /// <summary>
        /// Holds brand plus version; Render writes "version" into it before any text is looked up.
        /// </summary>
        private readonly Dictionary<string, string> _vars;
        private readonly SetupActions _actions;
        private readonly StepsLine _steps = new StepsLine { Height = Wizard.StepsHeight };
        private readonly StackPanel _column = new StackPanel();
        // Left to right, so the photo is not mirrored by the window's right-to-left flow.
        private readonly Image _photo = new Image { Stretch = Stretch.UniformToFill, FlowDirection = FlowDirection.LeftToRight };
        /// <summary>
        /// Its 0 to 1 range matches SetupState.Progress. Clearing the column detaches it, so adding
        /// the same instance again on the next render works.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 6,
            Margin = new Thickness(0, 32, 0, 0),
            BorderThickness = new Thickness(0),
            Foreground = Wizard.Brush(Wizard.Clay),
            Background = Wizard.Brush(Wizard.Paper2),
        };
        /// <summary>
        /// Null until the first render, so the first Render always loads a photo; afterwards the
        /// photo reloads only when the screen changes.
        /// </summary>
        private Screen? _photoFor;

        public SetupView(StringTable t, Dictionary<string, string> brandVars, SetupActions actions)
        {
            _t = t;
            // A copy, so writing "version" on each render leaves the caller's dictionary as it
            // was.
            _vars = new Dictionary<string, string>(brandVars);
            _actions = actions;
            TextElement.SetFontFamily(this, Wizard.Heebo);
            // The second column has the default star width and takes whatever space the first
            // leaves.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Wizard.Column + 2 * Side) });
            ColumnDefinitions.Add(new ColumnDefinition());

            var content = new StackPanel { Margin = new Thickness(Side, Wizard.TopOffset, Side, 40) };
            content.Children.Add(_steps);
            _column.Margin = new Thickness(0, 48, 0, 0);
            content.Children.Add(_column);
            Children.Add(content);

            // The image fills with UniformToFill, which can overflow its area; the border's
            // clipping crops the overflow.
            var photo = new Border { ClipToBounds = true, Child = _photo };
            SetColumn(photo, 1);
            Children.Add(photo);
        }

        /// <summary>The button the window focuses: the screen's main action, or null when it has none.</summary>
        public IInputElement PrimaryButton { get; private set; }

        public void Render(SetupState s)
        {
            _vars["version"] = s.Version;
            if (_photoFor != s.Screen)
            {
                _photo.Source = Wizard.Photo(Wizard.PhotoFor(s.Screen));
                _photoFor = s.Screen;
            }
            // The runtime step makes four names instead of three, which shifts the step indices
            // that Step returns.
            string[] names = s.RuntimeNeeded
                ? new[] { Text("steps.welcome"), Text("steps.runtime"), Text("steps.install"), Text("steps.done") }
                : new[] { Text("steps.welcome"), Text("steps.install"), Text("steps.done") };
            _steps.Show(Step(s, names.Length), names);

            // The column is emptied and PrimaryButton reset, so a screen that adds no button, such
            // as Progress, leaves PrimaryButton null.
            _column.Children.Clear();
            PrimaryButton = null;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 36, 0, 0) };
            switch (s.Screen)
            {
                case Screen.Welcome:
                    Add(Title(Text("welcome.title")));
                    Add(Body(Text("welcome.body")));
                    Add(Para(Text("welcome.version"), Wizard.HintSize, Wizard.InkFaint, Wizard.HintLineHeight, 8));
                    // The tick comes from s.Desktop on each render, not from the box's own earlier
                    // state.
                    var desktop = new CheckBox
                    {
                        Content = Text("welcome.desktop"),
                        IsChecked = s.Desktop,
                        FontSize = Wizard.LabelSize,
                        Foreground = Wizard.Brush(Wizard.Ink),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 24, 0, 0),
                    };
                    // The click only calls the action; the box's IsChecked is not read back here.
                    desktop.Click += (_, __) => _actions.ToggleDesktop();
                    Add(desktop);
                    if (s.RevitOpen) Add(Notice(Text("welcome.revitOpen"), Wizard.InkSoft));
                    if (s.AppOpen) Add(Notice(Text("welcome.appOpen"), Wizard.ErrorInk));
                    PrimaryButton = AddButton(buttons, Text("welcome.install"), _actions.Install, PrimaryStyle);
                    break;
                case Screen.Progress:
                    Add(Title(Text("progress.title")));
                    // While the runtime is being prepared the body text names it instead of the
                    // install.
                    Add(Body(Text(s.PreparingRuntime ? "progress.runtime" : "progress.body")));
                    // Set from the state here; between renders SetProgress moves the same bar.
                    _bar.Value = s.Progress;
                    Add(_bar);
                    break;
                case Screen.Done:
                    Add(Title(Text("done.title")));
                    Add(Body(Text("done.body")));
                    if (s.RevitOpen) Add(Notice(Text("done.revitOpen"), Wizard.InkSoft));
                    if (s.OpenFailed) Add(Notice(Text("done.openFailed"), Wizard.ErrorInk));
                    PrimaryButton = AddButton(buttons, Text("done.open"), _actions.OpenApp, PrimaryStyle);
                    AddButton(buttons, Text("close"), _actions.Close, QuietStyle);
                    break;
                // Covers every screen not named above; in the enum that is only Error.
                default:
                    Add(Title(Text("error.title")));
                    // The key comes from the enum's name, so OutcomeKind.Busy looks up
                    // "error.Busy".
                    Add(Para(Text("error." + s.Outcome), Wizard.ErrorSize, Wizard.ErrorInk, Wizard.BodyLineHeight, 16));
                    // An empty LogPath means there is no log, so neither the label nor the path
                    // box appears.
                    if (s.LogPath.Length > 0)
                    {
                        Add(Para(Text("error.log"), Wizard.HintSize, Wizard.InkFaint, Wizard.HintLineHeight, 20));
                        // A path reads left to right; a read-only box lets it be copied.
                        Add(new TextBox
                        {
                            Text = s.LogPath,
                            IsReadOnly = true,
                            FlowDirection = FlowDirection.LeftToRight,
                            HorizontalContentAlignment = HorizontalAlignment.Right,
                            BorderThickness = new Thickness(0),
                            Background = Brushes.Transparent,
                            FontSize = Wizard.HintSize,
                            Foreground = Wizard.Brush(Wizard.InkSoft),
                            TextWrapping = TextWrapping.Wrap,
                        });
                    }
                    PrimaryButton = AddButton(buttons, Text("close"), _actions.Close, PrimaryStyle);
                    break;
            }
            // Only added when a screen put buttons in it, so the Progress screen gets no empty
            // row.
            if (buttons.Children.Count > 0) Add(buttons);
        }

        public void SetProgress(double value)
        {
            _bar.Value = value;
        }

        /// <summary>
        /// The step the line stands on. Progress and Error stand on the step at work: the runtime's
        /// while it is prepared or when it failed, otherwise the install's.
        /// </summary>
        private static int? Step(SetupState s, int count)
        {
            // With the runtime step there are four names, so Welcome is 0, the runtime 1, the
            // install 4 - 2 = 2 and Done 3. Without it there are three, so the install is 3 - 2 =
            // 1 and Done 2.
            switch (s.Screen)
            {
                case Screen.Welcome: return 0;
                case Screen.Done: return count - 1;
                default:
                    // The runtime stands as the step at work while it is prepared, or on the error
                    // screen when its installer was missing or failed.
                    bool runtime = s.PreparingRuntime
                        || s.Screen == Screen.Error && (s.Outcome == OutcomeKind.RuntimeMissing || s.Outcome == OutcomeKind.RuntimeFailed);
                    return runtime ? 1 : count - 2;
            }
        }

        /// <summary>Fenced so Latin names (the brand, Revit, WebView2) keep the right-to-left order around them.</summary>
        private string Text(string key)
        {
            // The variables are filled in before fencing, so the filled-in brand and version are
            // inside the fence.
            return Bidi.Fence(_t.Text(key, _vars));
        }

        private void Add(UIElement element)
        {
            _column.Children.Add(element);
        }

        private static TextBlock Title(string text)
        {
            TextBlock title = Para(text, Wizard.TitleSize, Wizard.Title, Wizard.TitleLineHeight, 0);
            title.FontWeight = FontWeights.Light;
            return title;
        }

        private static TextBlock Body(string text)
        {
            return Para(text, Wizard.BodySize, Wizard.InkSoft, Wizard.BodyLineHeight, 16);
        }

        private static TextBlock Para(string text, double size, Color color, double lineHeight, double top)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Wizard.Brush(color),
                LineHeight = size * lineHeight,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, top, 0, 0),
            };
        }

        /// <summary>
        /// A bordered box for a notice; the colour passed in sets only the text's ink.
        /// </summary>
        private static Border Notice(string text, Color color)
        {
            return new Border
            {
                Background = Wizard.Brush(Wizard.Paper2),
                BorderBrush = Wizard.Brush(Wizard.Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(Wizard.ControlRadius),
                Padding = new Thickness(18, 12, 18, 12),
                Margin = new Thickness(0, 20, 0, 0),
                Child = Para(text, Wizard.HintSize, color, Wizard.HintLineHeight, 0),
            };
        }

        private static Button AddButton(Panel row, string text, Action click, Style style)
        {
            var button = new Button
            {
                Content = text,
                Style = style,
                MinWidth = style == PrimaryStyle ? Wizard.PrimaryMinWidth : 0,
                Margin = new Thickness(0, 0, row.Children.Count == 0 ? 0 : 12, 0),
            };
            // The delegate is the one passed at this render; a SetupActions property changed
            // afterwards takes effect from the next Render.
            button.Click += (_, __) => click();
            row.Children.Add(button);
            return button;
        }

        /// <summary>A rounded face whose colour follows hover and press.</summary>
        private static Style ButtonStyle(Color face, Color hover, Color press, Color ink)
        {
            // The template replaces the button's default look with a rounded border whose
            // background is bound to the button's Background, so the style's triggers below change
            // the face.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(Wizard.ButtonRadius));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new Thickness(28, 10, 28, 12));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // Centres the content inside the border's padding.
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            border.AppendChild(content);

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Wizard.Brush(face)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Wizard.Brush(ink)));
            style.Setters.Add(new Setter(Control.FontSizeProperty, Wizard.ButtonSize));
            style.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
            var over = new Trigger { Property = IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Control.BackgroundProperty, Wizard.Brush(hover)));
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Control.BackgroundProperty, Wizard.Brush(press)));
            style.Triggers.Add(over);
            // Pressed is added after hover, so when the mouse is over a pressed button, the
            // pressed colour wins.
            style.Triggers.Add(pressed);
            return style;
        }
    }
}
