using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.MeetingsShell;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;
using EvleDor.Ui;

namespace Solrivel.Desktop
{
    /// <summary>
    /// The one window. It hosts the pages — wizard.html, shell.html, panel/index.html — and
    /// navigates between them. It maps their virtual host onto the app's <c>Web</c> folder and
    /// carries the JSON messages the pages exchange with the host.
    /// </summary>
    public sealed class MainWindow : Window
    {
        const string VirtualHost = "solrivel.app.local";

        readonly StartOptions _opt;
        readonly Composition _comp;
        WizardHost _wizard;
        PaneController _pane;
        MeetingsHost _meetings;
        EvleDor.Core.Ai.Wizard.DesktopProjects _projects;
        volatile string _revitProjectFolder;
        int _paneRun;
        bool _launchOwed;
        CoreWebView2Frame _panelFrame;
        TaskCompletionSource<bool> _navDone;
        volatile bool _revitMayProbe = true;
        bool _scriptStarted;
        DateTimeOffset _projectSeenUtc = DateTimeOffset.UtcNow;
        DateTimeOffset _modelSeenUtc = DateTimeOffset.UtcNow;

        EvleDor.Core.Ai.Wizard.DesktopProjects Projects
        {
            get { return _projects ?? (_projects = new EvleDor.Core.Ai.Wizard.DesktopProjects()); }
        }

        readonly WebView2 _web = new WebView2();

        const string WizardPage = "wizard.html";
        const string PanelPage = "panel/index.html";
        const string ShellPage = "shell.html";

        bool _glass;
        System.Windows.FrameworkElement _caption;

        /// <summary>True once the native frame is glass.</summary>
        internal bool IsGlass { get { return _glass; } }

        public MainWindow(string projectFolder)
            : this(new StartOptions { Project = projectFolder })
        {
        }

        internal MainWindow(StartOptions opt)
        {
            _opt = opt;
            _comp = new Composition(opt.Scripted);
            Title = Brand.Name;
            try
            {
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                    new System.Uri("pack://application:,,,/Solrivel.Desktop;component/Assets/solrivel.ico"));
            }
            catch (Exception) { /* a missing icon must not stop the window */ }
            // The whole window runs right to left, and the message box below uses RtlReading to
            // match.
            FlowDirection = FlowDirection.RightToLeft;

            DesktopPlacement.First(this);
            SourceInitialized += (_, __) =>
                DesktopPlacement.Apply(this, new WindowInteropHelper(this).Handle);

            _chrome = CaptionColors.Wizard;
            ApplyGround(_chrome);
            GlassFrame.Prepare(this);
            _caption = GlassFrame.Caption(this, Brand.Name,
                L.T("solrivel.shell.caption.minimise"), L.T("solrivel.shell.caption.maximise"),
                L.T("solrivel.shell.caption.restore"), L.T("solrivel.shell.caption.close"));

            // One root for everything the person sees. The caption bar is a row of its own above
            // the page; the page keeps the space below it.
            System.Windows.Controls.DockPanel.SetDock((System.Windows.UIElement)_caption, System.Windows.Controls.Dock.Top);
            _web.Margin = GlassFrame.ContentMargin;
            var root = new System.Windows.Controls.DockPanel { LastChildFill = true };
            root.Children.Add(_caption);
            root.Children.Add(_web);
            Content = root;
            // Maximise lands the window a few pixels over each edge; the inset takes the space back.
            StateChanged += (_, __) => root.Margin = GlassFrame.MaximisedInset(this);

            // The glass frame wants a live handle, so it is applied once the source exists.
            SourceInitialized += (_, __) => _glass = GlassFrame.Apply(this);

            // The caption colours follow the page; until a page is loaded they are the wizard's.
            SourceInitialized += (_, __) =>
                DwmCaption.Apply(new WindowInteropHelper(this).Handle, _chrome);

            // A scripted window opens without taking focus.
            if (_opt.Scripted) ShowActivated = false;

            Loaded += async (_, __) => await Start();

