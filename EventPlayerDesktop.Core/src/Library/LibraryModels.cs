namespace EventPlayerDesktop.Core.Library;

using System;
using System.Collections.Generic;

/// <summary>A single track from the library with cached metadata and optional artwork.</summary>
public sealed record LibraryTrack(
    string TrackId,
    string FilePath,
    string Title,
    string? Artist = null,
    string? Album = null,
    TimeSpan Duration = default,
    byte[]? CoverData = null,
    string? AlbumArtist = null,
    long BitRate = 0,
    int SampleRate = 0,
    long FileSize = 0);

/// <summary>A playlist (regular or a folder node of nested playlists).</summary>
public sealed record LibraryPlaylist(
    string Name,
    bool IsFolder,
    IReadOnlyList<LibraryTrack> Tracks,
    string? PersistentId = null,
    string? ParentPersistentId = null,
    int OrderIndex = 0);
