/*
 * Runs a game launcher window. It loads stored preferences, shows news, and connects, checks,
 * downloads or repairs a GTA folder. It installs the MTA client for the selected build, prepares a
 * server resource cache, launches the game and edits in-game settings. Each long task goes through
 * Run, which owns one cancellation source linked to the window lifetime and sets the busy and
 * paused flags. It also keeps the last action so Pause can start it again, while UpdateState
 * rebuilds which controls are enabled from those flags. Notice shows a dialog overlay that calls
 * wait for in turn, and GoPage switches views and invalidates article loads still in progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Prinelix;

public partial class MainWindow : Window
{
    private readonly Engine engine;
    private readonly ResourceCache resourceCache;
    private readonly Preferences prefs;
    /// <summary>
    /// Token source of the running Run action. It is linked to lifetime, created at the start of
    /// Run and disposed and set to null in Run's finally, so it is non-null only while an action
    /// runs.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Kept apart from operation so the auction watcher outlives the Run that launched the game. It
    /// is replaced by StartAuctionWatch and cancelled when the window closes.
    /// </summary>
    private CancellationTokenSource? auctionWatch;
    /// <summary>
    /// Package manifest cached by Game after the first successful fetch. It stays null after a
    /// failed fetch, so the next call tries again.
    /// </summary>
    private Package? gamePackage;
    /// <summary>
    /// True from the start of Run until its finally block. Most handlers return early while it is
    /// set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set by Pause_Click before it cancels, so Run's cancellation handler can tell a pause from a
    /// stop.
    /// </summary>
    private bool paused;
    /// <summary>
    /// Stays false until the constructor has set PreloadToggle from the preferences, so
    /// Preload_Changed ignores that first programmatic change.
    /// </summary>
    private bool settingsReady;
    /// <summary>
    /// The combo box tags and client folder as they were last loaded. EditedGameSettings compares
    /// against these to send only real changes, and SaveGameSettings_Click uses the folder to
    /// detect a build switch.
    /// </summary>
    private string? displayedWindowMode;
    private string? displayedAnisotropy;
    private string? displayedFieldOfView;
    private string? displayedSettingsClient;
    /// <summary>
    /// The action last passed to Run. It is kept after a pause so Pause_Click can start it again,
    /// and cleared on completion, stop or failure.
    /// </summary>
    private Func<CancellationToken, Task>? resumeAction;
    /// <summary>
    /// Completion source of the open Notice dialog, or null when no dialog is open. The buttons and
    /// the Enter and Escape keys resolve it.
    /// </summary>
    private TaskCompletionSource<bool>? dialogResult;
    /// <summary>
    /// Incremented by GoPage and OpenArticle. An article load that sees a different value after an
    /// await stops adding content.
    /// </summary>
    private int articleGeneration;
    /// <summary>
    /// Created in the constructor on the UI thread, so reports from background work are posted back
    /// to ShowProgress on the dispatcher.
    /// </summary>
    private readonly Progress<TransferProgress> progress;
    /// <summary>
    /// Shared by Engine, the manifest and news requests, the tunnel installer and the updater. It
    /// is disposed when the window closes.
    /// </summary>
    private readonly Transport transport = new Transport("http://203.0.113.20:8090", null, "/launcher/", "publisher.pem", true);
    private readonly Transport cacheTransport = ResourceCache.CreateTransport();
    private readonly string prefsFile = Path.Combine(Data.Home, "settings.json");
    /// <summary>
    /// Root token for the window. Every operation and watcher token is linked to it, and it is
    /// cancelled in the Closed handler.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// One permit, so concurrent Notice calls queue and only one dialog occupies the overlay at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim dialogGate = new SemaphoreSlim(1, 1);
    private List<NewsItem> news = new List<NewsItem>();
    private Dictionary<string, string> displayedSettings = new Dictionary<string, string>();
    /// <summary>
    /// Title shown when an action finishes. Run resets it for every run, and actions such as Play
    /// overwrite it before returning.
    /// </summary>
    private string completedTitle = "ОПЕРАЦИЯ ЗАВЕРШЕНА";
    private string activePage = "home";
    /// <summary>
    /// Copied to the clipboard by CopyServer_Click and passed to Engine.Launch as the server to
    /// join.
    /// </summary>
    private const string ServerAddress = "mtasa://203.0.113.10:22003";
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(215, 60, 96));

    /// <summary>
    /// Parses a color string through BrushConverter. Eight-digit values carry alpha before RGB, so
    /// "#A2141A25" is a semi-transparent fill.
    /// </summary>
    private static Brush ColorBrush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    public MainWindow()
    {
        InitializeComponent();
        engine = new Engine(transport);
        resourceCache = new ResourceCache(cacheTransport, null);
        // Any read failure, such as a missing or corrupt file, falls back to default preferences.
        // Nothing is written until a later change calls Save.
        try { prefs = Data.Read<Preferences>(prefsFile); }
        catch { prefs = new Preferences(); }
        // NormalizeBuild reports whether it changed the preferences, and the file is rewritten
        // only in that case.
        if (prefs.NormalizeBuild()) Save();
        PreloadToggle.IsChecked = prefs.PreloadResources;
        settingsReady = true;
        var detected = RegistrySetup.Detect();
        // The settings source is filled once from the registry. If none is found, an empty string
        // is stored, which still counts as blank, so the lookup runs again on the next start.
        if (string.IsNullOrWhiteSpace(prefs.ClientSettingsSource))
        {
            prefs.ClientSettingsSource = RegistrySetup.SettingsSource(prefs.InstallRoot) ?? "";
            Save();
        }
        try
        {
            // A detected GTA folder is adopted only when no path is set and BasicCheck reports
            // zero problems. IO, permission or argument errors during the check just leave the
            // path empty.
            if (string.IsNullOrWhiteSpace(prefs.GamePath) && detected.Gta is { } found && Engine.BasicCheck(found).Count == 0)
                prefs.GamePath = found;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        ClientStatus.Text = detected.Install == null ? "MTA не установлен." : "MTA установлен.";
        Backdrop.Source = LocalImage("media/b8c9dc4df7b4261a.jpg");
        WelcomeImage.Source = Backdrop.Source;
        VersionLabel.Text = $"LAUNCHER {Updater.Current.Major}.{Updater.Current.Minor}.{Updater.Current.Build}";
        progress = new Progress<TransferProgress>(ShowProgress);
        RefreshTunnelInstallation();
        PreviewKeyDown += (_, e) =>
        {
            // The shortcuts act only while the dialog overlay is visible. Escape resolves the
            // dialog as false and Enter as true, and Handled keeps the key away from the focused
            // control.
            if (DialogOverlay.Visibility != Visibility.Visible) return;
            if (e.Key == Key.Escape)
            {
                dialogResult?.TrySetResult(false);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                dialogResult?.TrySetResult(true);
                e.Handled = true;
            }
        };
        // Shrinks the wordmark font to 64 when the window is shorter than 700 pixels, and uses 76
        // otherwise.
        SizeChanged += (_, _) => HeroWordmark.FontSize = ActualHeight < 700 ? 64 : 76;
        UpdateState();
        Loaded += async (_, _) =>
        {
            // Yields at Render priority so the window paints before the bundled news is read. The
            // splash is hidden only after that offline list is shown.
            await Dispatcher.Yield(DispatcherPriority.Render);
            await LoadNews(false);
            Splash.Visibility = Visibility.Collapsed;
            Welcome.Visibility = string.IsNullOrEmpty(prefs.GamePath) ? Visibility.Visible : Visibility.Collapsed;
            // The online news, the startup game check, the launcher update and the MTA maintenance
            // report run concurrently. Each one catches its own errors.
            await Task.WhenAll(LoadNews(), InitialCheck(), CheckLauncherUpdate(), ShowStartupMaintenance());
        };
        // OnClosing can veto closing while an operation runs. The Closed handler then cancels
        // every token and disposes both transports.
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            operation?.Cancel();
            auctionWatch?.Cancel();
            cacheTransport.Dispose();
            transport.Dispose();
            lifetime.Dispose();
        };
    }

    /// <summary>
    /// Writes the whole preferences object. Exceptions are not caught here and reach the caller.
    /// </summary>
    private void Save() => Data.Save(prefsFile, prefs);

    /// <summary>
    /// Awaits a cleanup task that MtaUpdateCache started elsewhere. It shows a tooltip only when
    /// some entries could not be processed, and a general hint if the task itself failed.
    /// </summary>
    private async Task ShowStartupMaintenance()
    {
        try
        {
            var cleanup = await MtaUpdateCache.Startup;
            ClientStatus.ToolTip = cleanup.FailedEntries > 0 ? "Часть файлов MTA занята. Закройте игру и повторите запуск лаунчера." : null;
        }
        catch { ClientStatus.ToolTip = "Не удалось подготовить MTA. Повторите запуск лаунчера."; }
    }

    /// <summary>
    /// Rebuilds the controls from the preferences and the busy and paused flags. Build "23324"
    /// highlights BuildOld and any other value highlights BuildNew, and every action control is
    /// disabled while an operation runs or is paused.
    /// </summary>
    private void UpdateState()
    {
        foreach (var button in new[] { BuildOld, BuildNew })
        {
            var selected = button == (prefs.Build == "23324" ? BuildOld : BuildNew);
            button.Background = selected ? ColorBrush("#82344359") : ColorBrush("#A2141A25");
            button.BorderBrush = selected ? Accent : ColorBrush("#465065");
            button.Foreground = selected ? Brushes.White : ColorBrush("#8D9AB0");
        }
        BuildHint.Text = prefs.Build == "23324" ? "MTA · сборка 23324" : "MTA · сборка 24149";
        PlayButton.Content = string.IsNullOrEmpty(prefs.GamePath) ? "↓  Установить игру" : "▶  Играть";
        GameStatus.Text = string.IsNullOrEmpty(prefs.GamePath)
            ? "Игра не подключена"
            : prefs.HasModifications ? "Игра с изменениями" : "Игра подключена";
        GameDetails.Text = string.IsNullOrEmpty(prefs.GamePath) ? "Папка GTA не выбрана" : prefs.GamePath;
        ClientRoot.Text = prefs.InstallRoot;
        foreach (var button in new[] { PlayButton, CheckButton, RepairButton, ChooseButton, InstallButton, CacheButton, BuildOld, BuildNew })
            button.IsEnabled = !busy && !paused;
        PreloadToggle.IsEnabled = !busy && !paused;
        InstallTunnelButton.IsEnabled = OpenTunnelButton.IsEnabled = TunnelFolderButton.IsEnabled = !busy && !paused;
        foreach (var control in new Control[] { SaveGameSettingsButton, ReloadGameSettingsButton,
            ImportGameSettingsButton, NickBox, WindowModeBox, AnisotropyBox, ResolutionBox, FieldOfViewBox })
            control.IsEnabled = !busy && !paused;
        CancelButton.Visibility = PauseButton.Visibility = busy || paused ? Visibility.Visible : Visibility.Collapsed;
        PauseButton.Content = paused ? "▶  Продолжить" : "Ⅱ  Пауза";
        FooterInstallButton.Visibility = !busy && !paused && activePage != "home" && string.IsNullOrEmpty(prefs.GamePath)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows progress instead of the footer. Titles that start with the file-check or unpack
    /// prefixes show processed and total counts, and other titles show the reported details.
    /// </summary>
    private void ShowProgress(TransferProgress p)
    {
        ProgressTitle.Text = p.Title;
        ProgressBar.Visibility = ProgressTitle.Visibility = ProgressPercent.Visibility = ProgressDetails.Visibility = Visibility.Visible;
        ProgressBar.Value = p.Percent;
        ProgressPercent.Text = $"{p.Percent:0}%";
        Footer.Visibility = Visibility.Collapsed;
        var counted = p.Title.StartsWith("Проверяем:") || p.Title.StartsWith("Распаковываем");
        ProgressDetails.Text = counted
            ? $"Обработано файлов: {p.Received} / {p.Total}"
            : p.Details;
        // Estimates time left as remaining units divided by the rate. For example, 600,000,000
        // left at 5,000,000 per second is 120 s, shown as 2 min, and 30 s rounds up to at least 1
        // min; 2 h or more shows hours with one decimal place.
        if (p.BytesPerSecond > 0 && p.Total > p.Received)
        {
            var remaining = TimeSpan.FromSeconds((p.Total - p.Received) / p.BytesPerSecond);
            ProgressDetails.Text += remaining.TotalHours >= 1
                ? $"  ·  осталось ≈ {remaining.TotalHours:0.0} ч"
                : $"  ·  осталось ≈ {Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} мин";
        }
    }

    /// <summary>
    /// Ends the progress display by hiding the bar, percent and details and showing the detail text
    /// in the footer, with the title in the given color.
    /// </summary>
    private void SetIdle(string title, string detail, string color = "#B4C2D7")
    {
        ProgressTitle.Text = title;
        ProgressTitle.Foreground = ColorBrush(color);
        Footer.Text = detail;
        Footer.Visibility = Visibility.Visible;
        ProgressBar.Visibility = ProgressDetails.Visibility = ProgressPercent.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs one long action at a time. A call made while busy returns at once and the action is
    /// dropped. The token links to lifetime, so closing the window cancels the action too.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        if (busy) return;
        busy = true;
        paused = false;
        resumeAction = action;
        completedTitle = "ОПЕРАЦИЯ ЗАВЕРШЕНА";
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        Warning.Visibility = Visibility.Collapsed;
        ProgressTitle.Foreground = ColorBrush("#C2CCDB");
        ShowProgress(new TransferProgress("Подготавливаем операцию…", 0, 100, 0));
        UpdateState();
        try
        {
            await action(operation.Token);
            paused = false;
            resumeAction = null;
            // On success the footer keeps whatever text the action wrote there, and completedTitle
            // supplies the heading.
            SetIdle(completedTitle, Footer.Text, "#86B69E");
        }
        catch (OperationCanceledException)
        {
            // Pause_Click set paused before it cancelled, so the saved action is kept for the next
            // resume. A plain cancellation clears it instead.
            if (paused)
                SetIdle("ЗАГРУЗКА НА ПАУЗЕ", "Скачанные данные сохранены. Нажмите «Продолжить».", "#D98CA3");
            else
            {
                resumeAction = null;
                SetIdle("ОПЕРАЦИЯ ОСТАНОВЛЕНА", "Докачка сохранена. Операцию можно начать снова.", "#B4C2D7");
            }
        }
        catch (Exception ex)
        {
            paused = false;
            resumeAction = null;
            SetIdle("НЕ УДАЛОСЬ ЗАВЕРШИТЬ ОПЕРАЦИЮ", "Скачанные данные сохранены. Можно повторить попытку.", "#DB7895");
            // The error dialog is awaited before the finally block runs, so the controls stay
            // disabled until the user closes it.
            await Notice("Не удалось продолжить", ex.Message, "error");
        }
        finally
        {
            // Always releases the token source and clears busy, even after a failure, then
            // refreshes the controls.
            operation.Dispose(); operation = null; busy = false; UpdateState();
        }
    }

    /// <summary>
    /// While busy, this marks the run as paused and cancels it. While paused, it starts the saved
    /// action again from its start with a new token.
    /// </summary>
    private async void Pause_Click(object s, RoutedEventArgs e)
    {
        if (busy)
        {
            paused = true;
            operation?.Cancel();
        }
        else if (paused && resumeAction is { } action)
        {
            paused = false;
            await Run(action);
        }
    }

    /// <summary>
    /// Clearing paused before cancelling makes an active Run report a stop rather than a pause.
    /// When nothing is running, only a paused state has to be ended here.
    /// </summary>
    private void Cancel_Click(object s, RoutedEventArgs e)
    {
        paused = false;
        resumeAction = null;
        operation?.Cancel();
        if (!busy)
            SetIdle("ОПЕРАЦИЯ ОСТАНОВЛЕНА", "Докачка сохранена для следующей попытки.", "#B4C2D7");
        UpdateState();
    }

    /// <summary>
    /// Fetches the signed game.json once and reuses it. Validation runs again on every call,
    /// including on the cached copy.
    /// </summary>
    private async Task<Package> Game(CancellationToken ct)
    {
        gamePackage ??= await transport.Signed<Package>("game.json", ct, true);
        Data.Validate(gamePackage);
        return gamePackage;
    }

    /// <summary>
    /// Uses the lifetime token for the manifest fetch. A basic check is enough when the last full
    /// check covered the same path and content id, and a full check runs otherwise.
    /// </summary>
    private async Task InitialCheck()
    {
        try
        {
            var package = await Game(lifetime.Token);
            WelcomeDownloadSize.Text = "Сборка PRINELIX · " + TransferProgress.Format(package.Archive.Size);
            if (!string.IsNullOrWhiteSpace(prefs.GamePath))
                await Run(async ct => await ShowCheck(package, ct,
                    prefs.CheckedPath == prefs.GamePath && prefs.CheckedContentId == package.ContentId));
        }
        catch (Exception)
        {
            // Any failure, including the manifest fetch, only leaves an offline message in the
            // footer.
            Footer.Text = "Работаем с локальными данными. Подключение можно повторить позже.";
        }
    }

    /// <summary>
    /// Compares the game folder with the package. A basic check discards progress reports and does
    /// not update the stored results.
    /// </summary>
    private async Task ShowCheck(Package package, CancellationToken ct, bool basic)
    {
        if (string.IsNullOrWhiteSpace(prefs.GamePath))
            return;
        var changed = await Engine.Check(prefs.GamePath, package,
            basic ? new Progress<TransferProgress>(_ => { }) : progress, ct, basic, false);
        var missing = Engine.BasicCheck(prefs.GamePath);
        // Extras means .asi files in the game folder or a cleo subfolder. Both count as
        // modifications but are never removed.
        var extras = Directory.Exists(prefs.GamePath) &&
            (Directory.EnumerateFiles(prefs.GamePath, "*.asi").Any() ||
             Directory.Exists(Path.Combine(prefs.GamePath, "cleo")));
        // Only a full check records HasModifications, the checked path and the content id.
        // InitialCheck later reads these to choose a basic check.
        if (!basic)
        {
            prefs.HasModifications = changed.Count > 0 || extras;
            prefs.CheckedPath = prefs.GamePath;
            prefs.CheckedContentId = package.ContentId;
            Save();
        }
        // A stored HasModifications flag keeps the warning visible after a basic check that finds
        // no differences itself.
        if (changed.Count > 0 || extras || prefs.HasModifications)
        {
            Warning.Visibility = Visibility.Visible;
            WarningText.Text = missing.Count > 0
                ? "Нужны базовые файлы GTA. Откройте «Моя игра» → «Восстановить»."
                : "Найдены изменённые файлы. Играть можно; восстановление доступно в «Моя игра».";
            GameStatus.Text = missing.Count > 0 ? "Нужны файлы GTA" : "Игра с изменениями";
            Footer.Text = $"{(basic ? "Базовая" : "Полная")} проверка: отличается файлов — {changed.Count}. Моды не удаляются.";
        }
        else
        {
            Warning.Visibility = Visibility.Collapsed;
            GameStatus.Text = "Файлы проверены";
            Footer.Text = basic ? "Базовые файлы в порядке. Можно запускать игру." : "Файлы сборки PRINELIX проверены.";
        }
    }

    private void Old_Click(object s, RoutedEventArgs e) => SetBuild("23324");
    private void New_Click(object s, RoutedEventArgs e) => SetBuild("24149");
    /// <summary>
    /// Ignored during an operation or a pause, otherwise the build is saved at once. The client for
    /// it is installed later by InstallClient.
    /// </summary>
    private void SetBuild(string build)
    {
        if (busy || paused) return;
        prefs.Build = build; Save(); UpdateState();
    }

    private void ShowWelcome_Click(object s, RoutedEventArgs e)
    {
        if (!busy && !paused) Welcome.Visibility = Visibility.Visible;
    }
    private void DismissWelcome_Click(object s, RoutedEventArgs e)
    {
        Welcome.Visibility = Visibility.Collapsed; GoPage("home");
    }

    /// <summary>
    /// The folder must pass BasicCheck before it is stored. A failing folder lists the missing
    /// files and leaves the current path unchanged.
    /// </summary>
    private async void Choose_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Выберите папку с gta_sa.exe" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var problems = Engine.BasicCheck(dialog.FolderName);
            if (problems.Count > 0)
            {
                await Notice("Эта папка пока не подходит", "Не найдены необходимые файлы GTA:\n\n" +
                    string.Join("\n", problems) + "\n\nВыберите другую папку или скачайте подготовленную сборку.", "warning");
                return;
            }
            prefs.GamePath = dialog.FolderName; Save();
            Welcome.Visibility = Visibility.Collapsed; GoPage("home"); UpdateState();
            // A newly chosen folder always gets a full check, which records its modification
            // state.
            await Run(async ct => await ShowCheck(await Game(ct), ct, false));
        }
        catch (Exception ex) { await Notice("Не удалось подключить игру", ex.Message, "error"); }
    }

    private async void DownloadGame_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Выберите место: внутри создадим папку PRINELIX GTA San Andreas" };
        if (dialog.ShowDialog(this) != true) return;
        // The game is installed into a fixed subfolder of the chosen location.
        var destination = Path.Combine(dialog.FolderName, "PRINELIX GTA San Andreas");
        Welcome.Visibility = Visibility.Collapsed; GoPage("home");
        await Run(async ct =>
        {
            await engine.InstallGame(destination, await Game(ct), progress, ct);
            // The path is stored only after InstallGame completes, so a paused or failed install
            // leaves the previous game path in place.
            prefs.GamePath = destination; Save();
            Footer.Text = "GTA установлена. Нажмите «Играть» — клиент MTA установится автоматически.";
        });
    }

    /// <summary>
    /// Makes sure the client for the current build exists and returns its folder. Play, Cache,
    /// Install, settings save and import all go through it.
    /// </summary>
    private async Task<string> InstallClient(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Prepare may change InstallRoot; when it reports a change, the displayed root and the
        // controls are refreshed.
        if (ClientPaths.Prepare(prefs, prefsFile))
        {
            ClientRoot.Text = prefs.InstallRoot;
            UpdateState();
        }
        // The manifest name comes from the build, so build 24149 reads "mta-24149.json".
        var package = await transport.Signed<Package>("mta-" + prefs.Build + ".json", ct, true);
        var settingsSource = prefs.ClientSettingsSource;
        // A blank stored source falls back to the registry value. SourceForBuild then adjusts the
        // result for the current build before it is passed to EnsureClient.
        if (string.IsNullOrWhiteSpace(settingsSource))
            settingsSource = RegistrySetup.SettingsSource(prefs.InstallRoot);
        settingsSource = ClientConfiguration.SourceForBuild(prefs.InstallRoot, prefs.Build, settingsSource);
        var client = await engine.EnsureClient(prefs.InstallRoot, prefs.Build, package, progress, ct, settingsSource);
        ClientStatus.Text = "MTA " + prefs.Build + " установлен и проверен.";
        return client;
    }

    /// <summary>
    /// There is no busy check here because Run itself ignores calls while busy.
    /// </summary>
    private async void Install_Click(object s, RoutedEventArgs e)
    {
        if (paused) return;
        await Run(async ct =>
        {
            var client = await InstallClient(ct);
            // Registry setup runs only when the GTA folder passes BasicCheck. The shared cache
            // root is passed only when the resolved location is shared.
            if (Engine.BasicCheck(prefs.GamePath).Count == 0)
            {
                var shared = ResourceCache.Resolve(client, prefs.InstallRoot);
                await RegistrySetup.Ensure(client, prefs.GamePath, ct, shared.Shared ? shared.Root : null);
                Footer.Text = "MTA " + prefs.Build + " готов к запуску.";
            }
            else Footer.Text = "MTA установлен. Укажите папку GTA в лаунчере.";
        });
    }

    private void Preload_Changed(object sender, RoutedEventArgs e)
    {
        if (!settingsReady) return;
        prefs.PreloadResources = PreloadToggle.IsChecked == true;
        Save();
    }

    /// <summary>
    /// Installs or verifies the client, fills the resource cache and, for build 23324 only, runs
    /// the extra auction step before reporting the file counts.
    /// </summary>
    private async void Cache_Click(object sender, RoutedEventArgs e)
    {
        if (busy || paused) return;
        await Run(async ct =>
        {
            var client = await InstallClient(ct);
            var location = ResourceCache.Resolve(client, prefs.InstallRoot);
            var result = await resourceCache.Ensure(location, progress, ct, true);
            if (prefs.Build == "23324") await resourceCache.Auction(location, ct, progress);
            CacheStatus.Text = $"Кэш проверен: {result.Files:N0} файлов. Обновлено: {result.DownloadedFiles}.";
            Footer.Text = "Ресурсы подготовлены. При запуске MTA будет настроен на этот каталог кэша.";
        });
    }

    /// <summary>
    /// Launch sequence: client, cache location, optional preload, MTA cleanup, launch, then the
    /// auction watcher for build 23324.
    /// </summary>
    private async void Play_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        if (string.IsNullOrEmpty(prefs.GamePath))
        {
            Welcome.Visibility = Visibility.Visible;
            return;
        }
        // Declining the dialog after a failed preload returns from the action. Run treats that as
        // a normal finish, without launching and with the default title.
        await Run(async ct =>
        {
            var client = await InstallClient(ct);
            var location = ResourceCache.Resolve(client, prefs.InstallRoot);
            if (prefs.PreloadResources)
            {
                try
                {
                    await resourceCache.Ensure(location, progress, ct);
                    if (prefs.Build == "23324") await resourceCache.Auction(location, ct, progress);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The server can still send missing resources itself, so the player decides.
                    if (!await Notice("Ресурсы сервера не подготовлены", ex.Message +
                        "\n\nМожно войти сейчас: недостающие ресурсы загрузятся в игре.", "cache", true)) return;
                }
            }
            var cleanup = await MtaUpdateCache.BeforeLaunch(ct);
            // If the cleanup had to wait for a running game, an IOException stops the launch, and
            // Run shows its detail in an error dialog.
            if (cleanup.DeferredForRunningGame) throw new IOException(cleanup.Detail);
            var result = await Engine.Launch(client, prefs.GamePath, ServerAddress, ct, location.Shared ? location.Root : null);
            Footer.Text = result.Detail;
            // Overrides the default completion title that Run shows after this action returns.
            completedTitle = "ИГРА ЗАПУЩЕНА";
            // The watcher is started after the launch and keeps running after Run has finished.
            if (prefs.Build == "23324") StartAuctionWatch(location);
        });
    }

    /// <summary>
    /// Cancels and disposes any earlier watcher before replacing it. The new token is linked to
    /// lifetime, and the task is not awaited because WatchAuction handles its own errors.
    /// </summary>
    private void StartAuctionWatch(CacheLocation location)
    {
        auctionWatch?.Cancel();
        auctionWatch?.Dispose();
        auctionWatch = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        _ = WatchAuction(location, auctionWatch.Token);
    }

    /// <summary>
    /// Forwards status text from the cache watcher to CacheStatus. Cancellation ends it silently,
    /// and other errors show a message only if the token was not already cancelled.
    /// </summary>
    private async Task WatchAuction(CacheLocation location, CancellationToken token)
    {
        try
        {
            await resourceCache.WatchAuction(location, status => CacheStatus.Text = status, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!token.IsCancellationRequested)
                CacheStatus.Text = "Подгрузка картинок остановлена. Перезапустите игру через лаунчер.";
        }
    }

    /// <summary>
    /// Always runs a full check. Without a game folder it shows the welcome panel instead.
    /// </summary>
    private async void Check_Click(object s, RoutedEventArgs e)
    {
        if (paused) return;
        if (string.IsNullOrEmpty(prefs.GamePath))
        {
            Welcome.Visibility = Visibility.Visible;
            return;
        }
        await Run(async ct => await ShowCheck(await Game(ct), ct, false));
    }

    /// <summary>
    /// Asks for confirmation first, then replaces the changed base files through RepairGame.
    /// </summary>
    private async void Repair_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused || string.IsNullOrEmpty(prefs.GamePath)) return;
        if (!await Notice("Восстановить файлы игры?", "Изменённые базовые файлы будут заменены файлами сборки PRINELIX. " +
            "Предыдущие версии сохранятся в .prinelix-backups внутри игры.\n\nДополнительные моды не удаляются.",
            "confirm", true)) return;
        await Run(async ct =>
        {
            var result = await engine.RepairGame(prefs.GamePath, await Game(ct), progress, ct);
            // The flag is cleared before the basic check, so the warning appears afterwards only
            // if that check still finds differences or extras.
            prefs.HasModifications = false; Save();
            await ShowCheck(await Game(ct), ct, true);
            Footer.Text = result;
            await Notice("Игра восстановлена", result, "success");
        });
    }
    /// <summary>
    /// Opening the settings page refreshes the tunnel status and reloads the game settings from
    /// disk each time.
    /// </summary>
    private void Settings_Click(object s, RoutedEventArgs e)
    {
        Welcome.Visibility = Visibility.Collapsed;
        GoPage("settings");
        RefreshTunnelInstallation();
        LoadGameSettings();
    }

    /// <summary>
    /// Reads the tunnel installation state and switches the button text and visibility to match.
    /// </summary>
    private void RefreshTunnelInstallation()
    {
        var installed = ExternalTunnel.Installed;
        ExternalTunnelStatus.Text = installed ? "Установлен." : "Не установлен.";
        InstallTunnelButton.Content = installed ? "Проверить / обновить" : "Скачать PRINELIX Tunnel";
        OpenTunnelButton.Visibility = TunnelFolderButton.Visibility =
            installed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Installs or updates the tunnel through the shared transport, then refreshes its status.
    /// </summary>
    private async void InstallTunnel_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        await Run(async ct =>
        {
            await ExternalTunnel.Install(transport, progress, ct);
            RefreshTunnelInstallation();
            completedTitle = "PRINELIX TUNNEL УСТАНОВЛЕН";
            Footer.Text = "PRINELIX Tunnel готов к запуску.";
        });
    }
    /// <summary>
    /// Opens the tunnel app through Run, so the controls stay disabled until Open completes.
    /// </summary>
    private async void OpenTunnel_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        await Run(async ct =>
        {
            await ExternalTunnel.Open(ct);
            completedTitle = "ПРИЛОЖЕНИЕ PRINELIX TUNNEL ОТКРЫТО";
            Footer.Text = "Подключением можно управлять в окне PRINELIX Tunnel.";
        });
    }
    /// <summary>
    /// Opens the tunnel folder without Run and shows any error in a dialog.
    /// </summary>
    private async void TunnelFolder_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        try { ExternalTunnel.OpenFolder(); }
        catch (Exception ex) { await Notice("Папка PRINELIX Tunnel", ex.Message, "error"); }
    }

    #region In-game settings

    /// <summary>
    /// Client folder for the current build. For example, build 24149 gives InstallRoot\MTA-24149.
    /// </summary>
    private string SelectedClient => Path.Combine(prefs.InstallRoot, "MTA-" + prefs.Build);

    /// <summary>
    /// Selects the item whose Tag equals the tag. A null tag or no match sets SelectedItem to null
    /// and clears the selection.
    /// </summary>
    private static void SelectTag(ComboBox box, string tag)
        => box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag);

    /// <summary>
    /// Reads the settings of the current build's client into the form and keeps snapshots for later
    /// comparison.
    /// </summary>
    private void LoadGameSettings()
    {
        try
        {
            var client = SelectedClient;
            // If that client has no core configuration yet, settings are read from the stored
            // source folder when one is set.
            if (ClientConfiguration.CoreFile(client) is null)
                client = string.IsNullOrWhiteSpace(prefs.ClientSettingsSource) ? client : prefs.ClientSettingsSource;
            displayedSettings = GameSettings.Read(client);
            // Records SelectedClient even when the values came from the fallback source, so saving
            // targets the current build's folder.
            displayedSettingsClient = SelectedClient;
            NickBox.Text = displayedSettings.GetValueOrDefault("nick", "");
            ResolutionBox.Text = displayedSettings.GetValueOrDefault("display_resolution", "");
            // Window mode tags have the form "windowed:style". display_windowed "1" gives "1:0",
            // windowed "0" with style "2" gives "0:2", and no keys clear the selection.
            SelectTag(WindowModeBox, displayedSettings.GetValueOrDefault("display_windowed") == "1"
                ? "1:0"
                : displayedSettings.ContainsKey("display_fullscreen_style")
                    ? "0:" + displayedSettings["display_fullscreen_style"] : null);
            SelectTag(AnisotropyBox, displayedSettings.GetValueOrDefault("anisotropic"));
            SelectTag(FieldOfViewBox, displayedSettings.GetValueOrDefault("fov"));
            displayedWindowMode = (WindowModeBox.SelectedItem as ComboBoxItem)?.Tag as string;
            displayedAnisotropy = (AnisotropyBox.SelectedItem as ComboBoxItem)?.Tag as string;
            displayedFieldOfView = (FieldOfViewBox.SelectedItem as ComboBoxItem)?.Tag as string;
            GameSettingsStatus.Text = "Клиент " + prefs.Build + " · Изменения применятся при следующем запуске игры.";
            GameSettingsSource.Text = "Источник настроек: " + client;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // A null folder makes the next save reload the settings instead of writing changes
            // built on values that failed to load.
            displayedSettingsClient = null;
            GameSettingsStatus.Text = "Не удалось прочитать настройки: " + ex.Message;
        }
    }

    private void ReloadGameSettings_Click(object s, RoutedEventArgs e)
    {
        if (!busy && !paused) LoadGameSettings();
    }

    /// <summary>
    /// Collects only the fields the user changed. Empty text is skipped, so clearing a box never
    /// removes a stored key.
    /// </summary>
    private Dictionary<string, string> EditedGameSettings()
    {
        var changes = new Dictionary<string, string>();
        void Add(string key, string value)
        {
            if (value.Length > 0 && value != displayedSettings.GetValueOrDefault(key, ""))
                changes[key] = value;
        }
        Add("nick", NickBox.Text);
        Add("display_resolution", ResolutionBox.Text);
        // Combo boxes count as changed only when their tag differs from the snapshot. Tag "0:2"
        // adds display_windowed "0" and display_fullscreen_style "2", while "1:x" adds only the
        // windowed key.
        if (WindowModeBox.SelectedItem is ComboBoxItem window && (string?)window.Tag != displayedWindowMode)
        {
            var parts = ((string)window.Tag!).Split(':');
            Add("display_windowed", parts[0]);
            if (parts[0] == "0") Add("display_fullscreen_style", parts[1]);
        }
        if (AnisotropyBox.SelectedItem is ComboBoxItem anisotropy && (string?)anisotropy.Tag != displayedAnisotropy)
            Add("anisotropic", (string)anisotropy.Tag!);
        if (FieldOfViewBox.SelectedItem is ComboBoxItem fov && (string?)fov.Tag != displayedFieldOfView)
            Add("fov", (string)fov.Tag!);
        return changes;
    }

    /// <summary>
    /// Engine.NotRunning is called before anything is compared or written.
    /// </summary>
    private async void SaveGameSettings_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        try
        {
            Engine.NotRunning();
            // If the build changed since the last load, the form is reloaded and the save aborted,
            // so edits made for one client never reach another.
            if (displayedSettingsClient != SelectedClient)
            {
                LoadGameSettings();
                throw new IOException("Выбрана другая версия клиента. Настройки перечитаны; внесите изменения ещё раз.");
            }
            // The changes are captured and validated before Run, so the background action writes
            // exactly these values.
            var changes = EditedGameSettings();
            GameSettings.Validate(changes);
            if (changes.Count == 0) { GameSettingsStatus.Text = "Изменений нет."; return; }
            await Run(async ct =>
            {
                // Saves into the client folder returned by InstallClient, which installs the
                // client first if needed, then reloads the form from disk.
                var file = GameSettings.Save(await InstallClient(ct), changes);
                LoadGameSettings();
                Footer.Text = "Настройки сохранены для MTA " + prefs.Build + ".";
                GameSettingsStatus.Text = "Сохранено. Применится при следующем запуске.";
                GameSettingsStatus.ToolTip = file;
            });
        }
        catch (Exception ex) { await Notice("Настройки не сохранены", ex.Message, "error"); }
    }

    private async void ImportGameSettings_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        var folder = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Выберите прежнюю папку MTA с Multi Theft Auto.exe",
            InitialDirectory = Directory.Exists(prefs.ClientSettingsSource)
                ? prefs.ClientSettingsSource
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };
        if (folder.ShowDialog(this) != true) return;
        try
        {
            Engine.NotRunning();
            // Reads the chosen folder first so read errors appear before the confirmation. A
            // folder without a core configuration file is rejected.
            GameSettings.Read(folder.FolderName);
            if (ClientConfiguration.CoreFile(folder.FolderName) is null)
                throw new IOException("В этой папке нет конфигурации MTA.");
            if (!await Notice("Импортировать настройки MTA?", "Ник, бинды, параметры окна и остальные настройки " +
                "выбранного клиента PRINELIX будут заменены настройками из:\n\n" + folder.FolderName +
                "\n\nТекущие настройки PRINELIX сохранятся в резервной копии. Исходная установка MTA останется без изменений.",
                "import", true))
                return;
            await Run(async ct =>
            {
                var client = await InstallClient(ct);
                // Checked again right before files are replaced, after InstallClient, which can
                // take time.
                Engine.NotRunning();
                var backup = GameSettings.Import(folder.FolderName, client);
                // Stores the imported folder as the settings source, so InstallClient passes it to
                // later installs.
                prefs.ClientSettingsSource = folder.FolderName;
                Save();
                LoadGameSettings();
                GameSettingsStatus.Text = "Настройки и бинды импортированы для MTA " + prefs.Build + ".";
                GameSettingsStatus.ToolTip = backup;
                Footer.Text = "Резервная копия настроек: " + backup;
            });
        }
        catch (Exception ex) { await Notice("Импорт не выполнен", ex.Message, "error"); }
    }

    #endregion
    /// <summary>
    /// Only the stored root changes, which affects later installs; nothing is moved here. Paths
    /// that fail the Compatible check are rejected with a warning.
    /// </summary>
    private async void ChangeClientRoot_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Каталог клиентов MTA: версии будут в отдельных подпапках",
            InitialDirectory = Directory.Exists(prefs.InstallRoot)
                ? prefs.InstallRoot
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        if (dialog.ShowDialog(this) == true)
        {
            if (!ClientPaths.Compatible(dialog.FolderName))
            {
                await Notice("Выберите другую папку", "Для MTA нужен путь с латинскими символами, например C:\\Games\\PRINELIX.", "warning");
                return;
            }
            prefs.InstallRoot = dialog.FolderName;
            Save();
            ClientRoot.Text = prefs.InstallRoot;
            ClientStatus.Text = "Новые установки клиентов будут размещены в выбранной папке.";
        }
    }

    /// <summary>
    /// Opens the folder through the shell only if it still exists, and shows a hint otherwise.
    /// </summary>
    private async void OpenGameFolder_Click(object s, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(prefs.GamePath) && Directory.Exists(prefs.GamePath))
            Process.Start(new ProcessStartInfo(prefs.GamePath) { UseShellExecute = true });
        else await Notice("Сначала добавьте GTA", "Подключите свою папку или скачайте подготовленную сборку.");
    }

    /// <summary>
    /// Switching pages hides any open article and increments articleGeneration, which stops an
    /// article still loading images.
    /// </summary>
    private void GoPage(string page)
    {
        activePage = page;
        Article.Visibility = Visibility.Collapsed;
        articleGeneration++;
        HomePage.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        NewsPage.Visibility = page == "news" ? Visibility.Visible : Visibility.Collapsed;
        LibraryPage.Visibility = page == "library" ? Visibility.Visible : Visibility.Collapsed;
        HelpPage.Visibility = page == "help" ? Visibility.Visible : Visibility.Collapsed;
        GameSettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        // Only the four navigation buttons carry the active tag; the settings page has no button
        // of its own.
        HomeButton.Tag = page == "home" ? "active" : null;
        NewsButton.Tag = page == "news" ? "active" : null;
        LibraryButton.Tag = page == "library" ? "active" : null;
        HelpButton.Tag = page == "help" ? "active" : null;
        PageLabel.Text = page == "news" ? "НОВОСТИ" : page == "library" ? "МОЯ ИГРА" : page == "settings" ? "НАСТРОЙКИ ИГРЫ" : page == "help" ? "ПОМОЩЬ" : "ГЛАВНАЯ";
        FooterInstallButton.Visibility = !busy && !paused && page != "home" && string.IsNullOrEmpty(prefs.GamePath)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Home_Click(object s, RoutedEventArgs e) => GoPage("home");
    private void AllNews_Click(object s, RoutedEventArgs e) => GoPage("news");
    private void Library_Click(object s, RoutedEventArgs e) => GoPage("library");
    private void Help_Click(object s, RoutedEventArgs e) => GoPage("help");
    private void Website_Click(object s, RoutedEventArgs e) => OpenLink("https://community.example");
    /// <summary>
    /// Opens only absolute https URLs and ignores anything else, including URLs from news data.
    /// </summary>
    private static void OpenLink(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }
    private void CopyServer_Click(object s, RoutedEventArgs e)
    {
        Clipboard.SetText(ServerAddress);
        Footer.Text = "Адрес сервера скопирован.";
    }
    private async void Refresh_Click(object s, RoutedEventArgs e) => await LoadNews();
    /// <summary>
    /// Loads news from the bundled asset or the server, keeps the newest 100 by the Date string,
    /// and renders them.
    /// </summary>
    private async Task LoadNews(bool online = true)
    {
        try
        {
            var items = online
                ? await transport.News(lifetime.Token)
                : Data.Read<List<NewsItem>>(Data.Asset("news.json"));
            var loaded = items.OrderByDescending(x => x.Date).Take(100).ToList();
            // The new list is published before the image awaits. A later LoadNews replaces it, so
            // the reference check below stops the earlier call midway.
            news = loaded;
            NewsList.Children.Clear();
            NewsCards.Children.Clear();
            foreach (var n in loaded)
            {
                var image = n.Images.FirstOrDefault();
                var source = image is null ? null : await ImageSource(image.Src);
                if (loaded != news) return;
                // The first four items also get compact rows on the home list; every item gets a
                // card.
                if (NewsList.Children.Count < 4)
                {
                    var item = new Grid();
                    item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                    item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var preview = new Image { Source = source, Width = 100, Height = 75, Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Top };
                    item.Children.Add(preview);
                    var text = new StackPanel { Margin = new Thickness(13, 0, 0, 0) };
                    Grid.SetColumn(text, 1);
                    text.Children.Add(Text(n.Title, 12, "#E1E6EF", lines: 3));
                    text.Children.Add(Text(Date(n.Date), 9, "#64738A", 8));
                    item.Children.Add(text);
                    var entry = new Button { Content = item, Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0, 11, 0, 15), Margin = new Thickness(0, 0, 0, 10) };
                    entry.Click += async (_, _) => await OpenArticle(n);
                    NewsList.Children.Add(entry);
                }
                var stack = new StackPanel();
                stack.Children.Add(new Image { Source = source, Height = 145, Stretch = Stretch.UniformToFill });
                var body = new StackPanel { Margin = new Thickness(15, 14, 15, 18) };
                body.Children.Add(Text(n.Label.ToUpperInvariant() + " / " + Date(n.Date), 9, "#D77794"));
                body.Children.Add(Text(n.Title, 17, "#ECF0F6", 9, 2));
                body.Children.Add(Text(n.Summary, 11, "#8898B2", 10, 3));
                stack.Children.Add(body);
                var card = new Button { Content = stack, Padding = new Thickness(0), Background = ColorBrush("#9C19202E"), BorderBrush = ColorBrush("#354053"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 16, 18), VerticalContentAlignment = VerticalAlignment.Top };
                card.Click += async (_, _) => await OpenArticle(n);
                NewsCards.Children.Add(card);
            }
            ResizeCards();
        }
        catch (OperationCanceledException) { }
        catch { NewsList.ToolTip = "Не удалось обновить новости. Попробуйте позже."; }
    }

    private void Cards_SizeChanged(object s, SizeChangedEventArgs e)
    {
        ResizeCards();
    }

    /// <summary>
    /// Two card columns: for width 800, (800 − 32) / 2 = 384; at 400 the minimum 220 applies;
    /// before layout, when the width is 100 or less, 350 is used.
    /// </summary>
    private void ResizeCards()
    {
        var width = NewsCards.ActualWidth > 100 ? Math.Max(220, (NewsCards.ActualWidth - 32) / 2) : 350;
        foreach (FrameworkElement card in NewsCards.Children) card.Width = width;
    }

    /// <summary>
    /// Parses with the current culture and returns the original string unchanged when parsing
    /// fails.
    /// </summary>
    private static string Date(string date)
        => DateTime.TryParse(date, out var parsed) ? parsed.ToString("dd.MM.yyyy") : date;

    /// <summary>
    /// When lines is above zero, the height is capped at lines × 1.5 × size; size 12 with 3 lines
    /// gives 54 with an ellipsis.
    /// </summary>
    private static TextBlock Text(string text, double size, string color, double top = 0, int lines = 0)
        => new TextBlock
        {
            Text = text, FontSize = size, Foreground = ColorBrush(color), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0), LineHeight = size * 1.5,
            MaxHeight = lines > 0 ? size * 1.5 * lines : double.PositiveInfinity,
            TextTrimming = lines > 0 ? TextTrimming.CharacterEllipsis : TextTrimming.None
        };
    /// <summary>
    /// OnLoad reads the file completely during EndInit, and Freeze makes the bitmap immutable so it
    /// can be shared across threads.
    /// </summary>
    private static BitmapImage LocalImage(string relative)
    {
        var image = new BitmapImage();
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(Data.Asset(relative));
        image.DecodePixelWidth = 1600;
        image.EndInit(); image.Freeze();
        return image;
    }

    /// <summary>
    /// Fetches a news image to a local path and decodes it. A null path or any exception gives
    /// null, and callers then show nothing.
    /// </summary>
    private async Task<ImageSource?> ImageSource(string relative)
    {
        try
        {
            var path = await transport.NewsImage(relative, lifetime.Token);
            if (path == null) return null;
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(path);
            image.DecodePixelWidth = 1440; image.EndInit(); image.Freeze();
            return image;
        }
        catch { return null; }
    }

    /// <summary>
    /// GoPage increments the generation first, and this call takes the next value. Any navigation
    /// during an image await ends this render.
    /// </summary>
    private async Task OpenArticle(NewsItem n)
    {
        GoPage("news");
        var generation = ++articleGeneration;
        Article.Visibility = Visibility.Visible;
        ArticleBody.Children.Clear();
        ArticleBody.Children.Add(Text(Date(n.Date) + " / " + n.Label, 11, "#D77794"));
        ArticleBody.Children.Add(Text(n.Title, 31, "#F4F6FA", 14));
        ArticleBody.Children.Add(Text(n.Summary, 16, "#9EAEC5", 16));
        if (!string.IsNullOrEmpty(n.Notice)) ArticleBody.Children.Add(Text(n.Notice, 12, "#D59AAE", 19));
        // Caps of 30 sections, 100 items per section, 15 images and 10 source links bound how many
        // elements one article can add.
        foreach (var section in n.Sections.Take(30))
        {
            ArticleBody.Children.Add(Text(section.Title, 20, "#E9EDF5", 26));
            foreach (var item in section.Items.Take(100))
                ArticleBody.Children.Add(Text("•  " + item, 14, "#AEBBD0", 11));
        }
        foreach (var image in n.Images.Take(15))
        {
            var source = await ImageSource(image.Src);
            if (generation != articleGeneration) return;
            if (source != null)
                ArticleBody.Children.Add(new Image { Source = source, Stretch = Stretch.Uniform, Margin = new Thickness(0, 25, 0, 0) });
            // A caption is added even when its image failed to load.
            if (!string.IsNullOrEmpty(image.Caption))
                ArticleBody.Children.Add(Text(image.Caption, 11, "#7586A0", 9));
        }
        foreach (var source in n.Sources.Take(10))
        {
            var button = new Button { Content = source.Label + " ↗", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 22, 0, 0) };
            button.Click += (_, _) => OpenLink(source.Url);
            ArticleBody.Children.Add(button);
        }
    }

    private void CloseArticle_Click(object s, RoutedEventArgs e) => GoPage("news");

    /// <summary>
    /// Download progress shows a disabled button with the percent. Only when Prepare returns true
    /// does it become an enabled restart button, and any exception hides it.
    /// </summary>
    private async Task CheckLauncherUpdate()
    {
        try
        {
            var download = new Progress<TransferProgress>(p =>
            {
                UpdateButton.Visibility = Visibility.Visible;
                UpdateButton.Content = $"Лаунчер · обновление {p.Percent:0}%";
                UpdateButton.IsEnabled = false;
            });
            if (await Updater.Prepare(transport, download, lifetime.Token))
            {
                UpdateButton.Visibility = Visibility.Visible;
                UpdateButton.Content = "Обновление готово · перезапустить";
                UpdateButton.IsEnabled = true;
            }
        }
        catch { UpdateButton.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Refuses to restart during an operation or a pause. Otherwise StartApply runs and the window
    /// closes, with no veto because nothing is busy.
    /// </summary>
    private async void Update_Click(object s, RoutedEventArgs e)
    {
        if (busy || paused)
        {
            await Notice("Обновление уже готово", "Завершите текущую операцию или остановите её. " +
                "Затем перезапустите лаунчер, чтобы установить новую версию.", "info");
            return;
        }
        try
        {
            Updater.StartApply();
            Close();
        }
        catch (Exception ex)
        {
            await Notice("Не удалось установить обновление", ex.Message, "error");
        }
    }

    /// <summary>
    /// Shows the overlay dialog and returns true for accept or Enter and false for cancel or
    /// Escape. The semaphore makes a second call wait until the first dialog closes.
    /// </summary>
    private async Task<bool> Notice(string title, string message, string kind = "info", bool confirm = false)
    {
        await dialogGate.WaitAsync();
        var previousFocus = Keyboard.FocusedElement;
        try
        {
            DialogTitle.Text = title;
            DialogMessage.Text = message;
            DialogEyebrow.Text = kind switch
            {
                "error" => "НЕ УДАЛОСЬ ПРОДОЛЖИТЬ",
                "success" => "ВСЁ ГОТОВО",
                "confirm" => "ВОССТАНОВЛЕНИЕ ИГРЫ",
                "warning" => "ПРОВЕРКА ФАЙЛОВ",
                "cache" => "РЕСУРСЫ СЕРВЕРА",
                _ => "PRINELIX LAUNCHER"
            };
            DialogEyebrow.Foreground = ColorBrush(kind == "success" ? "#86B69E" : "#D96886");
            // The kinds "cache" and "import" set their own accept labels. Other confirmations use
            // the repair label, and plain notices show no cancel button.
            DialogAccept.Content = kind == "cache" ? "Войти сейчас" : kind == "import" ? "Импортировать" : confirm ? "Восстановить" : "Понятно";
            DialogCancel.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
            // RunContinuationsAsynchronously keeps the awaiting code, including the finally block,
            // from running inside the click handler that resolves the dialog.
            dialogResult = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            DialogOverlay.Visibility = Visibility.Visible;
            DialogAccept.Focus();
            return await dialogResult.Task;
        }
        finally
        {
            // Hides the overlay, restores the earlier focus and releases the gate, whatever the
            // outcome.
            DialogOverlay.Visibility = Visibility.Collapsed;
            dialogResult = null;
            previousFocus?.Focus();
            dialogGate.Release();
        }
    }

    private void DialogAccept_Click(object s, RoutedEventArgs e) => dialogResult?.TrySetResult(true);
    private void DialogCancel_Click(object s, RoutedEventArgs e) => dialogResult?.TrySetResult(false);
    private void CopyDialog_Click(object s, RoutedEventArgs e) =>
        Clipboard.SetText(DialogTitle.Text + "\n\n" + DialogMessage.Text);
    private void Minimize_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximize_Click(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object s, RoutedEventArgs e) => Close();
    /// <summary>
    /// Drags the window from the title bar. Clicks that land inside any button, found by walking up
    /// the visual tree, are left to the button, and a double-click toggles maximize.
    /// </summary>
    private void Title_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source != null; source = VisualTreeHelper.GetParent(source))
            if (source is ButtonBase) return;
        if (e.ClickCount == 2) { Maximize_Click(s, e); return; }
        DragMove();
    }
    /// <summary>
    /// While an operation runs, closing is cancelled and the operation stopped rather than paused,
    /// so the window closes on the next attempt after Run finishes. A paused state alone does not
    /// block closing.
    /// </summary>
    private void OnClosing(object? s, CancelEventArgs e)
    {
        if (busy && operation != null)
        {
            e.Cancel = true;
            paused = false;
            operation.Cancel();
            Footer.Text = "Останавливаем операцию. Докачка сохранится; после остановки окно можно закрыть.";
        }
    }
}
