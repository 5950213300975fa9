/*
 * Drives the main window of a player-side check: it finds local Steam profiles, confirms a pending
 * check (the claim) with the server API, runs the scan steps and uploads the report, and also
 * offers a local file-name search. Control normally flows from the constructor's discovery through
 * BeginCheckAsync to ClaimAsync and then StartScanAsync, whose callbacks push per-step progress to
 * the API and whose end uploads a final report in up to three attempts. The flags IsDiscovering,
 * IsClaiming, IsClaimed, IsScanning and IsCompleted are shared by all of this and gate the
 * commands. A failed final upload keeps the report in _finalReport so RetryUploadCommand can send
 * it again.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using ZalreMex.Check.Infrastructure;
using ZalreMex.Check.Models;
using ZalreMex.Check.Services;

namespace ZalreMex.Check.ViewModels;

/// <summary>
/// Implements IDisposable so the scan and search cancellation sources and the API client are
/// released together with the view model.
/// </summary>
public sealed class MainViewModel : NotifyBase, IDisposable
{
    /// <summary>
    /// Sent with the claim request built in ClaimAsync.
    /// </summary>
    private const string ClientVersion = "1.4.4";

    private readonly SteamDiscoveryService _steamDiscovery = new();
    private readonly CheckApiClient _api = new();
    private readonly FileSearchService _fileSearch = new();
    /// <summary>
    /// Non-null only while StartScanAsync runs; its finally disposes and clears it, so cancel calls
    /// outside a scan do nothing.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Replaced at the start of each search and kept afterwards until the next search or Dispose.
    /// </summary>
    private CancellationTokenSource? _fileSearchCts;
    private SteamAccount? _activeAccount;
    /// <summary>
    /// Server answer from the last successful claim; null until then and reset by each discovery.
    /// PlayerName, ServerName, StatsCaption and the IP properties read from it.
    /// </summary>
    private ClaimResponse? _claim;
    /// <summary>
    /// Report of the last finished scan, or one built from the step view models after a failure;
    /// RetryUploadAsync sends exactly this object.
    /// </summary>
    private CheckReport? _finalReport;
    private bool _isDiscovering;
    private bool _isClaiming;
    private bool _isClaimed;
    private bool _isScanning;
    private bool _isCompleted;
    private bool _needsUploadRetry;
    private bool _hasClaimError;
    private int _progressPercent;
    private int? _riskScore;
    private bool _isFileSearching;
    private string _statusText = "Нажмите «Начать проверку». Steam и активный вызов будут проверены автоматически.";
    private string _currentStep = "Ожидание";
    private string _resultText = string.Empty;
    private string _resultLevel = "neutral";
    private string _selectedTab = "checks";
    private string _fileSearchQuery = string.Empty;
    private string _fileSearchStatus = "Введите имя, часть имени или расширение и запустите поиск.";

    public ObservableCollection<SteamAccount> SteamAccounts { get; } = [];
    public ObservableCollection<ScanStepViewModel> ScanSteps { get; } = [];
    public ObservableCollection<RecentKill> RecentKills { get; } = [];
    public ObservableCollection<FileSearchResult> FileSearchResults { get; } = [];
    /// <summary>
    /// Captured once when the view model is created and not refreshed afterwards.
    /// </summary>
    public SystemProfile SystemProfile { get; } = SystemProfileService.Capture();

    public MainViewModel()
    {
        // The flag setters below call RaiseCanExecuteChanged on these commands whenever a flag
        // that their predicate reads changes.
        StartCommand = new AsyncRelayCommand(BeginCheckAsync, CanStart);
        CancelCommand = new AsyncRelayCommand(CancelAsync, () => IsScanning);
        RetryUploadCommand = new AsyncRelayCommand(RetryUploadAsync, () => NeedsUploadRetry && _finalReport is not null);
        SearchFilesCommand = new AsyncRelayCommand(SearchFilesAsync, CanSearchFiles);
        CancelFileSearchCommand = new AsyncRelayCommand(CancelFileSearchAsync, () => IsFileSearching);
        // Navigation is allowed only after a claim succeeded; SelectTab checks IsClaimed again
        // itself.
        NavigateCommand = new RelayCommand(SelectTab, _ => IsClaimed);
        SetSearchFilterCommand = new RelayCommand(SetSearchFilter);
        ToggleLanguageCommand = new RelayCommand(_ => ToggleLanguage());

        // ScanSteps is built in the same order as ScanService.Steps, which the scan callbacks rely
        // on when they index ScanSteps by step index.
        foreach (var definition in ScanService.Steps)
            ScanSteps.Add(new ScanStepViewModel(definition));

        // Discovery runs without awaiting and with verifyCall false, so it only fills the account
        // list and status text and does not call ClaimAsync; its errors are caught inside.
        _ = DiscoverSteamAsync(verifyCall: false);
    }

    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand CancelCommand { get; }
    public AsyncRelayCommand RetryUploadCommand { get; }
    public AsyncRelayCommand SearchFilesCommand { get; }
    public AsyncRelayCommand CancelFileSearchCommand { get; }
    public RelayCommand NavigateCommand { get; }
    public RelayCommand SetSearchFilterCommand { get; }
    public RelayCommand ToggleLanguageCommand { get; }

    /// <summary>
    /// Each tab filters the shared ScanSteps by step Id, so one step can appear on several tabs;
    /// software.autoruns is listed for both the game and mouse tabs.
    /// </summary>
    public IEnumerable<ScanStepViewModel> GameSteps =>
        ScanSteps.Where(step => step.Id is "system.integrity" or "rust.modules" or "software.autoruns" or "drivers.integrity");

    public IEnumerable<ScanStepViewModel> MouseSteps =>
        ScanSteps.Where(step => step.Id is "macro.configs" or "software.autoruns" or "filesystem.indicators");

    public IEnumerable<ScanStepViewModel> ActivitySteps =>
        ScanSteps.Where(step => step.Id is "prefetch.execution" or "registry.execution" or "windows.events" or "user.activity" or "browser.artifacts" or "cleanup.indicators");

    public IEnumerable<ScanStepViewModel> UsbSteps =>
        ScanSteps.Where(step => step.Id is "usb.history");

    public string SelectedTab
    {
        get => _selectedTab;
        // Only the seven known tab names are accepted; any other value writes the current tab
        // back, keeping it unchanged. SelectTab uses the same list, so both must stay in step.
        set => Set(ref _selectedTab, value is "overview" or "activity" or "files" or "mouse" or "game" or "usb" or "checks" ? value : _selectedTab);
    }

    public string FileSearchQuery
    {
        get => _fileSearchQuery;
        set
        {
            // Set returns false when the value did not change, so the command re-query runs only
            // on a real edit; the same guard pattern is used by the setters below.
            if (!Set(ref _fileSearchQuery, value)) return;
            SearchFilesCommand.RaiseCanExecuteChanged();
        }
    }

    public string FileSearchStatus
    {
        get => _fileSearchStatus;
        private set => Set(ref _fileSearchStatus, value);
    }

    public bool IsFileSearching
    {
        get => _isFileSearching;
        private set
        {
            if (!Set(ref _isFileSearching, value)) return;
            // FileSearchBusyVisibility is computed from this flag and has no notification of its
            // own.
            Raise(nameof(FileSearchBusyVisibility));
            SearchFilesCommand.RaiseCanExecuteChanged();
            CancelFileSearchCommand.RaiseCanExecuteChanged();
        }
    }

    public SteamAccount? ActiveAccount
    {
        get => _activeAccount;
        private set
        {
            if (!Set(ref _activeAccount, value)) return;
            Raise(nameof(ActiveSteamCaption));
            Raise(nameof(ActiveSteamHeader));
            Raise(nameof(ActiveSteamAvatarUrl));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Fallback texts are shown while no active account is known.
    /// </summary>
    public string ActiveSteamCaption => ActiveAccount?.Caption ?? "Активный Steam не найден";
    public string ActiveSteamHeader => ActiveAccount?.DisplayName ?? "STEAM НЕ ОПРЕДЕЛЁН";
    public string? ActiveSteamAvatarUrl => ActiveAccount?.AvatarUrl;
    public string LogPathCaption => "Журнал ошибок: " + FileLog.CurrentLogPath;

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public string CurrentStep
    {
        get => _currentStep;
        private set => Set(ref _currentStep, value);
    }

    public string ResultText
    {
        get => _resultText;
        private set
        {
            // ResultVisibility also depends on RiskScore and NeedsUploadRetry, whose setters raise
            // it too.
            if (Set(ref _resultText, value)) Raise(nameof(ResultVisibility));
        }
    }

    public bool HasClaimError
    {
        get => _hasClaimError;
        private set
        {
            if (!Set(ref _hasClaimError, value)) return;
            Raise(nameof(ClaimStatusBrush));
        }
    }

    public bool IsDiscovering
    {
        get => _isDiscovering;
        private set
        {
            if (!Set(ref _isDiscovering, value)) return;
            Raise(nameof(StartButtonCaption));
            Raise(nameof(StartBusyVisibility));
            RefreshCommands();
        }
    }

    public bool IsClaiming
    {
        get => _isClaiming;
        private set
        {
            if (!Set(ref _isClaiming, value)) return;
            Raise(nameof(StartButtonCaption));
            Raise(nameof(StartBusyVisibility));
            RefreshCommands();
        }
    }

    public bool IsClaimed
    {
        get => _isClaimed;
        private set
        {
            if (!Set(ref _isClaimed, value)) return;
            Raise(nameof(ClaimVisibility));
            Raise(nameof(CheckVisibility));
            // Claiming unlocks navigation and file search, which both require IsClaimed.
            NavigateCommand.RaiseCanExecuteChanged();
            SearchFilesCommand.RaiseCanExecuteChanged();
            RefreshCommands();
        }
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (!Set(ref _isScanning, value)) return;
            Raise(nameof(ScanningVisibility));
            RefreshCommands();
        }
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        private set
        {
            // A completed session disables Start, since CanStart requires IsCompleted to be false.
            if (Set(ref _isCompleted, value)) RefreshCommands();
        }
    }

    public bool NeedsUploadRetry
    {
        get => _needsUploadRetry;
        private set
        {
            if (!Set(ref _needsUploadRetry, value)) return;
            Raise(nameof(RetryVisibility));
            Raise(nameof(ResultVisibility));
            RetryUploadCommand.RaiseCanExecuteChanged();
        }
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        private set => Set(ref _progressPercent, value);
    }

    public int? RiskScore
    {
        get => _riskScore;
        private set
        {
            if (!Set(ref _riskScore, value)) return;
            Raise(nameof(RiskCaption));
            Raise(nameof(ResultBrush));
            Raise(nameof(ResultVisibility));
        }
    }

    public string ResultLevel
    {
        get => _resultLevel;
        private set { if (Set(ref _resultLevel, value)) Raise(nameof(ResultBrush)); }
    }

    /// <summary>
    /// Uses the trimmed player name, else the SteamId when the name is null, else a generic label.
    /// </summary>
    public string PlayerName => _claim?.Check.PlayerName?.Trim() ?? _claim?.Check.SteamId ?? "Игрок";
    public string ServerName => _claim?.Check.Server.Name ?? "—";
    /// <summary>
    /// Kdr is formatted with two decimals, for example 1.5 becomes "1.50"; a null Kdr shows a dash.
    /// </summary>
    public string StatsCaption => _claim is null
        ? "—"
        : $"K/D {_claim.Check.Stats.Kdr?.ToString("0.00") ?? "—"}  ·  {_claim.Check.Stats.Kills} убийств  ·  {_claim.Check.Stats.Deaths} смертей  ·  {_claim.Check.Stats.HitsHead} попаданий в голову";

    /// <summary>
    /// Any value other than match or mismatch, including having no claim at all, gives the
    /// could-not-compare text; IpBrush below uses the same three cases.
    /// </summary>
    public string IpCaption => _claim?.Check.IpComparison switch
    {
        "match" => "IP клиента совпадает с игровой сессией",
        "mismatch" => "IP клиента отличается от IP на сервере — проверьте VPN или другой ПК",
        _ => "Сравнить IP не удалось"
    };

    public Brush IpBrush => _claim?.Check.IpComparison switch
    {
        "match" => Brush("#4ADE80"),
        "mismatch" => Brush("#FBBF24"),
        _ => Brush("#8B8B95")
    };

    /// <summary>
    /// For example a score of 45 gives "Риск 45/100"; with no score the caption is empty.
    /// </summary>
    public string RiskCaption => RiskScore is { } score ? $"Риск {score}/100" : "";
    public string StartButtonCaption => IsDiscovering ? "Ищем Steam…" : IsClaiming ? "Проверяем вызов…" : "Начать проверку";

    public Brush ClaimStatusBrush => HasClaimError ? Brush("#F87171") : Brush("#8B8B95");

    /// <summary>
    /// An explicit danger, warning or success level wins; only for other levels such as neutral
    /// does the score decide. For example neutral with RiskScore 45 gives the danger brush, 10 the
    /// warning brush, and 0 or null the default brush, since comparisons with a null int? are
    /// false.
    /// </summary>
    public Brush ResultBrush => ResultLevel switch
    {
        "danger" => Brush("#F87171"),
        "warning" => Brush("#FBBF24"),
        "success" => Brush("#4ADE80"),
        _ when RiskScore >= 30 => Brush("#F87171"),
        _ when RiskScore > 0 => Brush("#FBBF24"),
        _ => Brush("#8B8B95")
    };

    public Visibility ClaimVisibility => IsClaimed ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CheckVisibility => IsClaimed ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ScanningVisibility => IsScanning ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RetryVisibility => NeedsUploadRetry ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StartBusyVisibility => IsDiscovering || IsClaiming ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The result panel stays collapsed only when there is no text, no score and no pending retry.
    /// </summary>
    public Visibility ResultVisibility => string.IsNullOrWhiteSpace(ResultText) && RiskScore is null && !NeedsUploadRetry ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Raised by hand after RecentKills is refilled, because a change in the collection's count
    /// raises no property notification here.
    /// </summary>
    public Visibility RecentKillsEmptyVisibility => RecentKills.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FileSearchBusyVisibility => IsFileSearching ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Raised by hand at the start and end of SearchFilesAsync, for the same reason as the
    /// recent-kills visibility.
    /// </summary>
    public Visibility FileSearchEmptyVisibility => FileSearchResults.Count == 0 && !IsFileSearching ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Does nothing when no scan is running, because _scanCts is null then.
    /// </summary>
    public void CancelScan() => _scanCts?.Cancel();

    /// <summary>
    /// Resets claim state first, so a rediscovery always needs a fresh claim before scanning;
    /// verifyCall decides whether a found active account is claimed right away.
    /// </summary>
    private async Task DiscoverSteamAsync(bool verifyCall)
    {
        IsDiscovering = true;
        IsClaimed = false;
        IsCompleted = false;
        HasClaimError = false;
        _claim = null;
        StatusText = "Ищем локальные Steam-профили…";
        var shouldCheckCall = false;

        try
        {
            // Passing CancellationToken.None means discovery cannot be cancelled from the UI.
            var accounts = await _steamDiscovery.DiscoverAsync(CancellationToken.None);
            SteamAccounts.Clear();
            foreach (var account in accounts) SteamAccounts.Add(account);

            // The first account flagged active becomes ActiveAccount; with none, the status asks
            // the user to start Steam and the claim is skipped.
            ActiveAccount = accounts.FirstOrDefault(account => account.IsActive);
            StatusText = ActiveAccount is null
                ? "Запустите Steam и войдите в аккаунт, который вызван на проверку."
                : verifyCall ? $"Steam найден. Локальных профилей: {accounts.Count}." : "Нажмите «Начать проверку». Активный Steam уже определён.";
            shouldCheckCall = ActiveAccount is not null;
        }
        catch (Exception ex)
        {
            FileLog.Error("Steam.Discovery", ex);
            StatusText = "Не удалось прочитать локальную конфигурацию Steam: " + ex.Message;
        }
        finally
        {
            // Cleared before any claim so the start button caption moves from the discovering text
            // to the claiming text, since IsDiscovering takes precedence in StartButtonCaption.
            IsDiscovering = false;
        }

        // Kept outside the try so claim failures are reported by ClaimAsync's own handler rather
        // than as a discovery error.
        if (verifyCall && shouldCheckCall) await ClaimAsync();
    }

    private async Task ClaimAsync()
    {
        // Without an active account there is nothing to claim and no flags are touched.
        if (ActiveAccount is null) return;
        IsClaiming = true;
        HasClaimError = false;
        StatusText = "Проверяем вызов через zalremex…";

        try
        {
            // DetectedSteamIds lists each local SteamId once, and DeviceHash is derived from the
            // active SteamId.
            var request = new ClaimRequest
            {
                ActiveSteamId = ActiveAccount.SteamId,
                DetectedSteamIds = SteamAccounts.Select(account => account.SteamId).Distinct().ToList(),
                DeviceHash = DeviceIdentityService.CreateDeviceHash(ActiveAccount.SteamId),
                ClientVersion = ClientVersion,
                OsVersion = $"Windows {Environment.OSVersion.Version} · {RuntimeInformation.OSArchitecture}"
            };
            // On success the server's account list replaces the local one: names and avatars from
            // the server win and the local entry fills gaps, while the most-recent flag comes only
            // from the local data.
            _claim = await _api.ClaimAsync(request);
            var localAccounts = SteamAccounts.ToDictionary(account => account.SteamId, StringComparer.Ordinal);
            SteamAccounts.Clear();
            // OrderByDescending on the active flag puts active accounts at the head of the list.
            foreach (var account in _claim.Check.SteamAccounts.OrderByDescending(account => account.Active))
            {
                localAccounts.TryGetValue(account.SteamId, out var localAccount);
                SteamAccounts.Add(new SteamAccount(
                    account.SteamId,
                    account.Name ?? localAccount?.PersonaName,
                    account.Active,
                    localAccount?.IsMostRecent ?? false,
                    account.AvatarUrl ?? localAccount?.AvatarUrl,
                    account.ActiveExternalBanCount,
                    account.ExternalBanCount,
                    account.ExternalBans,
                    ExternalBansChecked: true));
            }
            // Resolved again because the list was rebuilt with new objects; when the object
            // differs, the dependent display properties are raised.
            ActiveAccount = SteamAccounts.FirstOrDefault(account => account.IsActive);
            IsClaimed = true;
            // Every successful claim returns the view to the checks tab.
            SelectedTab = "checks";
            // A session the server reports as completed blocks a new scan, because BeginCheckAsync
            // and CanStart both test IsCompleted.
            IsCompleted = _claim.Session.Status == "completed";
            ProgressPercent = _claim.Session.ProgressPercent;
            RecentKills.Clear();
            foreach (var kill in _claim.Check.RecentKills) RecentKills.Add(kill);
            // These properties read _claim or RecentKills directly and are not raised by any
            // setter, so they are refreshed here.
            Raise(nameof(RecentKillsEmptyVisibility));
            Raise(nameof(PlayerName));
            Raise(nameof(ServerName));
            Raise(nameof(StatsCaption));
            Raise(nameof(IpCaption));
            Raise(nameof(IpBrush));
            Raise(nameof(ActiveSteamHeader));
            Raise(nameof(ActiveSteamAvatarUrl));
            StatusText = IsCompleted
                ? "Проверка для этого вызова уже была завершена."
                : "Вызов подтверждён. Запускаем проверку…";
            if (IsCompleted)
            {
                CurrentStep = "Завершено ранее";
                ProgressPercent = 100;
                ResultLevel = "success";
                ResultText = "Проверка для этого вызова уже завершена. Новый отчёт не создаётся.";
            }
        }
        catch (Exception ex)
        {
            FileLog.Error("Api.Claim", ex);
            // HasClaimError switches the status brush; IsClaimed stays false, so Start remains
            // available for another attempt.
            HasClaimError = true;
            StatusText = ex.Message;
        }
        finally
        {
            IsClaiming = false;
        }
    }

    /// <summary>
    /// Start is blocked while any phase is busy and after a completed check; IsClaimed is not
    /// required because BeginCheckAsync claims on demand.
    /// </summary>
    private bool CanStart() => !IsDiscovering && !IsClaiming && !IsScanning && !IsCompleted;

    private bool CanSearchFiles() => IsClaimed && !IsFileSearching && !string.IsNullOrWhiteSpace(FileSearchQuery);

    private void SelectTab(object? parameter)
    {
        if (!IsClaimed || parameter is not string tab) return;
        // Uses the same whitelist as the SelectedTab setter; unknown names leave the tab
        // unchanged.
        SelectedTab = tab is "overview" or "activity" or "files" or "mouse" or "game" or "usb" or "checks" ? tab : SelectedTab;
    }

    private void SetSearchFilter(object? parameter)
    {
        // Non-string parameters are ignored; setting the query also re-evaluates
        // SearchFilesCommand.
        if (parameter is string query) FileSearchQuery = query;
    }

    private void ToggleLanguage()
    {
        LocalizationService.Toggle();
        // Only the idle prompt is translated; a finished search summary keeps the language it was
        // written in until the next search.
        if (FileSearchResults.Count == 0 && !IsFileSearching)
            FileSearchStatus = LocalizationService.IsEnglish
                ? "Enter a name, partial name, or extension and start the search."
                : "Введите имя, часть имени или расширение и запустите поиск.";
    }

    private async Task SearchFilesAsync()
    {
        // The guard also ensures no other search is running, so the previous source disposed below
        // belongs to a finished search.
        if (!CanSearchFiles()) return;
        _fileSearchCts?.Dispose();
        _fileSearchCts = new CancellationTokenSource();
        var cancellationToken = _fileSearchCts.Token;

        IsFileSearching = true;
        FileSearchResults.Clear();
        Raise(nameof(FileSearchEmptyVisibility));
        FileSearchStatus = LocalizationService.IsEnglish ? "Searching local file names…" : "Ищем локальные имена файлов…";
        try
        {
            // The Steam install path found by discovery is passed along with the query.
            var response = await _fileSearch.SearchAsync(FileSearchQuery, _steamDiscovery.FindSteamPath(), cancellationToken);
            foreach (var result in response.Results) FileSearchResults.Add(result);
            // For example 12 results from 3400 files in 2.34 s read "Found: 12; inspected: 3400;
            // 2.3s." and gain the limit note when LimitReached is set.
            var limitText = response.LimitReached
                ? LocalizationService.IsEnglish ? " Safety limit reached." : " Достигнут безопасный лимит поиска."
                : string.Empty;
            FileSearchStatus = LocalizationService.IsEnglish
                ? $"Found: {response.Results.Count}; inspected: {response.InspectedFiles}; {response.Elapsed.TotalSeconds:0.0}s.{limitText}"
                : $"Найдено: {response.Results.Count}; просмотрено: {response.InspectedFiles}; {response.Elapsed.TotalSeconds:0.0} с.{limitText}";
        }
        catch (OperationCanceledException)
        {
            // A cancelled search is reported as stopped and not logged as an error.
            FileSearchStatus = LocalizationService.IsEnglish ? "Search stopped." : "Поиск остановлен.";
        }
        catch (Exception ex)
        {
            FileLog.Error("FileSearch", ex);
            FileSearchStatus = LocalizationService.IsEnglish
                ? "File search failed. The error was saved to the log."
                : "Поиск файлов завершился ошибкой. Она сохранена в журнале.";
        }
        finally
        {
            // Cleared on every outcome so the search and cancel commands are re-evaluated.
            IsFileSearching = false;
            Raise(nameof(FileSearchEmptyVisibility));
        }
    }

    private async Task CancelFileSearchAsync()
    {
        _fileSearchCts?.Cancel();
        // Completes synchronously; the await only gives the method the Task shape the async
        // command takes.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Start does whatever is still missing: with no active account or no accounts it rediscovers
    /// and claims, otherwise it claims the known account. The scan runs only if a claim succeeded
    /// and the session is not already completed.
    /// </summary>
    private async Task BeginCheckAsync()
    {
        if (!IsClaimed)
        {
            if (ActiveAccount is null || SteamAccounts.Count == 0)
                await DiscoverSteamAsync(verifyCall: true);
            else
                await ClaimAsync();
        }

        if (IsClaimed && !IsCompleted) await StartScanAsync();
    }

    private async Task StartScanAsync()
    {
        // Guards against scanning without a server claim.
        if (_claim is null) return;

        // All per-run state is reset so a previous result, score or retry offer does not carry
        // over.
        foreach (var step in ScanSteps) step.Reset();
        _finalReport = null;
        NeedsUploadRetry = false;
        ResultText = string.Empty;
        ResultLevel = "neutral";
        RiskScore = null;
        ProgressPercent = 0;
        IsScanning = true;
        // A fresh source for each run; CancelCommand and CancelScan cancel this token.
        _scanCts = new CancellationTokenSource();
        var cancellationToken = _scanCts.Token;
        // ScanService receives a snapshot array of the current account list.
        var scanService = new ScanService(_steamDiscovery, SteamAccounts.ToArray());

        try
        {
            // The callbacks receive indexes that match ScanSteps, mark the step running or apply
            // its result, and push progress to the API after each change.
            var results = await scanService.RunAsync(
                async (definition, index) =>
                {
                    ScanSteps[index].SetRunning();
                    CurrentStep = definition.Label;
                    // Integer progress before a step starts. For example, with 10 steps at index 3
                    // this gives 30, and completing that step gives 40.
                    ProgressPercent = index * 100 / ScanSteps.Count;
                    await TryProgressUpdateAsync(cancellationToken);
                },
                async (result, index) =>
                {
                    ScanSteps[index].Apply(result);
                    ProgressPercent = (index + 1) * 100 / ScanSteps.Count;
                    await TryProgressUpdateAsync(cancellationToken);
                },
                cancellationToken);

            // The report is stored before uploading so a failed upload can be retried with the
            // same results.
            _finalReport = new CheckReport { GeneratedAt = DateTimeOffset.UtcNow, Steps = results };
            var response = await UploadFinalWithRetryAsync(_finalReport, cancellationToken);
            RiskScore = response.Session.RiskScore;
            // Verdicts other than review_required and attention, including null, count as a clean
            // result; the level switch below uses the same mapping and must keep the same cases.
            ResultText = response.Session.Verdict switch
            {
                "review_required" => "Найдены сигналы, которые должен вручную проверить модератор.",
                "attention" => "Проверка завершена с предупреждениями.",
                _ => "Проверка завершена. Явных индикаторов не найдено."
            };
            ResultLevel = response.Session.Verdict switch
            {
                "review_required" => "danger",
                "attention" => "warning",
                _ => "success"
            };
            StatusText = "Отчёт отправлен в ZalreMex.";
            CurrentStep = "Готово";
            ProgressPercent = 100;
            // Completion disables Start for this view model.
            IsCompleted = true;
        }
        catch (OperationCanceledException)
        {
            // Steps that never finished are marked cancelled; finished steps keep their results
            // for the failure report.
            foreach (var step in ScanSteps.Where(step => step.Status is "running" or "pending")) step.SetCancelled();
            StatusText = "Проверка остановлена. Модератор увидит незавершённый статус.";
            CurrentStep = "Остановлено";
            ResultLevel = "warning";
            ResultText = "Проверка остановлена до завершения. Собранные этапы отмечены в списке.";
            // TryFailedUpdateAsync sends with CancellationToken.None, so the failed status goes
            // out even though the scan token is cancelled.
            await TryFailedUpdateAsync("Игрок остановил проверку.");
        }
        catch (Exception ex)
        {
            FileLog.Error("Scan.Run", ex);
            StatusText = "Проверка завершилась ошибкой: " + ex.Message;
            CurrentStep = "Ошибка";
            ResultLevel = "danger";
            ResultText = "Отчёт не удалось отправить. Локальные результаты сохранены — повторите отправку.";
            // An upload failure has already set _finalReport; a failure during the scan leaves it
            // null, so the partial step results are captured here for the retry.
            _finalReport ??= BuildReport();
            NeedsUploadRetry = true;
            await TryFailedUpdateAsync(ex.Message);
        }
        finally
        {
            // Disposing and clearing the source turns later cancel requests into no-ops.
            IsScanning = false;
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    /// <summary>
    /// Sends a running status with a snapshot of all step results so far. While the scan is not
    /// cancelled, failures are logged and shown rather than thrown; once cancellation is requested,
    /// any exception escapes to StartScanAsync's handlers.
    /// </summary>
    private async Task TryProgressUpdateAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _api.UpdateAsync(new SessionUpdateRequest
            {
                Status = "running",
                ProgressPercent = ProgressPercent,
                CurrentStep = CurrentStep,
                Report = BuildReport()
            }, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // An API problem must not erase completed local results or prevent a final retry.
            FileLog.Error("Api.Progress", ex);
            StatusText = "Проверка продолжается локально; соединение с панелью будет повторено в конце.";
        }
    }

    /// <summary>
    /// Tries up to three times, waiting 1, 2 and 3 seconds after the first, second and third
    /// failure. OperationCanceledException from the call or the delay escapes at once without
    /// retrying; otherwise the last recorded error is thrown after the loop.
    /// </summary>
    private async Task<SessionUpdateResponse> UploadFinalWithRetryAsync(CheckReport report, CancellationToken cancellationToken)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                return await _api.UpdateAsync(new SessionUpdateRequest
                {
                    Status = "completed",
                    ProgressPercent = 100,
                    CurrentStep = "Готово",
                    Report = report
                }, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                FileLog.Error($"Api.FinalUpload.Attempt{attempt + 1}", ex);
                last = ex;
                await Task.Delay(TimeSpan.FromSeconds(attempt + 1), cancellationToken);
            }
        }
        // last is set by this point, since each pass of the loop either returns or records an
        // error.
        throw last ?? new InvalidOperationException("Не удалось отправить отчёт.");
    }

    /// <summary>
    /// Resends the saved report with CancellationToken.None, so the retry cannot be cancelled.
    /// IsScanning serves as the busy flag, which blocks Start and shows the scanning indicator; on
    /// failure NeedsUploadRetry stays true so the user can try again.
    /// </summary>
    private async Task RetryUploadAsync()
    {
        if (_finalReport is null) return;
        IsScanning = true;
        CurrentStep = "Повторная отправка отчёта";
        ResultLevel = "warning";
        ResultText = "Повторно отправляем сохранённый отчёт…";
        try
        {
            var response = await UploadFinalWithRetryAsync(_finalReport, CancellationToken.None);
            RiskScore = response.Session.RiskScore;
            ResultText = "Отчёт успешно отправлен модератору.";
            ResultLevel = "success";
            StatusText = "Отчёт отправлен в ZalreMex.";
            NeedsUploadRetry = false;
            IsCompleted = true;
            CurrentStep = "Готово";
            ProgressPercent = 100;
        }
        catch (Exception ex)
        {
            FileLog.Error("Api.RetryUpload", ex);
            StatusText = ex.Message;
            ResultLevel = "danger";
            ResultText = "Повторная отправка не удалась. Проверьте соединение и попробуйте ещё раз.";
        }
        finally
        {
            IsScanning = false;
        }
    }

    private async Task CancelAsync()
    {
        // Only requests cancellation; StartScanAsync reports the stop when the token is observed.
        _scanCts?.Cancel();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reports a failed session with the current progress and step snapshot. The message is cut to
    /// its first 1000 characters, so a 1500-character message sends characters 0 to 999. Errors
    /// here are only logged, so the original failure keeps its own handling.
    /// </summary>
    private async Task TryFailedUpdateAsync(string error)
    {
        try
        {
            await _api.UpdateAsync(new SessionUpdateRequest
            {
                Status = "failed",
                ProgressPercent = ProgressPercent,
                CurrentStep = CurrentStep,
                ErrorMessage = error.Length <= 1000 ? error : error[..1000],
                Report = BuildReport()
            }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            FileLog.Error("Api.FailedStatus", ex);
        }
    }

    /// <summary>
    /// Builds the report from the step view models, so finished, running and pending steps are all
    /// included.
    /// </summary>
    private CheckReport BuildReport() => new()
    {
        GeneratedAt = DateTimeOffset.UtcNow,
        Steps = ScanSteps.Select(step => step.ToResult()).ToList()
    };

    /// <summary>
    /// Re-queries the three commands whose predicates read the scan, claim and retry state.
    /// </summary>
    private void RefreshCommands()
    {
        StartCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        RetryUploadCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Parses the color string and freezes the brush, which makes it read-only and usable across
    /// threads; each call creates a new brush.
    /// </summary>
    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Cancels before disposing so a running scan or search observes cancellation, then disposes
    /// the API client.
    /// </summary>
    public void Dispose()
    {
        _scanCts?.Cancel();
        _scanCts?.Dispose();
        _fileSearchCts?.Cancel();
        _fileSearchCts?.Dispose();
        _api.Dispose();
    }
}
