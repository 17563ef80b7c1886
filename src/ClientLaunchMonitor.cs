/*
 * Watches a started MTA loader for up to 25 seconds and decides whether the game window opened.
 * Every 300 ms it snapshots the gta_sa processes and lists the visible top-level windows owned by
 * them or by the loader. Classify then judges that list. A dialog ends the watch at once, either
 * by throwing or as an unconfirmed result. A game window counts only after staying visible for 4
 * seconds. A loader that exits with no game process throws once the first 3 seconds have passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Prinelix;

public sealed record ClientLaunchResult(bool WindowOpened, string Detail);
public static class ClientLaunchMonitor
{
    delegate bool EnumCallback(nint window, nint data);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumCallback callback, nint data);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(nint window, StringBuilder text, int capacity);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint window, StringBuilder text, int capacity);

    /// <summary>
    /// Returns null when nothing is decisive. The first window of the standard Win32 dialog class
    /// "#32770" takes precedence over any game window. Its title decides between throwing and a
    /// waiting result.
    /// </summary>
    internal static ClientLaunchResult? Classify(IReadOnlyList<Window> windows)
    {
        var dialog = windows.FirstOrDefault(w => w.ClassName == "#32770");
        if (dialog is not null)
        {
            if (dialog.Title.Contains("Runtime", StringComparison.OrdinalIgnoreCase)
                || dialog.Title.Contains("Ошибка", StringComparison.OrdinalIgnoreCase)
                || dialog.Title.Contains("Error", StringComparison.OrdinalIgnoreCase))
                throw new IOException("MTA остановился с ошибкой: " + dialog.Title + ". Подробности показаны в окне клиента.");
            return new(false, "MTA ожидает ответа. Проверьте открытое окно клиента.");
        }
        // Needs both a gta_sa owner and the title prefix; a loader window with that title does not
        // count.
        if (windows.Any(w => w.IsGame && w.Title.StartsWith("MTA: San Andreas", StringComparison.OrdinalIgnoreCase)))
            return new(true, "Окно MTA открыто. Подключение к серверу выполняется в клиенте.");
        return null;
    }

    public static async Task<ClientLaunchResult> Observe(Process loader, CancellationToken ct)
    {
        var deadline = Stopwatch.StartNew();
        double? visibleSince = null;
        var sawGame = false;
        while (deadline.Elapsed < TimeSpan.FromSeconds(25))
        {
            ct.ThrowIfCancellationRequested();
            var games = Process.GetProcessesByName("gta_sa");
            // Only the ids are kept, so each Process is disposed straight after reading.
            var ids = games.Select(p => p.Id).ToHashSet();
            sawGame |= ids.Count > 0;
            foreach (var p in games) p.Dispose();
            // The loader id is added so that its dialogs are also caught; IsGame later tells the
            // two apart.
            var owned = new HashSet<int>(ids) { loader.Id };
            var windows = new List<Window>();
            // EnumWindows runs the callback synchronously, and returning true keeps the
            // enumeration going, so the list is complete when the call returns.
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out var pid);
                if (!owned.Contains((int)pid) || !IsWindowVisible(window)) return true;
                // Titles longer than 255 characters and class names longer than 127 are truncated.
                var title = new StringBuilder(256); var @class = new StringBuilder(128);
                GetWindowText(window, title, title.Capacity); GetClassName(window, @class, @class.Capacity);
                windows.Add(new((int)pid, title.ToString(), @class.ToString(), ids.Contains((int)pid)));
                return true;
            }, nint.Zero);
            var result = Classify(windows);
            if (result is not null && !result.WindowOpened) return result;
            // The first sighting is recorded and reset to null on any poll that misses the window,
            // so visibility must be unbroken. For example, a window first seen at 5.1 s is
            // returned at the first poll at or after 9.1 s.
            if (result is not null && result.WindowOpened) { visibleSince ??= deadline.Elapsed.TotalSeconds; if (deadline.Elapsed.TotalSeconds - visibleSince.Value >= 4) return result; }
            else visibleSince = null;
            // sawGame reports whether any earlier poll found a gta_sa process, which separates a
            // game that crashed from one that never started.
            if (ids.Count == 0 && loader.HasExited && deadline.Elapsed.TotalSeconds > 3)
                throw new IOException($"MTA завершился до открытия окна игры. Код загрузчика: {loader.ExitCode}.{(sawGame ? " Игровой процесс также завершился." : "")}");
            // Cancellation during the wait throws rather than returning a result.
            await Task.Delay(300, ct);
        }
        return new(false, "Запуск передан MTA, но окно игры пока не подтверждено. Проверьте клиент.");
    }

    /// <summary>
    /// IsGame is true for windows owned by a gta_sa process and false for the loader's own windows.
    /// </summary>
    internal sealed record Window(int ProcessId, string Title, string ClassName, bool IsGame);
}
