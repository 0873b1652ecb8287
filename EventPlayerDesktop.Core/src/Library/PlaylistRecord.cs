/*
 * Playlist entry record; IsFolder marks folders and ParentId is optional.
 */
namespace EventPlayerDesktop.Core.Library;

public sealed record PlaylistRecord(long Id, string Name, bool IsFolder, long? ParentId, int SortOrder, string? CoverPath = null);
