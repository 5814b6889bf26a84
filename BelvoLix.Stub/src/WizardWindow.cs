/*
 * Runs a page-by-page installer wizard over one shared SetupState. The constructor builds the
 * ordered page list from the manifest. Show switches the visible panel, header text and buttons
 * for the current index, and Next/Back move that index, skipping Tasks when there are no optional
 * desktop shortcuts. Page handlers write the user's choices (directory, component names, desktop
 * indices) back into SetupState, which StartInstall turns into a request for InstallEngine on a
 * worker thread; the engine's result then fills the Finish page. ExitCode starts at 2 and becomes
 * 0 on success or 3 on failure, while _installing, _finished and _closingConfirmed decide whether
 * OnClosing asks before closing.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BelvoLix.Core.Model;
using BelvoLix.Core.Packaging;
using BelvoLix.Core.Runtime;
using static BelvoLix.Stub.Strings;

namespace BelvoLix.Stub
{
    /// <summary>
    /// Inno Setup style: "Welcome-License-Directory-Components-Tasks-Ready-Installing-Finish", with one change:
    /// the Tasks page is always in the list, and Next/Back skip it when there are no optional desktop shortcuts.
    /// Cancel and closing the window (X) both ask for confirmation; during install a confirmed cancel
    /// only stops the engine, and the window closes once it has stopped.
    /// </summary>
    public partial class WizardWindow : Window
    {
        /// <summary>
        /// Navigation follows positions in _pages, not these enum values; the enum only picks which
        /// panel, header and buttons Show displays.
        /// </summary>
        private enum Page { Welcome, License, Directory, Components, Tasks, Ready, Installing, Finish }

        /// <summary>
        /// Combined and passed to Ui.Box by the OnError handler in StartInstall; the ID values are
        /// matched against what Ui.Box returns.
        /// </summary>
        private const uint MB_ABORTRETRYIGNORE = 0x02, MB_ICONERROR = 0x10;
        private const int IDABORT = 3, IDRETRY = 4, IDIGNORE = 5;

        private readonly SetupState _s;
        /// <summary>
        /// Holds only the pages present for this manifest. It always starts with Welcome and always
        /// ends with Tasks, Ready, Installing, Finish, so _index + 1 from any earlier page stays in
        /// range.
        /// </summary>
        private readonly List<Page> _pages = [];
        private int _index;
        /// <summary>
        /// _installing is true only while the engine runs. _finished is set after a successful
        /// install, and _closingConfirmed after a confirmed cancel or a failed install; either one
        /// lets OnClosing close without asking.
        /// </summary>
        private bool _installing, _finished, _closingConfirmed;
        private CancellationTokenSource? _cts;
        private InstallResult? _result;
        /// <summary>
        /// Pairs each Finish checkbox with the run it stands for, so Finish can launch just the
        /// checked ones; BuildFinish rebuilds it.
        /// </summary>
        private readonly List<(CheckBox box, ResolvedRun run)> _finishRuns = [];

        /// <summary>
        /// Stays 2 unless StartInstall sets 0 (success) or 3 (failure), so a window closed any
        /// other way reports the cancelled code.
        /// </summary>
        public int ExitCode { get; private set; } = 2;

        public WizardWindow(SetupState s)
        {
            _s = s;
            InitializeComponent();

            var m = s.Manifest;
            Title = T("Title", m.AppName);
            if (s.Icon != null)
            {
                Icon = s.Icon;
                SideIcon.Source = s.Icon;
                HeaderIcon.Source = s.Icon;
            }
            SideName.Text = m.AppName;
            SideVersion.Text = m.AppVersion;

            BackButton.Content = T("Back");
            CancelButton.Content = T("Cancel");
            BrowseButton.Content = T("Browse");

            WelcomeTitle.Text = T("WelcomeTitle", m.AppName);
            WelcomeText.Text = T("WelcomeText", m.AppName, m.AppVersion);
            // The upgrade notice appears only when an existing installation was found; a missing
            // version shows as "?".
            UpgradeBox.Visibility = s.Existing != null ? Visibility.Visible : Visibility.Collapsed;
            if (s.Existing != null)
                UpgradeText.Text = T("WelcomeUpgrade", string.IsNullOrEmpty(s.Existing.Version) ? "?" : s.Existing.Version);

            // License is added only for non-blank licence text, Directory only when AllowChangeDir
            // is set, and Components only when the manifest has at least one. Tasks is always
            // added and is skipped during navigation instead.
            _pages.Add(Page.Welcome);
            if (!string.IsNullOrWhiteSpace(m.LicenseText))
            {
                _pages.Add(Page.License);
                LoadLicense();
            }
            if (m.AllowChangeDir)
                _pages.Add(Page.Directory);
            if (m.Components.Count > 0)
            {
                _pages.Add(Page.Components);
                BuildComponents();
            }
            _pages.Add(Page.Tasks);
            _pages.Add(Page.Ready);
            _pages.Add(Page.Installing);
            _pages.Add(Page.Finish);

            LicensePrompt.Text = T("LicensePrompt");
            AcceptRadio.Content = T("Accept");
            DeclineRadio.Content = T("Decline");
            DirText.Text = T("DirText", m.AppName);
            // This assignment fires DirChanged while the window is not yet loaded; DirChanged's
            // IsLoaded check keeps UpdateSpace from running this early.
            DirBox.Text = s.InstallDir;
            CompText.Text = T("CompText");
            TasksText.Text = T("TasksText", m.AppName);
            TasksGroup.Text = T("DesktopGroup");
            ReadyText.Text = T("ReadyText");

            // The first page waits for Loaded, so the focus calls in Show act on a window that is
            // already displayed.
            Loaded += (_, _) => { Ui.Owner = this; Show(0); };
        }

        private Page Current => _pages[_index];

        private void Show(int index)
        {
            _index = index;
            var p = Current;
            var m = _s.Manifest;

            // Welcome and Finish use the side-banner layout; every other page uses the header
            // layout with HeaderTitle/HeaderSub.
            bool wizard = p is Page.Welcome or Page.Finish;
            SideLayout.Visibility = wizard ? Visibility.Visible : Visibility.Collapsed;
            InnerLayout.Visibility = wizard ? Visibility.Collapsed : Visibility.Visible;

            WelcomePage.Visibility = Vis(p == Page.Welcome);
            FinishPage.Visibility = Vis(p == Page.Finish);
            LicensePage.Visibility = Vis(p == Page.License);
            DirPage.Visibility = Vis(p == Page.Directory);
            ComponentsPage.Visibility = Vis(p == Page.Components);
            TasksPage.Visibility = Vis(p == Page.Tasks);
            ReadyPage.Visibility = Vis(p == Page.Ready);
            InstallingPage.Visibility = Vis(p == Page.Installing);

            (string title, string sub) = p switch
            {
                Page.License    => (T("LicenseTitle"), T("LicenseSub")),
                Page.Directory  => (T("DirTitle"), T("DirSub", m.AppName)),
                Page.Components => (T("CompTitle"), T("CompSub")),
                Page.Tasks      => (T("TasksTitle"), T("TasksSub")),
                Page.Ready      => (T("ReadyTitle"), T("ReadySub", m.AppName)),
                Page.Installing => (T("InstTitle"), T("InstSub", m.AppName)),
                _               => ("", "")
            };
            HeaderTitle.Text = title;
            HeaderSub.Text = sub;

            // Back is hidden on the first page, during installation and at Finish. Cancel stays
            // enabled while installing, so the user can still ask OnClosing to stop the engine.
            BackButton.Visibility = Vis(p is not (Page.Welcome or Page.Installing or Page.Finish));
            CancelButton.Visibility = Vis(p != Page.Finish);
            CancelButton.IsEnabled = p != Page.Installing || !_finished;

            NextButton.Content = p switch
            {
                Page.Ready  => T("Install"),
                Page.Finish => T("Finish"),
                _           => T("Next")
            };
            NextButton.Visibility = Vis(p != Page.Installing);
            // DeclineRadio starts checked in the XAML, so on the License page Next starts disabled
            // until Accept is chosen.
            NextButton.IsEnabled = p != Page.License || AcceptRadio.IsChecked == true;

            // Each visit refreshes its page from the current state: space figures are recomputed,
            // Tasks checkboxes are rebuilt, the summary is regenerated and Finish is built from
            // _result.
            switch (p)
            {
                case Page.Directory:
                    UpdateSpace();
                    DirBox.Focus();
                    DirBox.SelectAll();
                    break;
                case Page.Components:
                    UpdateCompSpace();
                    break;
                case Page.Tasks:
                    BuildTasks();
                    break;
                case Page.Ready:
                    ReadySummary.Text = Summary();
                    break;
                case Page.Finish:
                    BuildFinish();
                    break;
            }
            // The Directory page keeps focus in DirBox with its text selected; every other page
            // focuses Next.
            if (NextButton.IsVisible && p != Page.Directory)
                NextButton.Focus();
        }

        private static Visibility Vis(bool b) => b ? Visibility.Visible : Visibility.Collapsed;

        private void NextClick(object sender, RoutedEventArgs e)
        {
            switch (Current)
            {
                // A failed validation shares the return below and stays on the page. Ready starts
                // the install and Finish closes the window, so neither of them advances the index.
                case Page.Directory when !ValidateDir():
                case Page.Components when !ValidateComponents():
                    return;
                case Page.Ready:
                    StartInstall();
                    return;
                case Page.Finish:
                    Finish();
                    return;
            }
            // Example: pages Welcome, Directory, Tasks, Ready, …; from Directory (index 1), next
            // is 2 (Tasks), and with no optional desktop shortcuts it becomes 3 (Ready).
            int next = _index + 1;
            if (_pages[next] == Page.Tasks && !_s.OptionalDesktop().Any())
                next++;
            Show(next);
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            int prev = _index - 1;
            // Mirrors the skip in NextClick: from Ready at index 3 with Tasks at 2 and nothing
            // optional, prev becomes 1.
            if (prev > 0 && _pages[prev] == Page.Tasks && !_s.OptionalDesktop().Any())
                prev--;
            if (prev >= 0)
                Show(prev);
        }

        /// <summary>The global Cancel button. The confirmation happens in OnClosing.</summary>
        private void CancelClick(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Lets Finish and the post-failure Close in StartInstall through without another
            // prompt.
            if (_finished || _closingConfirmed)
                return;

            if (_installing)
            {
                // During install (before Finish): a confirmed cancel only signals the engine; once it has
                // stopped, the installation is reported as cancelled (exit code 2) and the window closes.
                if (Ui.YesNo(T("CancelAsk"), false))
                    _cts?.Cancel();
                // The window stays open even after a confirmed cancel; StartInstall closes it once
                // the engine has returned.
                e.Cancel = true;
                return;
            }

            // Before install: closing via the X also wants a confirmation, otherwise a half-finished wizard
            // just disappears; and it is the same code 2 as "Cancelled".
            if (!Ui.YesNo(T("CancelAsk"), false))
            {
                e.Cancel = true;
                return;
            }
            _closingConfirmed = true;
            ExitCode = 2;
        }

        // ---------- License

        private void LoadLicense()
        {
            var m = _s.Manifest;
            try
            {
                // Only RTF licences go through the try block; plain licences and any failed RTF
                // load end up at the plain-text document below.
                if (m.LicenseIsRtf)
                {
                    var range = new TextRange(LicenseBox.Document.ContentStart, LicenseBox.Document.ContentEnd);
                    // Latin1 turns each character 0–255 into exactly one byte for the RTF reader.
                    using var ms = new MemoryStream(Encoding.Latin1.GetBytes(m.LicenseText));
                    range.Load(ms, DataFormats.Rtf);
                    return;
                }
            }
            catch { /* falls through to the plain text */ }
            LicenseBox.Document = new FlowDocument(new Paragraph(new Run(LocalText.Pick(m.LicenseText, Lang))));
        }

        private void LicenseChoice(object sender, RoutedEventArgs e)
        {
            // Can fire while InitializeComponent is still loading the XAML (DeclineRadio starts
            // checked), when NextButton may be null and _pages is still empty.
            if (NextButton != null && _pages.Count > 0 && Current == Page.License)
                NextButton.IsEnabled = AcceptRadio.IsChecked == true;
        }

        // ---------- Directory

        private void BrowseClick(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = T("PickFolder") };
            string current = DirBox.Text.Trim();
            // Start from the currently typed folder (walking up until one exists).
            string start = current;
            // Example: "D:\Apps\Tool" where only D:\ exists steps to "D:\Apps", then "D:\"; at a
            // root GetDirectoryName returns null, so start becomes empty and the loop ends.
            while (start.Length > 0 && !Directory.Exists(start))
                start = Path.GetDirectoryName(start) ?? "";
            if (start.Length > 0)
                dlg.InitialDirectory = start;
            if (dlg.ShowDialog(this) != true)
                return;

            // OpenFolderDialog hands back only the picked folder (picking Documents for "Documents\Jaltevex" gives
            // the Documents folder, not Documents\Jaltevex): keep the new base but preserve the leaf folder.
            string leaf = Path.GetFileName(current.TrimEnd('\\'));
            string chosen = dlg.FolderName;
            DirBox.Text = !string.IsNullOrEmpty(leaf) &&
                          !chosen.TrimEnd('\\').EndsWith("\\" + leaf, StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(chosen, leaf)
                : chosen;
        }

        private void DirChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded)
                UpdateSpace();
        }

        private void UpdateSpace()
        {
            // A "?" is shown when the free space cannot be found.
            SpaceText.Text = T("Space", SetupCompiler.Fmt(_s.RequiredBytes),
                FreeSpace(DirBox.Text) is { } f ? SetupCompiler.Fmt(f) : "?");
        }

        private static long? FreeSpace(string path)
        {
            try
            {
                string? root = Path.GetPathRoot(path.Trim());
                // A path without a root gives null, and any failure to read the drive also gives
                // null instead of an exception.
                return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
            }
            catch { return null; }
        }

        /// <summary>Is the directory available? Syntax, existing folder, enough space (warning). True if OK.</summary>
        private bool ValidateDir()
        {
            // Quotes around a pasted path are stripped before checking.
            string path = DirBox.Text.Trim().Trim('"');
            if (path.Length == 0)
            {
                Ui.Error(T("DirEmpty"));
                return false;
            }

            string full;
            try
            {
                // path[2..] skips the first two characters, such as the "C:" of a drive path, so
                // that drive colon is not rejected; every failed rule throws so all forms share
                // the one DirInvalid message.
                if (!Path.IsPathFullyQualified(path)
                    || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0
                    || path[2..].IndexOfAny(['*', '?', '<', '>', '|', ':', '"']) >= 0)
                    throw new ArgumentException();
                full = Path.GetFullPath(path).TrimEnd('\\');
                // Example: "C:\" trims to "C:" (length 2) and is refused as a target; "C:\A"
                // (length 4) passes.
                if (full.Length <= 3) // C:\ and similar root specs
                    throw new ArgumentException();
            }
            catch
            {
                Ui.Error(T("DirInvalid", path));
                return false;
            }

            // Reinstalling over the existing installation in the same directory is the normal case: no warning.
            // Only an occupied unrelated folder asks.
            bool sameAsExisting = _s.Existing != null &&
                                  string.Equals(_s.Existing.InstallDir, full, StringComparison.OrdinalIgnoreCase);
            // An interrupted/failed attempt into this folder still counts as "reinstalling there".
            bool retryOwn = File.Exists(InstallLog.PathIn(full));
            // Asks only for a non-empty folder that is neither the existing install nor holds an
            // install log from an earlier attempt; answering No keeps the user on the page.
            if (!sameAsExisting && Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any()
                && !retryOwn && !Ui.YesNo(T("DirExists", full), false))
                return false;

            // Low space is only a warning and Yes continues; when free space is unknown no check
            // is made.
            if (FreeSpace(full) is { } free && free < _s.RequiredBytes
                && !Ui.YesNo(T("DiskLow", SetupCompiler.Fmt(_s.RequiredBytes)), false))
                return false;

            // The normalised path goes into both the state and the box; setting the box runs
            // DirChanged and so refreshes the space text.
            _s.InstallDir = full;
            DirBox.Text = full;
            return true;
        }

        // ---------- Components

        private void BuildComponents()
        {
            // Runs once from the constructor; the initial ticks come from _s.Components, and Fixed
            // components are disabled so the user cannot untick them.
            foreach (var c in _s.Manifest.Components)
            {
                string label = string.IsNullOrWhiteSpace(c.Description) ? c.Name : LocalText.Pick(c.Description, Lang);
                var box = new CheckBox
                {
                    Content = c.Fixed ? label + "  " + T("Required") : label,
                    IsChecked = _s.Components.Contains(c.Name),
                    IsEnabled = !c.Fixed,
                    Tag = c.Name,
                    Margin = new Thickness(0, 5, 0, 5),
                };
                // Handlers are attached after IsChecked is set in the initializer, so the initial
                // state does not re-add names; afterwards each toggle edits _s.Components
                // directly.
                box.Checked += (_, _) => { _s.Components.Add(c.Name); UpdateCompSpace(); };
                box.Unchecked += (_, _) => { _s.Components.Remove(c.Name); UpdateCompSpace(); };
                CompList.Children.Add(box);
            }
        }

        private void UpdateCompSpace()
        {
            // Uses _s.InstallDir rather than DirBox because the directory was already validated,
            // or is still the default when there is no Directory page.
            CompSpace.Text = T("Space", SetupCompiler.Fmt(_s.RequiredBytes), FreeSpace(_s.InstallDir) is { } f ? SetupCompiler.Fmt(f) : "?");
        }

        private bool ValidateComponents()
        {
            // When the manifest offers components, at least one must be selected.
            if (_s.Manifest.Components.Count > 0 && _s.Components.Count == 0)
            {
                Ui.Error(T("CompNone"));
                return false;
            }
            return true;
        }

        // ---------- Tasks

        private void BuildTasks()
        {
            // Rebuilt on every visit so the boxes reflect _s.Desktop; i is the OptionalDesktop
            // index stored in that set.
            TasksList.Children.Clear();
            foreach (var (i, d) in _s.OptionalDesktop())
            {
                var box = new CheckBox
                {
                    Content = T("DesktopTask", LocalText.Pick(d.Name, Lang)),
                    IsChecked = _s.Desktop.Contains(i),
                };
                box.Checked += (_, _) => _s.Desktop.Add(i);
                box.Unchecked += (_, _) => _s.Desktop.Remove(i);
                TasksList.Children.Add(box);
            }
        }

        // ---------- Ready

        private string Summary()
        {
            var m = _s.Manifest;
            var sb = new StringBuilder();
            // Each heading is followed by its value indented six spaces and a blank line.
            sb.AppendLine(T("SumDir")).AppendLine("      " + _s.InstallDir).AppendLine();
            sb.AppendLine(T("SumMode")).AppendLine("      " + T(_s.PerMachine ? "ModeAll" : "ModeUser")).AppendLine();
            // The group name is listed only when a Start-menu shortcut or an uninstall shortcut
            // will be created.
            if (m.Shortcuts.Any(x => x.StartMenu) || m.UninstallShortcut)
                sb.AppendLine(T("SumGroup")).AppendLine("      " + m.GroupName).AppendLine();
            if (m.Components.Count > 0)
            {
                sb.AppendLine(T("SumComp"));
                foreach (var c in m.Components.Where(c => _s.Components.Contains(c.Name)))
                    sb.AppendLine("      " + (string.IsNullOrWhiteSpace(c.Description) ? c.Name : LocalText.Pick(c.Description, Lang)));
                sb.AppendLine();
            }
            // Only the desktop tasks the user ticked are listed; TrimEnd below drops the trailing
            // newlines.
            var tasks = _s.OptionalDesktop().Where(x => _s.Desktop.Contains(x.index)).ToList();
            if (tasks.Count > 0)
            {
                sb.AppendLine(T("SumTasks"));
                foreach (var (_, d) in tasks)
                    sb.AppendLine("      " + T("DesktopTask", LocalText.Pick(d.Name, Lang)));
            }
            return sb.ToString().TrimEnd();
        }

        // ---------- Installing

        private async void StartInstall()
        {
            // If CloseApps returns false, nothing starts and the wizard stays on Ready.
            if (_s.Manifest.CloseRunningApps && !SetupFlow.CloseApps(_s.InstallDir, true))
                return;

            Show(_pages.IndexOf(Page.Installing));
            _installing = true;
            _cts = new CancellationTokenSource();

            // Progress is created on the UI thread, so this callback runs there and may touch the
            // controls; InstBar's range is 0 to 1 in the XAML, matching Fraction.
            var progress = new Progress<InstallProgress>(p =>
            {
                InstStatus.Text = T(p.Status, p.Detail != null ? Path.GetFileName(p.Detail) : "");
                InstDetail.Text = p.Detail ?? "";
                InstBar.Value = p.Fraction;
            });

            // Any Ui.Box answer other than Retry or Ignore becomes Abort.
            var engine = new InstallEngine
            {
                Progress = progress,
                OnError = (path, ex) => Ui.Box(T("FileError", path, ex.Message),
                    MB_ABORTRETRYIGNORE | MB_ICONERROR, IDABORT) switch
                { IDRETRY => ErrorAction.Retry, IDIGNORE => ErrorAction.Ignore, _ => ErrorAction.Abort },
            };
            var request = _s.ToRequest();
            StubLog.Write("instalando em " + request.InstallDir);

            Exception? error = null;
            try
            {
                // The engine runs on a worker thread, and the await resumes on the UI thread.
                _result = await Task.Run(() => engine.Run(request, _cts.Token));
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // Cleared before any dialog or Close, so OnClosing no longer treats the install as
            // running.
            _installing = false;

            if (error != null)
            {
                StubLog.Write("falhou: " + error);
                // Counts as cancelled only when the token was actually cancelled; an abort chosen
                // in the file-error box without a cancel falls to exit code 3.
                if ((error is OperationCanceledException or InstallAbortedException) && _cts.IsCancellationRequested)
                {
                    Ui.Info(T("Cancelled"));
                    ExitCode = 2;
                }
                else
                {
                    // Cancel -> 2; other errors, e.g. a deliberate Abort from the FileError box -> 3.
                    Ui.Error(T("Failed", error.Message));
                    ExitCode = 3;
                }
                // Marked confirmed so OnClosing lets this Close through without asking.
                _closingConfirmed = true;
                Close();
                return;
            }

            ExitCode = 0;
            // _finished lets the later Close from Finish pass OnClosing without a prompt.
            _finished = true;
            Show(_pages.IndexOf(Page.Finish));
        }

        // ---------- Finish

        private void BuildFinish()
        {
            var m = _s.Manifest;
            FinishTitle.Text = T("FinishTitle", m.AppName);
            FinishText.Text = T("FinishText", m.AppName);

            FinishRuns.Children.Clear();
            _finishRuns.Clear();
            // MainExe is expanded to a full path so it can be compared with each run's File; an
            // empty string matches none.
            string mainFull = string.IsNullOrWhiteSpace(m.MainExe)
                ? ""
                : new ConstantResolver(_s.InstallDir, _s.PerMachine, m.GroupName, null).ExpandPath(m.MainExe);
            // With no _result, no run checkboxes are built. A run's caption is its Description, or
            // otherwise the app name for the main executable and the file name without extension
            // for anything else.
            foreach (var r in _result?.PostInstall ?? [])
            {
                string caption = r.Description.Length > 0 ? r.Description
                    : T("Launch", string.Equals(r.File, mainFull, StringComparison.OrdinalIgnoreCase)
                        ? m.AppName : Path.GetFileNameWithoutExtension(r.File));
                // Every post-install run starts out ticked.
                var box = new CheckBox { Content = caption, IsChecked = true };
                FinishRuns.Children.Add(box);
                _finishRuns.Add((box, r));
            }
        }

        private void Finish()
        {
            // Only the runs whose boxes are still ticked are passed on, together with _s.Cmd.
            SetupFlow.LaunchPostInstall(_finishRuns.Where(x => x.box.IsChecked == true).Select(x => x.run), _s.Cmd);
            Close(); // OnClosing lets it through: _finished
        }
    }
}
