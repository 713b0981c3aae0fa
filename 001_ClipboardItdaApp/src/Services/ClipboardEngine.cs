using System.IO;
using System.Net.Http;
using ClipboardItda.App.Localization;
using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Core.Support;
using ClipboardItda.Core.Transport;
using ClipboardItda.Platform.Discovery;
using ClipboardItda.Platform.System;

namespace ClipboardItda.App.Services;

/// <summary>What checking a typed address came to: the entry's refusal, or whether the paired phone answers there.</summary>
public sealed record AddressCheck(ManualEntryError Error, bool IsPairedPhone);

/// <summary>
/// The engine the first running copy starts: it builds the routes, the pairing and the checks from
/// the pieces it is given, and runs every job the window offers through them. It holds no WPF
/// types; the window, or a test, drives it.
/// </summary>
/// <remarks>
/// Clipboard reads happen in the caller's turn; writes from the phone are posted back to the
/// synchronization context the engine was made on, the application's thread.
/// </remarks>
public sealed class ClipboardEngine : IAsyncDisposable
{
    private static readonly TimeSpan BrowseWindow = TimeSpan.FromSeconds(3);
    private readonly string _settingsPath;
    private readonly ILocalClipboard _clipboard;
    private readonly IPairingStore _store;
    private readonly IPhoneDiscovery _discovery;
    private readonly IBluetoothCentral _central;
    private readonly TimeProvider _time;
    private readonly HttpClient _http;
    private readonly SynchronizationContext? _appThread = SynchronizationContext.Current;
    private readonly ClipboardBridge _bridge;
    private readonly PairingEngine _pairing;
    private readonly ClipboardRouter _router;
    private readonly EchoGuard _echo = new();
    private readonly PurchaseReminder _reminder = new();
    private bool _reported;

    public ClipboardEngine(
        string settingsPath,
        ILocalClipboard clipboard,
        IPairingStore store,
        IPhoneDiscovery discovery,
        IBluetoothCentral central,
        TimeProvider? time = null,
        HttpClient? http = null)
    {
        _settingsPath = settingsPath;
        _clipboard = clipboard;
        _store = store;
        _discovery = discovery;
        _central = central;
        _time = time ?? TimeProvider.System;
        _http = http ?? new HttpClient();
        Settings = EngineSettings.Load(settingsPath);
        Strings.Instance.Use(Settings.Language);
        var transport = new TlsTransport(AddressPolicy.PrivateLanOnly);
        _bridge = new ClipboardBridge(transport, store, discovery, device => AddressChanged?.Invoke(device), LocalNetwork.Gateways, LocalNetwork.IsOnLocalNetwork);
        _pairing = new PairingEngine(transport, store, Settings.Client, _time);
        var bluetooth = new BluetoothLink(central, store, new BluetoothLinkOptions { Enabled = () => Settings.Transport == ClipboardTransport.Bluetooth });
        _router = new ClipboardRouter(_bridge, new BluetoothClipboardLink(bluetooth), () => Settings.Transport);
        Progress = new PairingProgress(_time);
        Watchdog = new ConnectionWatchdog(_time);
    }

    /// <summary>Raised when the paired phone was found at a new address, after it was saved.</summary>
    public event Action<PairedDevice>? AddressChanged;

    public EngineSettings Settings { get; private set; }

    /// <summary>The status polling of the pairing under way; its Halt is what the user is told.</summary>
    public PairingProgress Progress { get; }

    public ConnectionWatchdog Watchdog { get; }

    public LinkCheck? LastCheck { get; private set; }

    public CapabilityOutcome? Capabilities { get; private set; }

    public PhonePlanAnswer? Plan { get; private set; }

    public bool ReminderDue => _reminder.NeedsReminder;

    /// <summary>Bytes the text now on this computer's clipboard leaves of the limit.</summary>
    public int RemainingBytes => ClipboardText.RemainingBytes(_clipboard.ReadText());