            // Coming back to the window picks up requests made elsewhere and refreshes the
            // folder the Revit gate reads.
            Activated += (_, __) =>
            {
                TakeProjectRequest();
                TakeRecordRequest();
                TakeModelRequest();
                _revitProjectFolder = Projects.Current?.Folder;
                _comp.Revit.Poke();
            };
            Closed += (_, __) =>
            {
                _wizard?.Dispose();
                _pane?.Dispose();
                _meetings?.Dispose();
                _comp.Dispose();
            };
            // The probe gate lives in a volatile field so the gate's own thread reads the latest
            // value without taking the UI thread.
            StateChanged += (_, __) => _revitMayProbe = IsVisible && WindowState != WindowState.Minimized;
            IsVisibleChanged += (_, __) => _revitMayProbe = IsVisible && WindowState != WindowState.Minimized;

            _comp.Revit.ChipChanged += PostChip;
        }

        async Task Start()
        {
            try
            {
                var userData = System.IO.Path.Combine(StoragePaths.LocalRoot, "webview-desktop");
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
                await _web.EnsureCoreWebView2Async(env);
                var core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;

                var web = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");
                core.SetVirtualHostNameToFolderMapping(VirtualHost, web,
                    CoreWebView2HostResourceAccessKind.Deny);

                core.NavigationStarting += (_, e) =>
                {
                    // Every navigation, including redirects and links clicked inside a page, is
                    // cancelled unless it stays on the virtual host, so the view never leaves the
                    // local pages.
                    if (!e.Uri.StartsWith("https://" + VirtualHost + "/", StringComparison.OrdinalIgnoreCase))
                        e.Cancel = true;
                };
                // Popups are swallowed: marking the request handled with no new window means
                // nothing opens.
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.WebMessageReceived += OnMessage;
                core.FrameCreated += OnFrameCreated;
                core.NavigationCompleted += (_, e) =>
                {
                    // NavigationCompleted settles a GoAndWait that is waiting. TrySetResult makes
                    // a second completion on the same source harmless, and the source is kept, so
                    // later navigations hit the already-finished task.
                    _navDone?.TrySetResult(e.IsSuccess);
                    OnNavigated();
                };

                if (!_opt.Scripted)
                {
                    // The Revit gate runs off the UI thread, so it reads the folder from a field
                    // the window keeps current.
                    _revitProjectFolder = Projects.Current?.Folder;
                    // The probe runs only while the window is visible and not minimised, and while
                    // the pane has no turn in progress; with no pane yet it counts as idle.
                    _comp.Revit.Start(() => _revitMayProbe && (_pane?.IsTurnIdle ?? true),
                        () => _revitProjectFolder);
                }
                var page = StartPage();
                if (!_opt.Scripted && _opt.Project.Length > 0)
                {
                    // Away from the shell the launch is only remembered once a later page takes it.
                    _launchOwed = page != ShellPage;
                    // Skipped when no project folder was passed (empty string) and for scripted
                    // runs.
                    Projects.Open(_opt.Project, _opt.Model, !_launchOwed);
                }
                Go(page);
            }
            catch (Exception e)
            {
                VsLog.Exception("MainWindow.Start", e);
                // A scripted run with no web view exits with code 1 rather than showing a dialog.
                if (_opt.Scripted)
                {
                    System.Windows.Application.Current.Shutdown(1);
                    return;
                }
                MessageBox.Show(this, L.T("solrivel.wizard.host.webviewMissing"), Brand.Name,
                    MessageBoxButton.OK, MessageBoxImage.Warning,
                    MessageBoxResult.OK, MessageBoxOptions.RtlReading);
                Close();
            }
        }

        // ---------------------------------------------------------------
        // Which page the first frame is on, and the page's colours in the caption
        // ---------------------------------------------------------------

        string StartPage()
        {
            // Script and screenshot modes pin the first page and skip the setup check.
            if (_opt.Script) return WizardPage;
            if (_opt.Shots) return ShellPage;
            if (LinkRequested) return WizardPage;   // link a new project into the open model's folder
            var haveSetup = false;
            // Any exception while loading the setup counts as no setup.
            try { haveSetup = _comp.Store.Load() != null; }
            catch (Exception) { /* an unreadable setup counts as none */ }
            return WizardStart.Decide(
                new WizardStateFile().Load(), haveSetup,
                _opt.ConnectEngine, true) != WizardStartDecision.Wizard ? ShellPage : WizardPage;
        }

        WindowChrome _chrome;

        /// <summary>
        /// Paints the window and the web view's default background in the page's ground colour.
        /// </summary>
        void ApplyGround(WindowChrome c)
        {
            Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
            _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }

