using Microsoft.Data.Sqlite;

namespace EventPlayerDesktop.Core.Library;

/// <summary>
/// The user's own playlists and folders in SQLite (library.db). Tracks are stored with their
/// cached tags in playlist order; a folder's delete takes its contents with it.
/// </summary>
public sealed class PlaylistRepository
{
    private readonly string _connectionString;

    public PlaylistRepository(string dbPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString();
    }

    public void Initialize() => Execute("""
        CREATE TABLE IF NOT EXISTS playlists (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL,
            is_folder INTEGER NOT NULL DEFAULT 0,
            parent_id INTEGER NULL,
            sort_order INTEGER NOT NULL DEFAULT 0,
            cover_path TEXT NULL);
        CREATE TABLE IF NOT EXISTS playlist_tracks (
            playlist_id INTEGER NOT NULL,
            position INTEGER NOT NULL,
            file_path TEXT NOT NULL,
            track_id TEXT NOT NULL,
            title TEXT NOT NULL,
            artist TEXT NULL,
            album TEXT NULL,
            duration_ms INTEGER NOT NULL DEFAULT 0);
        """);

    public IReadOnlyList<PlaylistRecord> GetPlaylists()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, name, is_folder, parent_id, sort_order, cover_path FROM playlists ORDER BY sort_order, id";
        using var reader = command.ExecuteReader();
        var list = new List<PlaylistRecord>();
        while (reader.Read())
            list.Add(new PlaylistRecord(reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2) != 0,
                reader.IsDBNull(3) ? null : reader.GetInt64(3), reader.GetInt32(4), reader.IsDBNull(5) ? null : reader.GetString(5)));
        return list;
    }

    public IReadOnlyList<LibraryTrack> GetTracks(long playlistId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT track_id, file_path, title, artist, album, duration_ms FROM playlist_tracks WHERE playlist_id = $id ORDER BY position";
        command.Parameters.AddWithValue("$id", playlistId);
        using var reader = command.ExecuteReader();
        var list = new List<LibraryTrack>();
        while (reader.Read())
            list.Add(new LibraryTrack(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                TimeSpan.FromMilliseconds(reader.GetInt64(5))));
        return list;
    }

    /// <summary>Appends after its siblings and returns the new id.</summary>
    public long CreatePlaylist(string name, long? parentId = null, bool isFolder = false)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO playlists (name, is_folder, parent_id, sort_order)
            VALUES ($name, $folder, $parent, (SELECT COALESCE(MAX(sort_order), -1) + 1 FROM playlists WHERE parent_id IS $parent));
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$folder", isFolder ? 1 : 0);
        command.Parameters.AddWithValue("$parent", (object?)parentId ?? DBNull.Value);
        return (long)command.ExecuteScalar()!;
    }

    public void DeletePlaylist(long id)
    {
        foreach (var child in GetPlaylists().Where(p => p.ParentId == id))
            DeletePlaylist(child.Id);
        Execute("DELETE FROM playlist_tracks WHERE playlist_id = $id; DELETE FROM playlists WHERE id = $id;", ("$id", id));
    }

    public void RenamePlaylist(long id, string name)
        => Execute("UPDATE playlists SET name = $name WHERE id = $id", ("$id", id), ("$name", name));

    public void UpdateCover(long id, string? coverPath)
        => Execute("UPDATE playlists SET cover_path = $cover WHERE id = $id", ("$id", id), ("$cover", coverPath));

    public void AddTrack(long playlistId, LibraryTrack track)
        => Execute("""
            INSERT INTO playlist_tracks (playlist_id, position, file_path, track_id, title, artist, album, duration_ms)
            VALUES ($id, (SELECT COALESCE(MAX(position), -1) + 1 FROM playlist_tracks WHERE playlist_id = $id),
                    $path, $trackId, $title, $artist, $album, $duration)
            """,
            ("$id", playlistId), ("$path", track.FilePath), ("$trackId", track.TrackId), ("$title", track.Title),
            ("$artist", track.Artist), ("$album", track.Album), ("$duration", (long)track.Duration.TotalMilliseconds));

    /// <summary>Removes every entry of this file from the playlist.</summary>
    public void RemoveTrack(long playlistId, string filePath)
        => Execute("DELETE FROM playlist_tracks WHERE playlist_id = $id AND file_path = $path", ("$id", playlistId), ("$path", filePath));

    /// <summary>Renumbers the playlist's entries in the order of the given file paths.</summary>
    public void SaveOrder(long playlistId, IReadOnlyList<string> filePaths)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        for (var i = 0; i < filePaths.Count; i++)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE playlist_tracks SET position = $position WHERE playlist_id = $id AND file_path = $path";
            command.Parameters.AddWithValue("$position", i);
            command.Parameters.AddWithValue("$id", playlistId);
            command.Parameters.AddWithValue("$path", filePaths[i]);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
}
