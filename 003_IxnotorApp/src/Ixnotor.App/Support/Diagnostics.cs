using Microsoft.UI.Dispatching;
using Ixnotor.App.Controls;
using Ixnotor.App.Updates;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Support;
using Ixnotor.Platform.Files;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixnotor.App.Support;

/// <summary>
/// Watches mounted disk images: an eligible image that has stayed mounted for
/// five minutes is ejected. Images are checked twice a minute; one that is busy
/// when ejected is left alone while it stays mounted.
/// </summary>
internal static class DiskImageWatcher
{
    /// <summary>How long an image has to stay mounted before it is ejected.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromMinutes(5);

    private static readonly Dictionary<string, DateTimeOffset> FirstSeen =
        new(StringComparer.OrdinalIgnoreCase);

    private static DispatcherQueueTimer? _timer;
    private static bool _busy;

    /// <summary>Idempotent.</summary>
    public static void Start(DispatcherQueue queue)
    {
        if (_timer is not null)
        {
            return;
        }
        _timer = queue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(30);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => _ = LookAsync();
        _timer.Start();
    }

    private static async Task LookAsync()
    {
        if (_busy)
        {
            return;
        }
        if (App.Session?.Settings.AutoEjectDiskImages != true)
        {
            FirstSeen.Clear();
            return;
        }
        _busy = true;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var mounted = (await Task.Run(() => DiskImages.Attached))
                .Where(DiskImages.IsEligible)
                .ToList();
            foreach (var stale in FirstSeen.Keys.Except(mounted, StringComparer.OrdinalIgnoreCase).ToList())
            {
                FirstSeen.Remove(stale);
            }
            foreach (var image in mounted)
            {
                if (!FirstSeen.TryGetValue(image, out var first))
                {
                    FirstSeen[image] = now;
                    continue;
                }
                if (now - first < Delay)
                {
                    continue;
                }
                var result = await Task.Run(() => DiskImages.Eject(image));
                if (result == DiskImages.EjectResult.Ejected)
                {
                    FirstSeen.Remove(image);
                    App.Tray?.ShowBubble(L.F("已自动推出磁盘映像：%@", Path.GetFileName(image)));
                }
                else if (result == DiskImages.EjectResult.Busy)
                {
                    FirstSeen[image] = DateTimeOffset.MaxValue - Delay - TimeSpan.FromDays(1);
                }
                // A refusal stays silent so the next look will ask again.
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("disk-images", ex);
        }
        finally
        {
            _busy = false;
        }
    }
}

/// <summary>Anonymous usage events, sent only when the user has opted in; each event is claimed through the local funnel state first.</summary>
public static class Telemetry
{
    private static readonly Uri Endpoint = new("https://telemetry.example/api/e");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnotor", "funnel.json");

    private static readonly object Gate = new();

    public static void Record(string name)
    {
        try
        {
            // Screenshot runs and non-installed builds never report.
            if (ScreenshotTour.OutputFolder is not null || !UpdateService.Shared.IsInstalled || App.Session is not { Settings.ShareAnonymousUsage: true } session)
            {
                return;
            }
            FunnelState state;
            bool shouldSend;
            lock (Gate)
            {
                var current = File.Exists(StatePath)
                    ? JsonSerializer.Deserialize<FunnelState>(File.ReadAllText(StatePath)) ?? new FunnelState()
                    : new FunnelState();
                (shouldSend, state) = Funnel.Claim(current, name, DateOnly.FromDateTime(DateTime.Now));
                if (!shouldSend)
                {
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
            }
            // Whitelisted fields only; failures are ignored.
            var body = new
            {
                id = state.Id,
                name,
                ver = Funnel.PlainVersion(UpdateService.Shared.CurrentVersion),
                os = Environment.OSVersion.Version.Major,
                lang = IxnotorLocalizer.Code(session.Language)
            };
            _ = Task.Run(async () =>
            {
                try { await Http.PostAsJsonAsync(Endpoint, body); } catch { }
            });
        }
        catch { }
    }
}

/// <summary>A marker file that exists while the app runs; finding it at launch means the last session did not end cleanly.</summary>
public static class LaunchMarker
{
    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnotor", "running.marker");

    /// <summary>Whether the last session ended with the mark still standing, reboots included.</summary>
    public static bool Begin()
    {
        try
        {
            var unclean = File.Exists(MarkerPath);
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath, DateTimeOffset.Now.ToString("O"));
            return unclean;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Removes the mark; a force-quit keeps it, which is the point.</summary>
    public static void End()
    {
        try { File.Delete(MarkerPath); } catch { }
    }
}