        void Go(string page)
        {
            // Any page but the wizard reconciles the open project first; when it moved, the old
            // agent pane goes and meetings are told.
            if (page != WizardPage && _projects != null)
            {
                // Refresh and the owed launch both count as a move; either one drops the pane and
                // tells meetings.
                var moved = _projects.Refresh();
                if (_launchOwed)
                {
                    // The flag clears before Open, so a throwing Open is not retried on the next
                    // page.
                    _launchOwed = false;
                    moved |= _projects.Open(_opt.Project, _opt.Model, true);
                }
                if (moved)
                {
                    DropPane();
                    _meetings?.ProjectChanged();
                }
            }
            _chrome = CaptionColors.ForPage(page);
            ApplyGround(_chrome);
            DwmCaption.Apply(new WindowInteropHelper(this).Handle, _chrome);
            var shell = page == ShellPage;
            var ink = Color.FromRgb(_chrome.TextR, _chrome.TextG, _chrome.TextB);
            // The shell keeps the caption's ground open and uses the soft ink; other pages colour it.
            _glass = GlassFrame.Ground(
                this, _caption, shell ? (Color?)null : Color.FromRgb(_chrome.R, _chrome.G, _chrome.B),
                shell ? GlassFrame.InkSoft : ink);
            // The shell sits inside the content margin; other pages fill the window.
            _web.Margin = shell ? GlassFrame.ContentMargin : new Thickness(0);
            // On the shell the web view is transparent when glass is on, so the frame shows
            // through; without glass it takes the frame's plain background.
            if (shell)
                _web.DefaultBackgroundColor = _glass
                    ? System.Drawing.Color.Transparent
                    : System.Drawing.Color.FromArgb(GlassFrame.Bg.R, GlassFrame.Bg.G, GlassFrame.Bg.B);
            _web.CoreWebView2.Navigate(
                "https://" + VirtualHost + "/" + page + ((shell && _glass) ? "?glass=1" : ""));
        }

        // ---------------------------------------------------------------
        // Pictures of the real surfaces: the same pages and the same handler
        // ---------------------------------------------------------------

        internal Task ShowForPicture(string page)
        {
            return GoAndWait(page);
        }

        internal void PanelForPicture(string json)
        {
            SendToPanel(json);
        }

        /// <summary>
        /// Navigates like Go but completes once the page has finished loading.
        /// </summary>
        Task GoAndWait(string page)
        {
            var done = new TaskCompletionSource<bool>();
            // Only the latest waiter is kept; a GoAndWait started before this one is never
            // completed by this navigation.
            _navDone = done;
            Go(page);
            return done.Task;
        }

        WizardHost Wizard
        {
            get
            {
                return _wizard ?? (_wizard = _comp.CreateWizard(Post, OnWizardHostAction, WindowHandle, OpenOptions()));
            }
        }

        /// <summary>
        /// The native window the OS picker centres itself on, read on the UI thread.
        /// </summary>
        nint WindowHandle()
        {
            // Called from wizard work that may be off the UI thread; the handle is read on the UI
            // thread either way.
            if (Dispatcher.CheckAccess())
                return new WindowInteropHelper(this).Handle;
            return Dispatcher.Invoke(() => new WindowInteropHelper(this).Handle);
        }

        WizardOpenOptions OpenOptions()
        {
            var name = "";
            // A passed folder names the project; otherwise the registry's selection is used, and
            // any failure leaves the name empty.
            if (_opt.Project.Length > 0) name = WizardOpenOptions.ProjectNameFromFolder(_opt.Project);
            else try { name = ProjectRegistry.DisplayName(ProjectRegistry.Selected()); } catch { name = ""; }

            return new WizardOpenOptions
            {
                FromRevit = _opt.ConnectEngine || LinkRequested,
                Model = _opt.Model,
                Reason = WizardOpenOptions.ReasonFromWire(_opt.Reason),
                ProjectName = name,
                ProjectFolder = _opt.Project,
            };
        }

        /// <summary>
        /// The studio's one pane session, created on first use for the current project.
        /// </summary>
        PaneController Pane
        {
            get { return _pane ?? (_pane = CreatePane()); }
        }

