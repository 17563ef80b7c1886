/*
 * Immutable record holding a feed's content id, generation time, baseline name and files.
 */
namespace Prinelix;

public sealed record ResourceFeed(string ContentId, string GeneratedAt,
    string BaselineName, List<FileEntry> Files);
