/*
 * Startup branches on the command-line arguments into three modes: applying an update for a given
 * process id, running RegistrySetup, or the normal interactive launch. Malformed arguments exit
 * with code 2, failures with code 1 and success with 0. The normal launch takes a session-wide
 * named mutex so only one launcher runs, then runs maintenance. It may then hand off to a pending
 * update and exit; otherwise it shows the main window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Prinelix;

public partial class App : Application
{
    /// <summary>
    /// Kept in a field rather than a local, so the owned mutex stays referenced for as long as the
    /// App exists.
    /// </summary>
    Mutex? mutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.FirstOrDefault() == "--apply-update")
        {
            // The apply mode needs exactly the flag, one argument for Updater.Apply and a positive
            // integer process id; anything else exits with code 2.
            if (e.Args.Length != 3 || !int.TryParse(e.Args[2], out var waitPid) || waitPid <= 0)
            {
                Shutdown(2);
                return;
            }
            try
            {
                await Updater.Apply(e.Args[1], waitPid);
                Shutdown(0);
            }
            catch
            {
                // This mode never opens a window, so the failure is written to a file under
                // Data.Home instead of being shown.
                Directory.CreateDirectory(Path.Combine(Data.Home, "updates"));
                File.WriteAllText(Path.Combine(Data.Home, "updates", "last-error.txt"), "Не удалось установить обновление. Перезапустите лаунчер.");
                Shutdown(1);
            }
            return;
        }
        if (e.Args.FirstOrDefault() == "--register")
        {
            // Accepts two or three values after the flag; when the third is absent,
            // ElementAtOrDefault passes null.
            if (e.Args.Length is < 3 or > 4)
            {
                Shutdown(2);
                return;
            }
            try
            {
                RegistrySetup.Register(e.Args[1], e.Args[2], e.Args.ElementAtOrDefault(3));
                Shutdown(0);
            }
            catch { Shutdown(1); }
            return;
        }
        // With no arguments this check passes. The only other accepted form is "--updated" plus
        // exactly 32 lowercase hex characters; an uppercase letter or a 31-character token exits
        // with code 2.
        if (e.Args.Length != 0 && (e.Args[0] != "--updated" || e.Args.Length != 2 || !System.Text.RegularExpressions.Regex.IsMatch(e.Args[1], "^[a-f0-9]{32}$")))
        {
            Shutdown(2);
            return;
        }
        // The Local prefix scopes the name to the current session; first is false when another
        // instance there already created it.
        mutex = new Mutex(true, @"Local\PRINELIX.Launcher", out var first);
        if (!first)
        {
            MessageBox.Show("Лаунчер PRINELIX уже открыт.");
            Shutdown();
            return;
        }
        try
        {
            await ProductionMaintenance.Run();
            // A start tagged --updated skips the pending check; otherwise StartApply hands off and
            // this instance shuts down.
            if (e.Args.FirstOrDefault() != "--updated" && await Updater.HasPending())
            {
                try
                {
                    Updater.StartApply();
                    Shutdown();
                    return;
                }
                catch
                {
                    MessageBox.Show("Не удалось установить обновление. Лаунчер продолжит работу с текущей версией.", "PRINELIX Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            MtaUpdateCache.BeginStartup();
            var window = new MainWindow();
            MainWindow = window;
            if (e.Args.FirstOrDefault() == "--updated")
                window.Loaded += (_, _) => Updater.Healthy(e.Args[1]);
            window.Show();
        }
        catch
        {
            // Any exception from maintenance, the update check or window creation ends here with
            // exit code 1.
            MessageBox.Show("Не удалось открыть PRINELIX Launcher. Скачайте актуальный файл лаунчера и замените прежний. Игра и её настройки сохранятся.", "PRINELIX Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