        PaneController CreatePane()
        {
            // The run number is captured when the pane is made; DropPane bumps _paneRun, so posts
            // from a pane made under an older run fail the check in SendIfCurrent and are dropped.
            var run = ++_paneRun;
            return _comp.CreatePane(json => PostToPanel(run, json), OpenEngineSetup,
                _opt.Scripted ? (Func<IMeetingRecorder>)null : () => new ShellMeetingRecorder(
                    () => Dispatcher.Invoke(() => Meetings.Controller)),
                Projects.Current);
        }

        /// <summary>
        /// The project on screen is gone: release its pane and start a new run, so nothing the
        /// old pane posts reaches the new one's host.
        /// </summary>
        void DropPane()
        {
            // The run moves on before the old pane is disposed, so anything it posts while
            // shutting down is already stale.
            _paneRun++;
            var old = _pane;
            _pane = null;
            // A failing Dispose is only logged; _pane is already null, so the next Pane access
            // builds a fresh one either way.
            try { old?.Dispose(); }
            catch (Exception e) { VsLog.Exception("MainWindow.DropPane", e); }
        }

        void ShowProject()
        {
            DropPane();
            _meetings?.ProjectChanged();
            _revitProjectFolder = Projects.Current?.Folder;
            _comp.Revit.ProjectChanged();
            try
            {
                // The pane was dropped, so the panel reloads to start fresh for the new project.
                if (_panelFrame != null)
                    _panelFrame.ExecuteScriptAsync("location.reload()");
                else if (_web.CoreWebView2?.Source.StartsWith("https://" + VirtualHost + "/panel/",
                    StringComparison.OrdinalIgnoreCase) ?? false)
                    _web.CoreWebView2.Reload();
            }
            catch (Exception e) { VsLog.Exception("MainWindow.ShowProject", e); }
        }

        /// <summary>
        /// A folder asked for while this window was away opens here too.
        /// </summary>
        void TakeProjectRequest()
        {
            if (_opt.Scripted) return;
            ProjectRequest req;
            try { req = ProjectRegistry.PendingRequest(_projectSeenUtc); }
            catch (Exception) { return; }
            if (req == null) return;
            // Same as above: the window moves past a request only after it has read one.
            _projectSeenUtc = DateTimeOffset.UtcNow;
            if (Projects.Open(req.Folder, null, true))
                ShowProject();
        }

        /// <summary>
        /// A recording asked for in Revit becomes a meeting here. Checked on activation.
        /// </summary>
        void TakeRecordRequest()
        {
            if (_opt.Scripted) return;
            var title = RecordRequest.Take();
            if (title == null) return;
            // The controller is fetched on the UI thread, since Meetings may create the host here;
            // only the start call runs on the pool.
            var controller = Meetings.Controller;
            Task.Run(() =>
            {
                try { controller.StartFromAgent(title); }
                catch (Exception e) { VsLog.Exception("MainWindow.RecordRequest", e); }
            });
        }

        // ---------------------------------------------------------------
        // The wizard
        // ---------------------------------------------------------------

