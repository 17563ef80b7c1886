/*
 * Sums up an MTA auto-update cache cleanup as counts and flags and turns them into one status
 * line.
 */
namespace Prinelix;

public sealed record UpdateCacheCleanup(
    bool DeferredForRunningGame, int DeletedFiles, int FailedEntries, int SkippedLinks, bool TimeLimitReached)
{
    /// <summary>
    /// Deferral takes precedence. Otherwise, any failure, skipped link or time limit gives the
    /// partial message.
    /// </summary>
    public string Detail => DeferredForRunningGame
        ? "Очистка автообновлений MTA отложена до закрытия игры."
        : (FailedEntries > 0 || SkippedLinks > 0 || TimeLimitReached)
            ? $"Автообновления MTA: удалено файлов {DeletedFiles}, часть файлов пока недоступна."
            : $"Автообновления MTA очищены. Удалено файлов: {DeletedFiles}.";
}
