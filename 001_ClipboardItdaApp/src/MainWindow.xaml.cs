/*
 * Builds the whole window in code, one titled group box per engine job, and keeps every visible
 * text in step with the chosen language. Each text is registered as a refresh action in _texts and
 * all of them rerun when Strings raises PropertyChanged. Buttons run their async job with the
 * button disabled, and known failures go into a message box. A DispatcherTimer drives the
 * connection check: each tick stops the timer, asks the engine, then restarts it with the delay
 * the watchdog returned.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ClipboardItda.App.Localization;
using ClipboardItda.App.Services;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Core.Support;
using ClipboardItda.Core.Transport;
using ClipboardItda.Platform.System;

namespace ClipboardItda.App;

/// <summary>
/// One plain window offering each engine job. Every text goes through <see cref="Strings"/> by its
/// Korean key and is set again when the language changes; failures show their code and message.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Computed once; received files and update packages land here, and the folder is created just
    /// before each write.
    /// </summary>
    private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    private readonly ClipboardEngine _engine;
    private readonly ThemeSwitcher _theme;
    /// <summary>
    /// One action per localized text, added as each control is built; RefreshTexts runs them all,
    /// so a control made without registering here keeps its first language.
    /// </summary>
    private readonly List<Action> _texts = [];
    /// <summary>
    /// Stopped for the length of each WatchAsync and restarted in its finally, so a slow check
    /// never overlaps the next tick.
    /// </summary>
    private readonly DispatcherTimer _watch = new();
    private readonly ListBox _phones = new() { Height = 70 };
    private readonly TextBox _number = new();
    private readonly TextBlock _pairing = Line();
    private readonly TextBlock _clipboard = Line();
    private readonly TextBlock _remaining = Line();
    private readonly TextBlock _link = Line();
    private readonly TextBlock _plan = Line();
    private readonly TextBox _address = new();
    private readonly TextBlock _addressResult = Line();
    private readonly ListBox _files = new() { Height = 70, DisplayMemberPath = nameof(PhoneFileOffer.Name) };
    private readonly TextBlock _fileResult = Line();
    private readonly TextBox _feed = new();
    private readonly TextBlock _update = Line();
    private readonly StackPanel _reminder = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Holds the package from the latest update check; it is replaced on every check, possibly by
    /// null, and DownloadUpdateAsync does nothing while it is null.
    /// </summary>
    private UpdatePackage? _package;

    public MainWindow(ClipboardEngine engine, ThemeSwitcher theme)
    {
        InitializeComponent();
        _engine = engine;
        _theme = theme;
        _feed.Text = engine.Settings.UpdateFeed ?? string.Empty;
        // BeginInvoke moves the text change onto the window's thread, whichever thread raises the
        // event.
        engine.AddressChanged += device => Dispatcher.BeginInvoke(() => _link.Text = Strings.Instance.Format("휴대폰의 새 주소: {0}", device.Host));

        _reminder.Children.Add(Text(Line(), "오늘 많이 사용하셨네요. 구매하여 계속 응원해 주세요."));
        // ShowReminder reads ReminderDue again after dismissing, so the panel hides only if the
        // engine agrees.
        _reminder.Children.Add(Button("닫기", () => { _engine.DismissReminder(); ShowReminder(); return Task.CompletedTask; }));
        // Added before any section so the reminder sits on top; it stays collapsed until
        // ShowReminder finds it due.
        Sections.Children.Add(_reminder);
        Section("휴대폰 연결",
            Button("휴대폰 찾기", FindPhonesAsync), _phones, Text(Line(), "연결 번호"), _number,
            Button("연결", JoinAsync), Button("승인", ApproveAsync), Button("계속 확인", KeepCheckingAsync), _pairing);
        Section("클립보드", _remaining, Button("보내기", SendAsync), Button("받기", ReceiveAsync), _clipboard);
        Section("연결 상태", _link, _plan);
        Section("주소 확인", Text(Line(), "주소"), _address, Button("확인", CheckAddressAsync), _addressResult);
        Section("휴대폰 파일",
            Button("목록 새로 고침", ListFilesAsync), _files, Button("파일 받기", ReceiveFileAsync), Button("거절", DeclineFileAsync),
            Button("파일 보내기", SendFileAsync), _fileResult);
        Section("업데이트", Text(Line(), "업데이트 주소"), _feed, Button("업데이트 확인", CheckUpdateAsync), Button("내려받기", DownloadUpdateAsync), _update);
        Section("설정",
            Text(Line(), "언어"), Choice(engine.Settings.Language, _engine.SetLanguage,
                (AppLanguage.System, "시스템 설정"), (AppLanguage.Korean, "한국어"), (AppLanguage.English, "영어"), (AppLanguage.Japanese, "일본어")),
            Text(Line(), "테마"), Choice(engine.Settings.Theme, choice => { _engine.SetTheme(choice); _theme.Apply(choice); },
                (ThemePreference.System, "시스템 설정"), (ThemePreference.Light, "밝게"), (ThemePreference.Dark, "어둡게")),
            Text(Line(), "전송 방식"), Choice(engine.Settings.Transport, _engine.SetTransport,
                (ClipboardTransport.Lan, "Wi-Fi"), (ClipboardTransport.Bluetooth, "블루투스")));

        // Choosing a language calls SetLanguage, which switches Strings and lands here.
        Strings.Instance.PropertyChanged += (_, _) => Dispatcher.BeginInvoke(RefreshTexts);
        // The first fill of all registered texts, after every section has been built.
        RefreshTexts();
        _watch.Tick += async (_, _) => await WatchAsync();
        _watch.Interval = TimeSpan.FromMilliseconds(100);
        // The first tick comes after 100 ms; later intervals come from the engine.
        _watch.Start();
    }

    private void RefreshTexts()
    {
        Title = Strings.Instance["클립보드 잇다"];
        foreach (var refresh in _texts)
            refresh();
    }

    private async Task FindPhonesAsync()
    {
        var phones = await _engine.FindPhonesAsync();
        // Replacing ItemsSource clears the selection, so a phone must be picked again after each
        // search.
        _phones.ItemsSource = phones.Select(phone => new PhoneChoice(phone)).ToList();
        _pairing.Text = phones.Count == 0 ? Strings.Instance["찾은 휴대폰이 없습니다."] : string.Empty;
    }

    private async Task JoinAsync()
    {
        // With no phone selected the click does nothing.
        if (_phones.SelectedItem is not PhoneChoice choice)
            return;
        var binding = await _engine.JoinAsync(choice.Phone, _number.Text, replaceExisting: true);
        _pairing.Text = Strings.Instance.Format("비교 코드: {0}", binding.Comparison);
    }

    private async Task ApproveAsync()
    {
        var binding = await _engine.ApproveAsync();
        _pairing.Text = Strings.Instance.Format("휴대폰에서 승인을 기다리는 중… 비교 코드: {0}", binding.Comparison);
        // Awaits polling until both sides approve or polling halts; a null result shows the halt
        // reason.
        ShowPairing(await _engine.WaitForApprovalAsync(binding));
    }

    private async Task KeepCheckingAsync() => ShowPairing(await _engine.KeepCheckingAsync());

    /// <summary>The paired phone, or why polling halted.</summary>
    private void ShowPairing(PairedDevice? device)
    {
        // A halt reason marked AlreadyLocalized is shown as is; otherwise it is looked up as a
        // key. With no device and no halt the line is cleared.
        _pairing.Text = device is not null
            ? Strings.Instance.Format("연결되었습니다: {0}", device.PhoneName)
            : _engine.Progress.Halt is { } halt ? halt.AlreadyLocalized ? halt.Reason : Strings.Instance[halt.Reason] : string.Empty;
    }

    private async Task SendAsync()
    {
        var sent = await _engine.SendClipboardAsync();
        // Null means the clipboard still holds what just came from the phone; any disposition
        // other than DeferredLocked counts as sent.
        _clipboard.Text = Strings.Instance[sent switch
        {
            null => "방금 휴대폰에서 받은 내용이라 보내지 않았습니다.",
            SendDisposition.DeferredLocked => "휴대폰이 잠겨 있어 잠금 해제 뒤 전달됩니다.",
            _ => "보냈습니다.",
        }];
        // Checked after each send, since the engine records usage for the reminder only when a
        // send goes out.
        ShowReminder();
    }

    private async Task ReceiveAsync()
    {
        var received = await _engine.ReceiveClipboardAsync();
        // A result with neither text nor image reports nothing to receive.
        _clipboard.Text = Strings.Instance[received.HasText || received.HasImage ? "받았습니다." : "받을 내용이 없습니다."];
    }

    private async Task WatchAsync()
    {
        // Stopping first means the awaited check below cannot be re-entered by another tick.
        _watch.Stop();
        try
        {
            // Reads the local clipboard on every tick, which is why clipboard failures are among
            // those caught below.
            _remaining.Text = Strings.Instance.Format("남은 바이트: {0}", _engine.RemainingBytes);
            var tick = await _engine.CheckLinkAsync();
            _watch.Interval = tick.NextDelay;
            if (_engine.LastCheck is { } check)
            {
                // Builds, for example, "connected · Wi-Fi", with " · Bluetooth: state" appended
                // only when the check carries a Bluetooth state.
                _link.Text = Strings.Instance[check.Reachable ? "연결됨" : "연결 안 됨"] + " · "
                    + Strings.Instance[check.Transport == ClipboardTransport.Bluetooth ? "블루투스" : "Wi-Fi"]
                    + (check.Bluetooth is { } state ? " · " + Strings.Instance.Format("블루투스: {0}", state) : string.Empty);
            }

            // The property pattern needs both an answer and a non-null plan inside it; with one of
            // three allowed computers approved the line ends "1/3".
            _plan.Text = _engine.Plan is { Plan: { } plan }
                ? Strings.Instance.Format("요금제: {0}, 컴퓨터 {1}/{2}", plan.Tier, plan.ApprovedComputers, plan.ComputerLimit)
                : Strings.Instance["요금제를 알 수 없습니다."];
        }
        catch (Exception failure) when (failure is BridgeException or TransportFailure || ClipboardFailed(failure))
        {
            // No tick result exists after a failure, so the next interval comes straight from the
            // watchdog.
            _link.Text = Failure(failure);
            _watch.Interval = _engine.Watchdog.NextDelay();
        }
        finally
        {
            // Runs after success or a caught failure alike, so polling continues.
            _watch.Start();
        }
    }

    private async Task CheckAddressAsync()
    {
        var result = await _engine.CheckAddressAsync(_address.Text);
        // ManualEntryError.None falls to the default arm, which reports whether the paired phone
        // answered at that address.
        _addressResult.Text = Strings.Instance[result.Error switch
        {
            ManualEntryError.Empty => "주소를 입력해 주세요.",
            ManualEntryError.NotAnIPv4Address => "IPv4 주소가 아닙니다.",
            ManualEntryError.NotAPrivateAddress => "사설 네트워크 주소가 아닙니다.",
            ManualEntryError.PortOutOfRange => "포트가 범위를 벗어났습니다.",
            _ => result.IsPairedPhone ? "연결된 휴대폰입니다." : "연결된 휴대폰이 아닙니다.",
        }];
    }

    private async Task ListFilesAsync()
    {
        var offers = await _engine.FileOffersAsync();
        _files.ItemsSource = offers;
        // Null means the phone lacks file transfer; an empty list just shows nothing.
        _fileResult.Text = offers is null ? Strings.Instance["휴대폰이 파일 전송을 지원하지 않습니다."] : string.Empty;
    }

    private async Task ReceiveFileAsync()
    {
        if (_files.SelectedItem is not PhoneFileOffer offer)
            return;
        Directory.CreateDirectory(Downloads);
        var received = await _engine.ReceiveFileAsync(offer.Id, Downloads);
        _fileResult.Text = received is null ? Strings.Instance["휴대폰에 그 파일이 더 이상 없습니다."] : Strings.Instance.Format("저장했습니다: {0}", received.Path);
        // Reloads the list so the received offer no longer shows.
        await ListFilesAsync();
    }

    private async Task DeclineFileAsync()
    {
        if (_files.SelectedItem is not PhoneFileOffer offer)
            return;
        await _engine.DeclineFileAsync(offer.Id);
        await ListFilesAsync();
    }

    private async Task SendFileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog();
        // A cancelled dialog sends nothing.
        if (dialog.ShowDialog(this) != true)
            return;
        var sent = await _engine.SendFileAsync(dialog.FileName);
        _fileResult.Text = Strings.Instance.Format("휴대폰이 저장했습니다: {0}", sent.Name);
    }

    private async Task CheckUpdateAsync()
    {
        // The typed address is saved before checking, so the check uses it and it stays saved even
        // when the check fails.
        _engine.SetUpdateFeed(_feed.Text);
        var result = await _engine.CheckForUpdateAsync();
        _package = result.Package;
        _update.Text = result.State switch
        {
            UpdateState.Available => Strings.Instance.Format("새 버전이 있습니다: {0}", result.Version ?? string.Empty),
            UpdateState.Current => Strings.Instance["최신 버전입니다."],
            UpdateState.NotConfigured => Strings.Instance["업데이트 주소가 설정되지 않았습니다."],
            _ => Strings.Instance["업데이트를 확인할 수 없습니다."],
        };
    }

    private async Task DownloadUpdateAsync()
    {
        if (_package is null)
            return;
        Directory.CreateDirectory(Downloads);
        var path = await _engine.DownloadUpdateAsync(_package, Downloads);
        _update.Text = path is null ? Strings.Instance["내려받지 못했습니다."] : Strings.Instance.Format("내려받았습니다: {0}", path);
    }

    private void ShowReminder() => _reminder.Visibility = _engine.ReminderDue ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The code comes from the bridge, transport or pairing exception, else the exception's type
    /// name; the message is passed through Strings as a key.
    /// </summary>
    private static string Failure(Exception failure) => Strings.Instance.Format("오류: {0} {1}", failure switch
    {
        BridgeException bridge => bridge.Code,
        TransportFailure transport => transport.Code,
        PairingProtocolException pairing => pairing.Code,
        _ => failure.GetType().Name,
    }, Strings.Instance[failure.Message]);

    /// <summary>
    /// The Windows clipboard's failures (held by another program, a write refused) and the image
    /// codec's, with what the WPF decoder throws through it: shown, never thrown into the dispatcher.
    /// </summary>
    private static bool ClipboardFailed(Exception failure)
        => failure is ExternalException or InvalidDataException or NotSupportedException or FileFormatException or OverflowException;

    /// <summary>
    /// Gives each child the same vertical margin and registers the header so it follows the
    /// language.
    /// </summary>
    private void Section(string key, params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
        {
            if (child is FrameworkElement element)
                element.Margin = new Thickness(0, 2, 0, 2);
            panel.Children.Add(child);
        }

        var box = new GroupBox { Content = panel, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 10) };
        // Resource references follow later changes to these keys, so a theme switch recolours
        // existing boxes.
        box.SetResourceReference(Control.BackgroundProperty, "PanelBackground");
        box.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        _texts.Add(() => box.Header = Strings.Instance[key]);
        Sections.Children.Add(box);
    }

    /// <summary>A button whose job runs with its failure shown, never thrown into the dispatcher.</summary>
    private Button Button(string key, Func<Task> job)
    {
        var button = new Button { Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left };
        button.SetResourceReference(Control.BackgroundProperty, "AccentBackground");
        button.SetResourceReference(Control.ForegroundProperty, "AccentForeground");
        button.Click += async (_, _) =>
        {
            // Disabled until the job ends, so a second click cannot start the same job twice at
            // once.
            button.IsEnabled = false;
            try { await job(); }
            catch (Exception failure) when (failure is BridgeException or TransportFailure or PairingProtocolException or IOException or UnauthorizedAccessException || ClipboardFailed(failure))
            {
                // Only the listed exception types are caught here; the message box is owned by
                // this window.
                MessageBox.Show(this, Failure(failure), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { button.IsEnabled = true; }
        };
        _texts.Add(() => button.Content = Strings.Instance[key]);
        return button;
    }

    private ComboBox Choice<T>(T current, Action<T> choose, params (T Value, string Key)[] choices) where T : struct, Enum
    {
        var box = new ComboBox();
        void Fill()
        {
            // On the first fill nothing is selected yet, so the index of the current value is
            // used; later fills keep the user's selection. Example: current English gives index 2
            // among the four languages.
            var selected = box.SelectedIndex < 0 ? Array.FindIndex(choices, choice => choice.Value.Equals(current)) : box.SelectedIndex;
            box.ItemsSource = choices.Select(choice => Strings.Instance[choice.Key]).ToList();
            // Replacing ItemsSource clears the selection, hence the index saved above; restoring
            // it matches current, so the handler below does not call choose.
            box.SelectedIndex = selected;
        }

        // Filled before the handler is attached, so the initial selection never calls choose.
        Fill();
        box.SelectionChanged += (_, _) =>
        {
            // Ignores the -1 a refill can report and any reselection of the value already chosen.
            if (box.SelectedIndex >= 0 && !choices[box.SelectedIndex].Value.Equals(current))
            {
                // Updates the captured value so later refills and comparisons use the new choice.
                current = choices[box.SelectedIndex].Value;
                choose(current);
            }
        };
        _texts.Add(Fill);
        return box;
    }

    private TextBlock Text(TextBlock block, string key)
    {
        _texts.Add(() => block.Text = Strings.Instance[key]);
        return block;
    }

    /// <summary>
    /// Every status and label line wraps instead of widening the window.
    /// </summary>
    private static TextBlock Line() => new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>A found phone as the list shows it: its name part of the id and its first address.</summary>
    private sealed record PhoneChoice(AdvertisedPhone Phone)
    {
        /// <summary>
        /// The list shows the name part of the advertised id followed by all of its endpoints,
        /// comma separated.
        /// </summary>
        public override string ToString() => $"{DiscoveryAdvertisement.InstanceName(Phone.DeviceId)} · {string.Join(", ", Phone.Endpoints)}";
    }
}