        /// <summary>
        /// The pane's "engine setup" request: go to the wizard. A reason (a rejected key, a
        /// quota, a model gone) rebuilds the wizard to open on it, as a start with --reason does.
        /// </summary>
        void OpenEngineSetup(string reason)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (reason.Length > 0)
                {
                    _opt.Reason = reason;
                    try { _wizard?.Dispose(); } catch (Exception) { }
                    _wizard = null;
                }
                Go(WizardPage);
            }));
        }

        void OnWizardHostAction(string verb, string value)
        {
            // While a script is running, host actions from the wizard are ignored.
            if (_opt.Script) return;
            // Opened from Revit, a finished wizard closes the window; otherwise the shell follows.
            if (verb == "wizard.finish")
            {
                // A window opened from Revit, or to link a model, closes once the wizard finishes
                // instead of showing the shell.
                if (_opt.ConnectEngine || LinkRequested)
                {
                    Dispatcher.BeginInvoke(new Action(Close));
                    return;
                }
                Dispatcher.BeginInvoke(new Action(() => Go(ShellPage)));
                return;
            }
            if (verb == "wizard.openKeyPage")
            {
                // Only catalogue links pass; any other value is ignored without a reply or log
                // entry.
                if (!EngineKeyPages.IsCatalogUrl(value)) return;
                try
                {
                    Process.Start(new ProcessStartInfo(value) { UseShellExecute = true })?.Dispose();
                }
                catch (Exception e) { VsLog.Exception("MainWindow.OpenKeyPage", e); }
                return;
            }
            if (verb == "wizard.pickFolder" || verb == "wizard.linkPick")
            {
                // The OS folder picker must open on the UI thread.
                Dispatcher.BeginInvoke(new Action(() => PickFolder(value)));
                return;
            }
            if (verb == "wizard.copyAdminMessage")
            {
                // The clipboard needs the UI thread, like the folder picker beside it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { System.Windows.Clipboard.SetText(value); }
                    catch (Exception e) { VsLog.Exception("MainWindow.CopyAdminMessage", e); }
                }));
            }
        }

        void PickFolder(string which)
        {
            var machine = _wizard?.Machine;
            if (machine == null) return;
            string picked = null;
            try
            {
                var title = L.T(which == "office" ? "solrivel.wizard.folders.office.label"
                    : which == "link" ? "solrivel.wizard.link.folder.label" : "solrivel.wizard.folders.project.label");
                var start = which == "link" ? machine.LinkStartFolder() : machine.FolderDraft(which);
                picked = ModernFolderPicker.Pick(new WindowInteropHelper(this).Handle, title,
                    start.Length > 0 ? start : null);
            }
            catch (Exception e) { VsLog.Exception("MainWindow.PickFolder", e); }
            if (picked == null) return;

            if (which == "link") { machine.LinkPicked(picked); return; }
            machine.FolderPicked(which, picked);
        }

        bool LinkRequested { get { return _opt.Model != null && _opt.Model.LinkRequested; } }

        /// <summary>
        /// A new "Add project" request from another model takes the window over to that model.
        /// </summary>
        void TakeModelRequest()
        {
            if (_opt.Scripted) return;
            ModelRequest req;
            try { req = ProjectRegistry.PendingModelRequest(_modelSeenUtc); }
            catch (Exception) { return; }
            if (req == null) return;
            // The seen time moves on only once a request is found, so a failed or empty check asks
            // again from the same point next time.
            _modelSeenUtc = DateTimeOffset.UtcNow;
            _opt.Model = new ModelIdentity
            {
                Id = req.Id, Kind = ModelIdentity.NormalizeKind(req.Kind),
                Path = req.Path, Title = req.Title, LinkRequested = true,
            };
            // The old wizard was built for the previous model's options. Dropping it lets the
            // Wizard property rebuild it from the new _opt.Model.
            try { _wizard?.Dispose(); } catch (Exception) { }
            _wizard = null;
            Dispatcher.BeginInvoke(new Action(() => Go(WizardPage)));
        }

        // ---------------------------------------------------------------
        // The pages talk to the host
        // ---------------------------------------------------------------

        void OnNavigated()
        {
            // Once the panel has loaded, the pane is told its host is back.
            if (_web.CoreWebView2?.Source.StartsWith(
                "https://" + VirtualHost + "/panel/", StringComparison.OrdinalIgnoreCase) ?? false)
                _pane?.HostChanged();

            if (!_opt.Scripted || _scriptStarted) return;
            _scriptStarted = true;
        }

        // ---------------------------------------------------------------
        // Meetings
        // ---------------------------------------------------------------

        MeetingsHost Meetings
        {
            get { return _meetings ?? (_meetings = CreateMeetings()); }
        }

        MeetingsHost CreateMeetings()
        {
            var projects = Projects;
            return new MeetingsHost(this, Post, _comp.Store, null, null, null, options =>
            {
                options.Projects = ProjectChoices;
                options.SelectedProject = () => projects.Current?.Id;
                // Meetings calls these from its own threads, so they are marshalled onto the UI
                // thread and block until the work is done.
                options.SelectProject = id => Dispatcher.Invoke(() =>
                {
                    if (projects.SwitchTo(id)) ShowProject();
                });
                options.PickProjectFolder = () => Dispatcher.Invoke(() => ModernFolderPicker.Pick(
                    new WindowInteropHelper(this).Handle, EvleDor.Core.Infra.L.T("solrivel.shell.project.add")));
                options.OpenProject = folder => Dispatcher.Invoke(() =>
                {
                    var target = EvleDor.Core.Ai.Wizard.DesktopProjects.ProjectFolderFor(folder);
                    if (projects.Open(folder, null, true)) ShowProject();
                    // Success means the current project is now that folder's project, even if Open
                    // made no change because it was already open.
                    return projects.Current != null && ProjectRegistry.Same(projects.Current.Folder, target);
                });
            });
        }

        /// <summary>The registry's known projects as meetings project choices.</summary>
        static IReadOnlyList<ProjectChoice> ProjectChoices()
        {
            var list = new List<ProjectChoice>();
            foreach (var project in ProjectRegistry.List())
                list.Add(new ProjectChoice
                {
                    Id = project.Id, Name = ProjectRegistry.DisplayName(project), Folder = project.Folder,
                });
            return list;
        }

        void OnFrameCreated(object sender, CoreWebView2FrameCreatedEventArgs e)
        {
            var frame = e.Frame;
            _panelFrame = frame;
            // Only the frame that is still current clears the field, so an older frame going away
            // leaves a newer one in place.
            frame.Destroyed += (_, __) => { if (_panelFrame == frame) _panelFrame = null; };
            // A frame's own completed event tells the pane the panel came back.
            frame.NavigationCompleted += (_, __) => _pane?.HostChanged();
            frame.WebMessageReceived += (_, m) =>
            {
                // Frame messages count only from the panel path; others are dropped.
                if (!m.Source.StartsWith("https://" + VirtualHost + "/panel/", StringComparison.OrdinalIgnoreCase)) return;
                string frameJson;
                try { frameJson = m.TryGetWebMessageAsString(); }
                catch (ArgumentException) { return; }
                Pane.Handle(frameJson);
            };
        }

        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only pages served from the mapped virtual host are heard; anything else is dropped
            // before any parsing. The trailing slash keeps a look-alike host such as a longer name
            // with the same prefix from passing.
            if (!e.Source.StartsWith("https://" + VirtualHost + "/", StringComparison.OrdinalIgnoreCase))
                return;

            // Panel messages are plain strings for the pane, not the JSON envelope the other pages
            // use, so they are routed before the envelope is parsed. A non-string message throws
            // ArgumentException and is ignored.
            if (e.Source.StartsWith("https://" + VirtualHost + "/panel/", StringComparison.OrdinalIgnoreCase))
            {
                string json;
                try { json = e.TryGetWebMessageAsString(); }
                catch (ArgumentException) { return; }
                Pane.Handle(json);
                return;
            }

            // The other pages send a JSON envelope; its id and verb route the message.
            var rawJson = e.WebMessageAsJson;
            // The outputs start empty, so a parse that fails part-way still leaves non-null
            // strings for the prefix checks below.
            string id = "", verb = "";
            try { MiniJson.ParseEnvelope(rawJson, out id, out verb, out _); }
            catch (Exception) { return; }

            // The prefix checks use ordinal comparison, so verbs are case-sensitive: "Meetings.x"
            // matches none and falls through to the wizard check, where it is dropped.
            if (verb.StartsWith("meetings.", StringComparison.Ordinal))
            {
                // Meetings verbs are taken only from the shell page.
                if (e.Source.StartsWith("https://" + VirtualHost + "/shell.html",
                    StringComparison.OrdinalIgnoreCase))
                    Meetings.Handle(rawJson);
                return;
            }

            if (verb.StartsWith("revit.", StringComparison.Ordinal))
            {
                if (e.Source.StartsWith("https://" + VirtualHost + "/shell.html",
                    StringComparison.OrdinalIgnoreCase))
                    HandleRevitVerb(id, verb, rawJson);
                return;
            }

            // Any verb outside the three known prefixes is ignored without a reply.
            if (!verb.StartsWith("wizard.", StringComparison.Ordinal)) return;
            // The reply goes out before navigating, so it is posted while the sending page is
            // still loaded.
            if (verb == "wizard.open") { Reply(id, null); Go(WizardPage); return; }

            if (verb == "wizard.labels")
            {
                Reply(id, new { dir = L.T("solrivel.wizard.open") });
                return;
            }

            // Everything else goes to the wizard host.
            Wizard.Handle(rawJson);
        }

        // ---------------------------------------------------------------
        // The Revit progress chip: a page ask is answered on its id, and a change is broadcast.
        // ---------------------------------------------------------------

        void HandleRevitVerb(string id, string verb, string json)
        {
            if (verb == "revit.chip") { Reply(id, ChipData(_comp.Revit.Chip)); return; }
            if (verb == "revit.act")
            {
                string cid = "";
                try
                {
                    MiniJson.ParseEnvelope(json, out _, out _, out var body);
                    var envelope = MiniJson.Deserialize<RevitActPayload>(body);
                    cid = envelope?.Id ?? "";
                }
                catch (Exception) { /* an unreadable ask is acted on with an empty id */ }
                // A link the action carries opens only through OpenCatalogUrl's checks.
                _comp.Revit.Act(cid, url =>
                {
                    // Act may call back off the UI thread; Invoke brings the open and any fallback
                    // post onto it.
                    Dispatcher.Invoke(() => OpenCatalogUrl(url));
                });
                Reply(id, null);
                return;
            }
            // Unknown revit verbs still get an empty reply so the page's request settles.
            Reply(id, null);
        }

        /// <summary>
        /// The catalogue link a chip action carried, opened in the default browser. Anything
        /// that is not an https link under the catalogue site is refused. With no default
        /// browser, or when opening fails, the page is sent a link notice instead.
        /// </summary>
        void OpenCatalogUrl(string url)
        {
            // Three checks in turn: the exact catalogue prefix, then a valid absolute URI, then
            // the https scheme. The prefix check is ordinal and case-sensitive, so an upper-case
            // scheme or host is refused.
            if (!url.StartsWith("https://catalog.example/", StringComparison.Ordinal)) return;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            if (uri.Scheme != Uri.UriSchemeHttps) return;

            var opened = false;
            if (DefaultBrowser.IsAvailable())
            {
                try
                {
                    // The normalised AbsoluteUri is opened, not the raw string.
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
                    opened = true;
                }
                catch (Exception) { opened = false; }
            }

            // A link notice is posted when there is no default browser or when the start threw.
            if (!opened)
                Post(MiniJson.Serialize(new { @event = "revit.link", data = RevitChip.LinkNotice(uri.AbsoluteUri) }));
        }

        static object ChipData(RevitChip c)
        {
            return c == null ? null : new
            {
                kind = c.Kind, tone = c.Tone, text = c.Text, tooltip = c.Tooltip,
                actionId = c.ActionId, actionLabel = c.ActionLabel,
            };
        }

        void PostChip(RevitChip chip)
        {
            Post(MiniJson.Serialize(new { @event = "revit.chip", data = ChipData(chip) }));
        }

        sealed class RevitActPayload { public string Id { get; set; } }

        void Reply(string id, object data)
        {
            Post(MiniJson.Serialize(new { id, ok = true, data, error = (string)null, diagnostics = (string)null }));
        }

        /// <summary>
        /// A pane's message reaches the panel only while that pane's run is still the current
        /// one; <see cref="DropPane"/> starts a new run.
        /// </summary>
        void PostToPanel(int run, string json)
        {
            // On the UI thread the send happens at once, keeping order with other UI-thread work;
            // from other threads it is queued.
            if (Dispatcher.CheckAccess())
            {
                SendIfCurrent(run, json);
                return;
            }
            Dispatcher.BeginInvoke(new Action(() => SendIfCurrent(run, json)));
        }

        void SendIfCurrent(int run, string json)
        {
            // Stale runs are dropped silently; a run that is one behind is as stale as one that is
            // many behind.
            if (run != _paneRun) return;   // that pane is gone
            SendToPanel(json);
        }

        void SendToPanel(string json)
        {
            try
            {
                // A live panel frame takes the message; otherwise it goes to the top-level page.
                if (_panelFrame != null) { _panelFrame.PostWebMessageAsString(json); return; }
                _web.CoreWebView2?.PostWebMessageAsString(json);
            }
            catch (Exception e) { VsLog.Exception("MainWindow.SendToPanel", e); }
        }

        void Post(string json)
        {
            if (Dispatcher.CheckAccess())
            {
                _web.CoreWebView2?.PostWebMessageAsJson(json);
                return;
            }
            Dispatcher.BeginInvoke(new Action(() => _web.CoreWebView2?.PostWebMessageAsJson(json)));
        }
    }
}