    /// <summary>This build's version in the three parts the update feed compares.</summary>
    public static string Version
    {
        get
        {
            var version = typeof(ClipboardEngine).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }

    public Task<IReadOnlyList<AdvertisedPhone>> FindPhonesAsync(CancellationToken cancellationToken = default)
        => _discovery.BrowseAsync(BrowseWindow, cancellationToken);

    /// <summary>
    /// Joins the chosen phone with the typed number; the binding's Comparison is what the user
    /// compares. A stored attempt for the same phone and number whose join got no answer is resent.
    /// </summary>
    public Task<PairingBinding> JoinAsync(AdvertisedPhone phone, string connectionNumber, bool replaceExisting = false, CancellationToken cancellationToken = default)
    {
        if (phone.ConflictingFingerprints || phone.Fingerprint is null || phone.Endpoints.Count == 0)
            throw new PairingProtocolException(PairingError.InvalidResponse, "That phone does not advertise one pairing fingerprint.");
        var endpoint = new TransportEndpoint(phone.Endpoints[0].Host, phone.Endpoints[0].Port, phone.Fingerprint);
        if (_store.LoadAttempt() is { BindingId: null } unanswered && unanswered.Endpoint == endpoint
            && unanswered.ConnectionNumber == PairingEngine.ConnectionDigits(connectionNumber))
            return _pairing.ResumeJoinAsync(cancellationToken);
        return _pairing.JoinAsync(connectionNumber, endpoint, replaceExisting, cancellationToken);
    }

    public Task<PairingBinding> ApproveAsync(CancellationToken cancellationToken = default) => _pairing.ApproveAsync(cancellationToken);

    /// <summary>
    /// Polls the pairing status under <see cref="Progress"/> until both sides approved, then
    /// completes the pairing. Null when polling halted; <see cref="Progress"/>.Halt says why.
    /// </summary>
    public Task<PairedDevice?> WaitForApprovalAsync(PairingBinding binding, CancellationToken cancellationToken = default)
    {
        var generation = Progress.Begin();
        Progress.SetDeadlines(binding.Window?.RequestRemainingMs, binding.Window?.SessionRemainingMs);
        return PollAsync(generation, cancellationToken);
    }

    /// <summary>
    /// 계속 확인: goes on polling the paused pairing in the same generation, the streaks reset, as
    /// <see cref="WaitForApprovalAsync"/> does. Null when <see cref="PairingProgress.Resume"/>
    /// refuses or polling halts again; <see cref="Progress"/>.Halt says why.
    /// </summary>
    public Task<PairedDevice?> KeepCheckingAsync(CancellationToken cancellationToken = default)
        => Progress.Resume() ? PollAsync(Progress.Generation, cancellationToken) : Task.FromResult<PairedDevice?>(null);

    /// <summary>
    /// The status polls of one generation, then the completion step; each answer is recorded with
    /// <see cref="PairingProgress.RecordStatus"/> or, for completion, <see cref="PairingProgress.RecordCompletion"/>.
    /// </summary>
    private async Task<PairedDevice?> PollAsync(long generation, CancellationToken cancellationToken)
    {
        while (true)
        {
            if (!Progress.TryBeginPoll())
            {
                if (Progress.Halt is not null || !Progress.IsCurrent(generation))
                    return null;
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
                continue;
            }

            PairingOutcome outcome;
            var completing = false;
            try
            {
                var status = await _pairing.StatusAsync(cancellationToken);
                completing = status.PhoneApproved && status.ClientApproved;
                if (completing)
                    return await _pairing.CompleteAsync(cancellationToken);
                outcome = PairingOutcome.Applied;
            }
            catch (PairingProtocolException limited) when (limited.Code == PairingError.StatusRateLimited)
            {
                outcome = PairingOutcome.RateLimited;
            }
            catch (TransportFailure)
            {
                outcome = PairingOutcome.Transient;
            }
            catch (PairingProtocolException refused)
            {
                Progress.Stop(refused.ToString());
                return null;
            }
            finally
            {
                Progress.EndPoll(generation);
            }

            if (!(completing ? Progress.RecordCompletion(outcome) : Progress.RecordStatus(outcome)))
                return null;
        }
    }

    /// <summary>
    /// Sends this computer's clipboard, an image first else its text, over the chosen route. Null
    /// when it is the clip just written from the phone, which is not sent back.
    /// </summary>
    public async Task<SendDisposition?> SendClipboardAsync(CancellationToken cancellationToken = default)
    {
        SendDisposition sent;
        if (_clipboard.ReadImagePng() is { } png)
        {
            if (_echo.ShouldIgnore(png))
                return null;
            sent = await _router.SendImageAsync(png, cancellationToken);
        }
        else
        {
            var text = _clipboard.ReadText() ?? string.Empty;
            if (_echo.ShouldIgnore(text))
                return null;
            sent = await _router.SendTextAsync(text, cancellationToken);
        }

        _reminder.Record(Guid.NewGuid(), PurchaseReminder.Today(_time.GetLocalNow()));
        return sent;
    }

    public void DismissReminder() => _reminder.Dismiss();

    /// <summary>Pulls the phone's clip into this computer's clipboard, remembering it so it is not sent back.</summary>
    public Task<ReceiveResult> ReceiveClipboardAsync(CancellationToken cancellationToken = default)
        => _router.ReceiveAsync(
            (text, _) => OnAppThreadAsync(() =>
            {
                _clipboard.WriteText(text);
                _echo.RecordRemoteWrite(text);
            }),
            (png, _) => OnAppThreadAsync(() =>
            {
                _clipboard.WriteImage(png);
                _echo.RecordRemoteWrite(png);
            }),
            cancellationToken);

    /// <summary>
    /// One watchdog tick, its probe the router's check. The first time in this run that the phone
    /// answers, the central's availability is reported and the plan asked.
    /// </summary>
    public Task<WatchdogTick> CheckLinkAsync(CancellationToken cancellationToken = default)
        => Watchdog.TickAsync(async token =>
        {
            LastCheck = await _router.CheckAsync(token);
            if (LastCheck.Reachable && !_reported)
            {
                _reported = true;
                Capabilities = await _router.ReportCapabilitiesAsync(await _central.AvailabilityAsync(token), token);
                Plan = await _router.AskPlanAsync(token);
            }

            return LastCheck.Reachable;
        }, cancellationToken);

    public async Task<AddressCheck> CheckAddressAsync(string typed, CancellationToken cancellationToken = default)
    {
        if (!ManualEndpointEntry.TryParse(typed, out var endpoint, out var error))
            return new AddressCheck(error, false);
        return new AddressCheck(ManualEntryError.None, await _router.IsPhoneAtAsync(endpoint!.Host, cancellationToken));
    }

    public Task<IReadOnlyList<PhoneFileOffer>?> FileOffersAsync(CancellationToken cancellationToken = default) => _bridge.FileOffersAsync(cancellationToken);

    public Task<FileReceived?> ReceiveFileAsync(string id, string folder, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
        => _bridge.ReceiveFileAsync(id, folder, progress, cancellationToken);

    public Task DeclineFileAsync(string id, CancellationToken cancellationToken = default) => _bridge.DeclineFileAsync(id, cancellationToken);

    public Task<FileSent> SendFileAsync(string path, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
        => _bridge.SendFileAsync(path, progress, cancellationToken);

    public Task<UpdateResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
        => UpdateFeed.CheckAsync(UpdateFeed.ConfiguredAddress(Settings.UpdateFeed), Version, _http, cancellationToken);

    /// <summary>Downloads the package into <paramref name="folder"/>; its path, or null when it did not arrive whole. Nothing installs.</summary>
    public async Task<string?> DownloadUpdateAsync(UpdatePackage package, string folder, CancellationToken cancellationToken = default)
    {
        var name = FileTransferRules.SafeName(Path.GetFileName(package.Address.LocalPath));
        var path = Path.Combine(folder, name);
        return await UpdateDownload.FetchAsync(package, path, _http, cancellationToken) ? path : null;
    }

    /// <summary>Chooses the route; leaving Bluetooth closes its link.</summary>
    public void SetTransport(ClipboardTransport transport)
    {
        var left = Settings.Transport;
        Save(Settings with { Transport = transport });
        if (left == ClipboardTransport.Bluetooth && transport != ClipboardTransport.Bluetooth)
            _ = _router.InterruptBluetoothAsync();
    }

    public void SetTheme(ThemePreference theme) => Save(Settings with { Theme = theme });

    public void SetLanguage(AppLanguage language)
    {
        Save(Settings with { Language = language });
        Strings.Instance.Use(language);
    }

    public void SetUpdateFeed(string? address) => Save(Settings with { UpdateFeed = address });

    public ValueTask DisposeAsync() => _router.DisposeAsync();

    private void Save(EngineSettings settings)
    {
        settings.Save(_settingsPath);
        Settings = settings;
    }

    private Task OnAppThreadAsync(Action write)
    {
        if (_appThread is null || SynchronizationContext.Current == _appThread)
        {
            write();
            return Task.CompletedTask;
        }

        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _appThread.Post(_ =>
        {
            try
            {
                write();
                done.SetResult();
            }
            catch (Exception failure)
            {
                done.SetException(failure);
            }
        }, null);
        return done.Task;
    }
}
