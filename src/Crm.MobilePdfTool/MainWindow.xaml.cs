/*
 * Main window of a desktop PDF tool with three jobs: interleave a front-side and a back-side scan
 * into one recto-verso PDF, merge a user-ordered list of PDFs with optional protection and
 * signing, and manage licensing and updates. File pickers and drag-and-drop build PdfFileItem
 * entries, whose page counts are read up front. Each PDF job runs through RunOperationAsync, which
 * first requires an active licence, then runs the service call off the UI thread behind a busy
 * overlay. The update banner follows SoftwareUpdateService state through a timer and StateChanged
 * events. Every label built in code is redrawn when UiLanguage raises Changed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Crm.MobilePdfTool.Models;
using Crm.MobilePdfTool.Services;
using Microsoft.Win32;
using System.Windows.Threading;
using Velrilor.Licensing;

namespace Crm.MobilePdfTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Last entitlement shown, or null when none; RefreshLanguage reuses it to redraw the licence
    /// labels in a new language without another licence call.
    /// </summary>
    private LicenseEntitlement? _lastEntitlement;

    /// <summary>
    /// Null clears all three labels to their "not activated" texts. The expiry date is shown in
    /// local time as day/month/year, or "None" when there is no entitlement or no ValidUntil.
    /// </summary>
    private void UpdateLicenseDisplay(LicenseEntitlement? entitlement)
    {
        _lastEntitlement = entitlement;
        LicenseCompanyText.Text = entitlement?.CompanyName ?? UiLanguage.Text("Licence non activée");
        LicenseHolderText.Text = entitlement?.HolderName ?? UiLanguage.Text("Activate in Settings");
        LicenseDateText.Text = UiLanguage.Format("Subscription Until {0}", entitlement?.ValidUntil?.ToLocalTime().ToString("dd/MM/yyyy") ?? UiLanguage.Text("None"));
    }

    /// <summary>
    /// Builds the settings dialog in code: a language picker, a status line, and one button per
    /// licence or install action, all sharing one cancellation source and one button list. The
    /// dialog is modal, so the method returns only after it closes.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs args)
    {
        var panel = new StackPanel { Margin = new Thickness(24) };
        var status = new TextBlock { Text = UiLanguage.Text("PDF Studio · USD 9 / year · Five computers\nActivate through your VELRILOR customer account. Internet is required before processing. Documents and PDF passwords remain local."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,18) };
        panel.Children.Add(status);
        var window = new Window { Owner = this, Title = UiLanguage.Text("Settings — PDF Studio"), Icon = Icon, Width = 500, Height = 610, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White, Content = panel };
        var languageLabel = new TextBlock { Text = UiLanguage.Text("Language"), Margin = new Thickness(0,0,0,6) };
        // The selected index is mapped into UiLanguage.Codes by position, so these four display
        // names must stay in the same order as Codes. A current language missing from Codes gives
        // index -1, which leaves nothing selected.
        var languageChoice = new ComboBox { ItemsSource = new[] { "English", "Français", "Español", "Português" }, SelectedIndex = Array.IndexOf(UiLanguage.Codes, UiLanguage.Current), Margin = new Thickness(0,0,0,18), Padding = new Thickness(8) };
        panel.Children.Insert(0,languageLabel);
        panel.Children.Insert(1,languageChoice);
        languageChoice.SelectionChanged += (_,_) => {
            // Ignores a cleared selection and a re-selection of the active language. If Select
            // throws, the error goes to the status line and the picker moves back to the language
            // still in effect.
            if(languageChoice.SelectedIndex<0 || UiLanguage.Codes[languageChoice.SelectedIndex]==UiLanguage.Current) return;
            try { UiLanguage.Select(UiLanguage.Codes[languageChoice.SelectedIndex]); }
            catch(Exception ex) { status.Text=ex.Message; languageChoice.SelectedIndex=Array.IndexOf(UiLanguage.Codes,UiLanguage.Current); }
        };
        // Closing the dialog cancels this token, which stops a pending browser activation or
        // installer download. The using disposes it only after ShowDialog returns, once no action
        // can still use it.
        using var cancellation = new CancellationTokenSource();
        window.Closed += (_, _) => cancellation.Cancel();
        var actions = new List<Button>();
        // Each button keeps its untranslated text in Tag so refreshSettings can translate it again
        // later. While an action runs, every button in the list is disabled so two actions cannot
        // overlap.
        void Add(string text, Func<Task> action)
        {
            var button = new Button { Content = UiLanguage.Text(text), Tag = text, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14,8,14,8), Margin = new Thickness(0,0,0,10) };
            button.Click += async (_, _) =>
            {
                foreach (var item in actions) item.IsEnabled = false;
                try { await action(); }
                catch (OperationCanceledException) { status.Text = UiLanguage.Text("Activation cancelled."); }
                catch (Exception ex) { status.Text = ex.Message; }
                finally { foreach (var item in actions) item.IsEnabled = true; }
            };
            actions.Add(button);
            panel.Children.Add(button);
        }
        Add("Buy PDF Studio — USD 9/year", () => { Process.Start(new ProcessStartInfo("https://pdf.vendor.example/#pricing") { UseShellExecute = true }); return Task.CompletedTask; });
        // Activation finishes after approval in the browser. The returned entitlement updates the
        // main window's licence labels right away.
        Add("Activate this computer", async () => {
            status.Text = UiLanguage.Text("Approve this computer in the VELRILOR account page opened in your browser…");
            var entitlement = await _licensing.ActivateInBrowserAsync(cancellation.Token);
            UpdateLicenseDisplay(entitlement);
            status.Text = UiLanguage.Text("This computer is activated.");
        });
        // Passes a null first argument and the dialog token, then shows the entitlement it gets
        // back.
        Add("Check licence", async () => { var entitlement = await _licensing.RequireActiveAsync(null, cancellation.Token); UpdateLicenseDisplay(entitlement); status.Text = UiLanguage.Text("Licence verified."); });
        // Nothing is released unless the user answers Yes. After deactivation the labels are reset
        // by passing null.
        Add("Deactivate this computer", async () => { if (MessageBox.Show(window, UiLanguage.Text("Release this computer's licence slot?"), UiLanguage.Text("Deactivate"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { await _licensing.DeactivateAsync(cancellation.Token); UpdateLicenseDisplay(null); status.Text = UiLanguage.Text("Computer deactivated. Your PDF files are unchanged."); } });
        if (!DesktopInstallation.IsInstalled)
            Add("Install on this computer", async () =>
            {
                // Holds the downloaded installer path until it is launched. The finally block
                // deletes the file when the user declines or a step throws.
                string? installer = null;
                try
                {
                    status.Text=UiLanguage.Text("Downloading and verifying the installer…");
                    installer=await DesktopInstallation.PrepareAsync(cancellation.Token);
                    // A download that completes just as the dialog closes still stops here, before
                    // the question is asked.
                    cancellation.Token.ThrowIfCancellationRequested();
                    // The default button is No, so pressing Enter does not start installation.
                    if(MessageBox.Show(window,UiLanguage.Text("Open the verified installer? You can choose shortcuts and uninstall later from Windows Settings. Save any work before continuing."),UiLanguage.Text("Installation"),MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes)
                    {
                        DesktopInstallation.Launch(installer);
                        // Once launched, the installer owns the file, so clearing the path keeps
                        // the finally block from deleting it.
                        installer=null;
                        status.Text=UiLanguage.Text("Installer opened. Follow its steps to finish installation.");
                    }
                    else status.Text=UiLanguage.Text("Installation canceled. Portable mode is unchanged.");
                }
                finally { if(installer!=null && File.Exists(installer)) File.Delete(installer); }
            });
        else panel.Children.Add(new TextBlock{Text=UiLanguage.Text("Installed on this computer")});
        // Redraws the dialog's own texts when the language changes while it is open. The status
        // line goes back to the default text, which replaces any message shown there.
        Action refreshSettings=() => {
            languageLabel.Text=UiLanguage.Text("Language");
            window.Title=UiLanguage.Text("Settings — PDF Studio");
            foreach(var button in actions) button.Content=UiLanguage.Text((string)button.Tag!);
            status.Text=UiLanguage.Text("PDF Studio · USD 9 / year · Five computers\nActivate through your VELRILOR customer account. Internet is required before processing. Documents and PDF passwords remain local.");
        };
        // Subscribed only while the dialog is shown. The finally block unsubscribes even if
        // ShowDialog throws.
        UiLanguage.Changed+=refreshSettings;
        try { window.ShowDialog(); }
        finally { UiLanguage.Changed-=refreshSettings; }
    }
    private readonly PdfProcessingService _pdfService = new();
    /// <summary>
    /// Fires a background update check every four hours while the window is open. It is started in
    /// MainWindow_Loaded.
    /// </summary>
    private readonly DispatcherTimer _updateCheckTimer = new() { Interval = TimeSpan.FromHours(4) };
    /// <summary>
    /// Licensing client for this application. MainWindow_Closed disposes it.
    /// </summary>
    private readonly LicenseApplication _licensing = new("https://www.vendor.example", "app-pdf-studio");
    /// <summary>
    /// Ordered list of files to merge. The XAML binds to it through DataContext, and list order is
    /// merge order.
    /// </summary>
    public ObservableCollection<PdfFileItem> MergeFiles { get; } = new();

    private readonly SoftwareUpdateService _updateService;
    /// <summary>
    /// Front-side and back-side sources for the recto-verso merge. Each stays null until a file
    /// loads successfully.
    /// </summary>
    private PdfFileItem? _recto;
    private PdfFileItem? _verso;
    /// <summary>
    /// Output of the last successful operation, used by the open-folder button.
    /// </summary>
    private string? _lastOutputPath;

    /// <summary>
    /// Uses a new SoftwareUpdateService. The other constructor accepts one from the caller.
    /// </summary>
    public MainWindow() : this(new SoftwareUpdateService())
    {
    }

    public MainWindow(SoftwareUpdateService updateService)
    {
        _updateService = updateService;
        // Called before InitializeComponent, so whatever it sets up is in place when the XAML
        // loads.
        UiLanguage.ApplyResources();
        InitializeComponent();
        // Set after InitializeComponent because the control exists only from then on. It gives the
        // signature reason field a translated default.
        SignatureReason.Text=UiLanguage.Text("Validation du document");
        UiLanguage.Changed += RefreshLanguage;
        // Lets the XAML bind MergeFiles on this window.
        DataContext = this;
        BuildVersionText.Text = "Version " + _updateService.CurrentVersion;
        _updateService.StateChanged += UpdateService_StateChanged;
        // The async handler awaits each check, so a check that is still running is not awaited
        // again from this handler.
        _updateCheckTimer.Tick += async (_, _) => await CheckForUpdateAsync();
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// The timer always starts. The first update check and the licence check run at load only when
    /// the environment variable is not exactly "1".
    /// </summary>
    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        _updateCheckTimer.Start();
        if (!string.Equals(
                Environment.GetEnvironmentVariable("CRM_MOBILE_PDF_TOOL_DISABLE_AUTO_UPDATE_CHECK"),
                "1",
                StringComparison.Ordinal))
        {
            await CheckForUpdateAsync();
            // A failed licence check at startup is not shown as an error. The holder label just
            // points the user to Settings, and the other labels stay as they are.
            try
            {
                var entitlement=await _licensing.RequireActiveAsync();
                UpdateLicenseDisplay(entitlement);
            }catch(Exception) { LicenseHolderText.Text=UiLanguage.Text("Activate or check in Settings"); }
        }
    }

    /// <summary>
    /// Redraws every text that is set in code rather than bound, including the merge list items
    /// through Items.Refresh. The status line is reset to the ready message, which replaces
    /// whatever was shown there.
    /// </summary>
    private void RefreshLanguage()
    {
        RefreshUpdateBanner();
        UpdateRectoVersoState();
        if(_recto!=null)RectoFileDetails.Text=_recto.Details;
        if(_verso!=null)VersoFileDetails.Text=_verso.Details;
        MergeFilesList.Items.Refresh();
        SetStatus(UiLanguage.Text("Prêt — vos fichiers restent sur cet ordinateur."));
        UpdateLicenseDisplay(_lastEntitlement);
    }

    /// <summary>
    /// UiLanguage.Changed is static and would otherwise keep this closed window alive and keep
    /// calling into it. The timer and update events are released for the same reason.
    /// </summary>
    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        UiLanguage.Changed-=RefreshLanguage;
        _updateCheckTimer.Stop();
        _updateService.StateChanged -= UpdateService_StateChanged;
        _licensing.Dispose();
    }

    /// <summary>
    /// Checks for an update, shows the result, and starts downloading right away when one is
    /// available.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        await _updateService.CheckForUpdatesAsync();
        RefreshUpdateBanner();

        if (_updateService.State.Status == SoftwareUpdateStatus.Available)
        {
            // Yields at background priority so the "available" banner can render before the
            // download begins.
            await Dispatcher.Yield(DispatcherPriority.Background);
            await _updateService.DownloadUpdateAsync();
        }
    }

    /// <summary>
    /// Queued onto the window's dispatcher, so the banner controls are updated from the UI thread
    /// whatever thread raises StateChanged.
    /// </summary>
    private void UpdateService_StateChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Action(RefreshUpdateBanner));

    /// <summary>
    /// Maps the update state onto the banner. A hidden state collapses it and disables the button.
    /// Statuses other than the four handled ones leave the banner visible with its previous texts.
    /// </summary>
    private void RefreshUpdateBanner()
    {
        var state = _updateService.State;
        if (!state.IsVisible)
        {
            UpdateBannerBorder.Visibility = Visibility.Collapsed;
            UpdateBannerActionButton.IsEnabled = false;
            return;
        }

        UpdateBannerBorder.Visibility = Visibility.Visible;
        // The version label falls back to a generic "New version" when the manifest is missing or
        // has a blank version.
        var version = string.IsNullOrWhiteSpace(state.Manifest?.Version)
            ? UiLanguage.Text("New version")
            : UiLanguage.Format("Version {0}", state.Manifest.Version);
        switch (state.Status)
        {
            case SoftwareUpdateStatus.Available:
                UpdateBannerTitleText.Text = UiLanguage.Text("Mise à jour disponible");
                UpdateBannerStatusText.Text = UiLanguage.Format("UpdateAvailableBody", version);
                // No action is offered while Available, because CheckForUpdateAsync starts the
                // download by itself.
                UpdateBannerActionButton.Content = UiLanguage.Text("Préparation du téléchargement…");
                UpdateBannerActionButton.IsEnabled = false;
                break;
            case SoftwareUpdateStatus.Downloading:
                UpdateBannerTitleText.Text = UiLanguage.Text("Téléchargement de la mise à jour");
                UpdateBannerStatusText.Text = UiLanguage.Format("UpdateDownloadingBody", version, state.DownloadProgressPercent);
                UpdateBannerActionButton.Content = $"{state.DownloadProgressPercent} %";
                UpdateBannerActionButton.IsEnabled = false;
                break;
            case SoftwareUpdateStatus.ReadyToApply:
                UpdateBannerTitleText.Text = UiLanguage.Text("Mise à jour prête");
                UpdateBannerStatusText.Text = UiLanguage.Format("UpdateReadyBody", version);
                UpdateBannerActionButton.Content = UiLanguage.Text("Remplacer et redémarrer");
                UpdateBannerActionButton.IsEnabled = true;
                break;
            case SoftwareUpdateStatus.Error:
                UpdateBannerTitleText.Text = UiLanguage.Text("Mise à jour indisponible");
                UpdateBannerStatusText.Text = string.IsNullOrWhiteSpace(state.ErrorMessage)
                    ? UiLanguage.Text("La vérification ou le téléchargement a échoué.")
                    : state.ErrorMessage;
                // No manifest means the check itself failed, so the button offers a new check.
                // Otherwise the download failed, so it offers a retry; the click handler follows
                // the same split.
                UpdateBannerActionButton.Content = state.Manifest is null
                    ? UiLanguage.Text("Revérifier")
                    : UiLanguage.Text("Réessayer");
                UpdateBannerActionButton.IsEnabled = true;
                break;
        }
    }

    /// <summary>
    /// The order matters. An Error with no manifest re-checks, while an Error with a manifest or an
    /// Available state re-downloads. ReadyToApply closes the window only when launching the
    /// prepared update returns true.
    /// </summary>
    private async void UpdateBannerActionButton_Click(object sender, RoutedEventArgs e)
    {
        var state = _updateService.State;
        if (state.Status == SoftwareUpdateStatus.Error && state.Manifest is null)
        {
            await CheckForUpdateAsync();
            return;
        }

        if (state.Status is SoftwareUpdateStatus.Available or SoftwareUpdateStatus.Error)
        {
            await _updateService.DownloadUpdateAsync();
            return;
        }

        if (state.Status == SoftwareUpdateStatus.ReadyToApply && await _updateService.LaunchPreparedUpdateAsync())
            Close();
    }

    /// <summary>
    /// A manual check started by clicking the version text. A None status afterwards is reported as
    /// up to date, and any other status as check complete.
    /// </summary>
    private async void BuildVersionText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        SetStatus(UiLanguage.Text("Vérification de la version en ligne…"));
        await CheckForUpdateAsync();
        SetStatus(_updateService.State.Status == SoftwareUpdateStatus.None ? UiLanguage.Text("Cette version est à jour.") : UiLanguage.Text("Vérification de version terminée."));
    }

    private void BrowseRecto_Click(object sender, RoutedEventArgs e)
    {
        var path = SelectSinglePdf();
        if (path is not null)
            SetRectoVersoFile(true, path);
    }

    private void BrowseVerso_Click(object sender, RoutedEventArgs e)
    {
        var path = SelectSinglePdf();
        if (path is not null)
            SetRectoVersoFile(false, path);
    }

    /// <summary>
    /// The drop target's Tag picks the side: exactly "Recto" means front side, and any other or
    /// missing tag means back side. Only the first valid PDF in the drop is used.
    /// </summary>
    private void RectoVersoDropZone_Drop(object sender, DragEventArgs e)
    {
        var path = GetDroppedPdfPaths(e).FirstOrDefault();
        if (path is null)
        {
            ShowError(UiLanguage.Text("Déposez un fichier avec l'extension .pdf."));
            return;
        }
        var isRecto = string.Equals((sender as FrameworkElement)?.Tag as string, "Recto", StringComparison.Ordinal);
        SetRectoVersoFile(isRecto, path);
    }

    /// <summary>
    /// Shared by both drop zones. The cursor offers Copy only when the drag holds at least one
    /// existing .pdf file.
    /// </summary>
    private void PdfDropZone_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = GetDroppedPdfPaths(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Reading the page count can throw on a bad file. In that case the error is shown and the side
    /// keeps its previous file.
    /// </summary>
    private void SetRectoVersoFile(bool isRecto, string path)
    {
        try
        {
            var item = CreatePdfItem(path);
            if (isRecto)
            {
                _recto = item;
                RectoFileName.Text = item.Name;
                RectoFileDetails.Text = item.Details;
            }
            else
            {
                _verso = item;
                VersoFileName.Text = item.Name;
                VersoFileDetails.Text = item.Details;
            }
            UpdateRectoVersoState();
            SetStatus(UiLanguage.Format("FileAdded", item.Name));
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// The merge button needs both sides. The page summary needs both page counts to be non-null;
    /// for example, 12 front and 12 back pages give a total of 24.
    /// </summary>
    private void UpdateRectoVersoState()
    {
        MergeRectoVersoButton.IsEnabled = _recto is not null && _verso is not null;
        if (_recto?.PageCount is { } rectoPages && _verso?.PageCount is { } versoPages)
        {
            var total = rectoPages + versoPages;
            RectoVersoSummary.Text = UiLanguage.Format("PageSummary", rectoPages, versoPages, total);
        }
        else
        {
            RectoVersoSummary.Text = UiLanguage.Text("Sélectionnez les deux PDF pour commencer.");
        }
    }

    private async void MergeRectoVerso_Click(object sender, RoutedEventArgs e)
    {
        if (_recto is null || _verso is null)
            return;

        // The output name and folder come from the front-side file, so "scan.pdf" suggests
        // "scan-recto-verso.pdf" in the same directory.
        var suggestedName = $"{Path.GetFileNameWithoutExtension(_recto.Path)}-recto-verso.pdf";
        var output = SelectOutputPdf(suggestedName, Path.GetDirectoryName(_recto.Path));
        if (output is null)
            return;

        // Each side carries its own reverse-order and rotate flags from the checkboxes. An unset
        // checkbox counts as false.
        var request = new RectoVersoRequest(
            new PdfSourceOptions(_recto.Path, RectoReverse.IsChecked == true, RectoRotate.IsChecked == true),
            new PdfSourceOptions(_verso.Path, VersoReverse.IsChecked == true, VersoRotate.IsChecked == true),
            output);

        await RunOperationAsync(UiLanguage.Text("Entrelacement des pages recto-verso…"), () => _pdfService.MergeRectoVersoAsync(request));
    }

    private void AddMergeFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = UiLanguage.Text("Ajouter des fichiers PDF"),
            Filter = UiLanguage.Text("PdfFilter"),
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
            AddMergeFiles(dialog.FileNames);
    }

    private void MergeFilesList_Drop(object sender, DragEventArgs e)
    {
        var paths = GetDroppedPdfPaths(e);
        if (paths.Count == 0)
        {
            ShowError(UiLanguage.Text("Déposez un ou plusieurs fichiers avec l'extension .pdf."));
            return;
        }

        AddMergeFiles(paths);
    }

    /// <summary>
    /// Paths are compared after conversion to full paths, ignoring case. A file already in the list
    /// is skipped silently and is neither added nor reported as a failure. A failure is listed as
    /// file name plus message and shown in one box, and it hides the "added" count.
    /// </summary>
    private void AddMergeFiles(IEnumerable<string> paths)
    {
        var added = 0;
        var failures = new List<string>();
        foreach (var path in paths)
        {
            var fullPath = Path.GetFullPath(path);
            if (MergeFiles.Any(item => string.Equals(item.Path, fullPath, StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                MergeFiles.Add(CreatePdfItem(fullPath));
                added++;
            }
            catch (Exception ex) { failures.Add($"{Path.GetFileName(path)} : {ex.Message}"); }
        }

        UpdateMergeState();
        if (failures.Count > 0)
            ShowError(string.Join(Environment.NewLine, failures));
        else if (added > 0)
            SetStatus(UiLanguage.Format("FilesAdded", added));
    }

    private void ClearMergeFiles_Click(object sender, RoutedEventArgs e)
    {
        MergeFiles.Clear();
        UpdateMergeState();
        SetStatus(UiLanguage.Text("Liste de fusion vidée."));
    }

    private void MoveFileUp_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the list item it belongs to. An index of 0, or -1
        // when the item is not found, leaves the list unchanged.
        if ((sender as FrameworkElement)?.DataContext is not PdfFileItem item)
            return;
        var index = MergeFiles.IndexOf(item);
        if (index > 0)
        {
            MergeFiles.Move(index, index - 1);
            // Reselects the moved item so the selection follows it.
            MergeFilesList.SelectedItem = item;
        }
    }

    private void MoveFileDown_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PdfFileItem item)
            return;
        var index = MergeFiles.IndexOf(item);
        // Both bounds matter: -1 means the item is not in the list, and the last item cannot move
        // down.
        if (index >= 0 && index < MergeFiles.Count - 1)
        {
            MergeFiles.Move(index, index + 1);
            MergeFilesList.SelectedItem = item;
        }
    }

    /// <summary>
    /// Merge state is updated even when the sender carries no item.
    /// </summary>
    private void RemoveFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is PdfFileItem item)
            MergeFiles.Remove(item);
        UpdateMergeState();
    }

    private void UpdateMergeState() =>
        MergeSecureButton.IsEnabled = MergeFiles.Count > 0;

    /// <summary>
    /// Checked events can fire while InitializeComponent is still running, before the panels exist.
    /// The IsInitialized guard skips those early calls.
    /// </summary>
    private void SecurityToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized)
            return;
        ProtectionPanel.IsEnabled = EnableProtection.IsChecked == true;
        SignaturePanel.IsEnabled = EnableSignature.IsChecked == true;
    }

    private void BrowseCertificate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = UiLanguage.Text("Sélectionner le certificat de signature PDF"),
            Filter = UiLanguage.Text("CertificateFilter"),
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
            CertificatePath.Text = dialog.FileName;
    }

    private async void MergeSecure_Click(object sender, RoutedEventArgs e)
    {
        if (MergeFiles.Count == 0)
            return;

        // The suggested name is stamped with local time as yyyyMMdd-HHmm and placed in the folder
        // of the first file.
        var suggestedName = $"Fusion-PDF-{DateTime.Now:yyyyMMdd-HHmm}.pdf";
        var output = SelectOutputPdf(suggestedName, Path.GetDirectoryName(MergeFiles[0].Path));
        if (output is null)
            return;

        // Only the tag "Aes128" picks 128-bit. Any other tag, or no selection, falls back to
        // AES-256.
        var strength = (EncryptionStrength.SelectedItem as ComboBoxItem)?.Tag as string == "Aes128"
            ? PdfEncryptionStrength.Aes128
            : PdfEncryptionStrength.Aes256;

        // The paths are copied in current list order, so later edits to the list do not change
        // this request.
        var files = MergeFiles.Select(item => item.Path).ToArray();
        var request = new MergeSecureRequest(
            files,
            output,
            AddBlankPages.IsChecked == true,
            new PdfProtectionOptions(
                EnableProtection.IsChecked == true,
                OpenPassword.Password,
                OwnerPassword.Password,
                AllowPrinting.IsChecked == true,
                AllowModifications.IsChecked == true,
                strength),
            new PdfSignatureOptions(
                EnableSignature.IsChecked == true,
                CertificatePath.Text,
                CertificatePassword.Password,
                SignatureReason.Text,
                SignatureLocation.Text,
                PdfTimestampServer.Text,
                VisibleSignature.IsChecked == true));

        var succeeded = await RunOperationAsync(
            UiLanguage.Text("Fusion et sécurisation du PDF…"),
            () => _pdfService.MergeAndSecureAsync(request));

        // Passwords are wiped only after success, so a failed run can be retried without typing
        // them again.
        if (succeeded)
        {
            OpenPassword.Clear();
            OwnerPassword.Clear();
            CertificatePassword.Clear();
        }
    }

    /// <summary>
    /// Returns true on success and false after showing the error. The busy overlay is cleared in
    /// every case.
    /// </summary>
    private async Task<bool> RunOperationAsync(
        string busyMessage,
        Func<Task<PdfProcessingResult>> operation)
    {
        SetBusy(true, busyMessage);

        try
        {
            // The licence check is passed to LicensedPdfOperation.RunAsync together with a
            // callback that receives the entitlement. The callback refreshes the licence labels
            // and then runs the PDF work on the thread pool, keeping the UI responsive.
            var result=await LicensedPdfOperation.RunAsync(() => _licensing.RequireActiveAsync(), async entitlement =>
            {
                UpdateLicenseDisplay(entitlement);
                return await Task.Run(operation);
            });
            // Remembers where the file went and reveals the open-folder button. The success
            // message shows the file name and page count in the success colour.
            _lastOutputPath = result.OutputPath;
            OpenOutputFolderButton.Visibility = Visibility.Visible;
            SetStatus(UiLanguage.Format("PdfCreated", Path.GetFileName(result.OutputPath), result.PageCount), true);
            return true;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            return false;
        }
        finally
        {
            SetBusy(false, string.Empty);
        }
    }

    private void SetBusy(bool busy, string message)
    {
        BusyText.Text = message;
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // OverrideCursor applies to the whole application, so clearing it to null in the finally
        // path is what gives back the normal cursor.
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    private void OpenOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no output exists yet or the file has since been removed. Explorer
        // opens with the file selected.
        if (_lastOutputPath is null || !File.Exists(_lastOutputPath))
            return;

        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{_lastOutputPath}\"",
            UseShellExecute = true
        });
    }


    /// <summary>
    /// Shows the notices embedded as a manifest resource in a read-only modal window. A missing
    /// resource throws InvalidOperationException out of the click handler.
    /// </summary>
    private void Licenses_Click(object sender, RoutedEventArgs e)
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Crm.MobilePdfTool.THIRD-PARTY-NOTICES.md")
            ?? throw new InvalidOperationException(UiLanguage.Text("La notice de licences intégrée est introuvable."));
        using var reader = new StreamReader(stream);
        var textBox = new TextBox
        {
            Text = reader.ReadToEnd(),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(18),
            Padding = new Thickness(14),
            Background = Brushes.White
        };
        var window = new Window
        {
            Owner = this,
            Icon = Icon,
            Title = UiLanguage.Text("Licences et composants tiers"),
            Width = 720,
            Height = 600,
            MinWidth = 520,
            MinHeight = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = textBox
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Stores the full path so duplicate checks compare like with like. Page counting can throw on
    /// unreadable files, and every caller catches and reports this.
    /// </summary>
    private PdfFileItem CreatePdfItem(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var pageCount = _pdfService.GetPageCount(fullPath);
        return new PdfFileItem(fullPath, pageCount);
    }

    /// <summary>
    /// Opened without an owner window, unlike the save dialog. Returns null when the user cancels.
    /// </summary>
    private static string? SelectSinglePdf()
    {
        var dialog = new OpenFileDialog
        {
            Title = UiLanguage.Text("Sélectionner un fichier PDF"),
            Filter = UiLanguage.Text("PdfFilter"),
            Multiselect = false,
            CheckFileExists = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Passes this window as owner so the save dialog is modal over it.
    /// </summary>
    private bool? ShowSaveDialog(SaveFileDialog dialog) => dialog.ShowDialog(this);

    /// <summary>
    /// The dialog asks before overwriting and adds .pdf when the name has no extension. A null
    /// initial directory leaves the dialog's default location.
    /// </summary>
    private string? SelectOutputPdf(string suggestedName, string? initialDirectory)
    {
        var dialog = new SaveFileDialog
        {
            Title = UiLanguage.Text("Enregistrer le PDF final"),
            Filter = UiLanguage.Text("PdfFilter"),
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = suggestedName,
            InitialDirectory = initialDirectory,
            OverwritePrompt = true
        };
        return ShowSaveDialog(dialog) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Keeps only dropped paths that exist as files and end in .pdf, ignoring case. A drag with no
    /// file list gives an empty array.
    /// </summary>
    private static IReadOnlyList<string> GetDroppedPdfPaths(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return Array.Empty<string>();
        }

        return paths
            .Where(File.Exists)
            .Where(path => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Success messages are shown in green. All others use the MutedBrush resource.
    /// </summary>
    private void SetStatus(string message, bool success = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = success
            ? new SolidColorBrush(Color.FromRgb(22, 128, 82))
            : FindResource("MutedBrush") as Brush;
    }

    /// <summary>
    /// Puts the message in the status line and also shows it in a modal warning box owned by this
    /// window.
    /// </summary>
    private void ShowError(string message)
    {
        SetStatus(message);
        MessageBox.Show(this, message, "VELRILOR PDF Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
