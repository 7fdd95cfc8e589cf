using Microsoft.UI.Dispatching;
using Ixnotor.App.Support;
using Velopack;

namespace Ixnotor.App.Updates;

/// <summary>
/// 应用更新（Velopack）：启动后定时检查，有新版本就在后台下载，下好后等用户点“重启更新”。
/// 只有安装版才检查；状态一变就在 UI 线程上发 Changed。
/// </summary>
public sealed class UpdateService
{
    public enum State { Idle, Checking, Downloading, Ready, Failed }

    private const string Feed = "https://updates.example/";

    // 两次自动检查之间隔多久。
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    public static UpdateService Shared { get; } = new();

    private readonly UpdateManager _manager = new(Feed);
    private DispatcherQueue? _queue;
    private DispatcherQueueTimer? _timer;
    private UpdateInfo? _update;

    public event Action? Changed;

    public bool IsInstalled => _manager.IsInstalled;

    /// 安装版取 Velopack 记下的版本，开发版取程序集版本。
    public string CurrentVersion => _manager.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public string? AvailableVersion => _update?.TargetFullRelease.Version.ToString();

    /// 新版本的更新说明（Markdown）。
    public string ReleaseNotes => _update?.TargetFullRelease.NotesMarkdown ?? "";

    public State Status { get; private set; }

    /// 新版本已下载好，重启即可完成更新。
    public bool IsReady => Status == State.Ready;

    /// <summary>
    /// Ready is excluded: a downloaded update waits for a restart, not another check.
    /// </summary>
    public bool CanCheck => IsInstalled && Status is State.Idle or State.Failed;

    /// 下载进度，0..1。
    public double Progress { get; private set; }

    /// 给设置页底部那行看的状态说明；为空时那里显示当前版本。
    public string? Message { get; private set; }

    /// 启动时查一次，之后定时再查。
    public void Start(DispatcherQueue queue)
    {
        _queue = queue;
        _timer = queue.CreateTimer();
        _timer.Interval = Interval;
        _timer.IsRepeating = true;
        // A tick that lands during a running check or a finished download returns through the
        // guard in CheckAsync.
        _timer.Tick += (_, _) => _ = CheckAsync(false);
        _timer.Start();
        _ = CheckAsync(false);
    }

    /// 检查并下载新版本。手动检查（设置页的按钮）才把“已是最新”和失败原因写进 Message；
    /// 自动检查失败时不出声，等下一次。
    public async Task CheckAsync(bool manual)
    {
        // A check is refused while one is running or downloading; once Ready, a new check would
        // replace the downloaded _update before the user restarts.
        if (!IsInstalled || Status is State.Checking or State.Downloading or State.Ready) return;
        Set(State.Checking, null);
        try
        {
            _update = await _manager.CheckForUpdatesAsync();
            if (_update is null)
            {
                Set(State.Idle, manual ? L.P("已是最新版本") : null);
                return;
            }
            Progress = 0;
            Set(State.Downloading, null);
            await _manager.DownloadUpdatesAsync(_update, percent =>
            {
                // Velopack reports whole percent 0..100; 50 becomes 0.5.
                Progress = percent / 100.0;
                Raise();
            });
            Set(State.Ready, L.F("新版本 %@ 已下载，重启即可完成更新", AvailableVersion ?? ""));
        }
        catch (Exception ex)
        {
            // With _update cleared, ApplyAndRestart returns at once, so a release whose check or
            // download failed is never applied.
            _update = null;
            // Only the first line of the exception message is kept, so a multi-line error fits the
            // single status line.
            if (manual) Set(State.Failed, L.F("检查更新失败：%@", ex.Message.Split('\n')[0]));
            else Set(State.Idle, null);
        }
    }

    /// 先收尾（启动标记、托盘图标），再交给 Velopack：它会立即结束进程，装好新版本后重新启动。
    public void ApplyAndRestart()
    {
        if (_update is null) return;
        LaunchMarker.End();
        App.Tray?.Dispose();
        _manager.ApplyUpdatesAndRestart(_update.TargetFullRelease);
    }

    private void Set(State status, string? message)
    {
        Status = status;
        Message = message;
        Raise();
    }

    // 下载进度从后台线程来，Changed 一律回到 UI 线程再发。
    private void Raise()
    {
        // Before Start there is no queue, so Changed fires on whatever thread called.
        if (_queue is null || _queue.HasThreadAccess) Changed?.Invoke();
        else _queue.TryEnqueue(() => Changed?.Invoke());
    }
}
