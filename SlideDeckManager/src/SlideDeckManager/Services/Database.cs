/*
 * Keeps deck records and an event log in a SQLite file inside the library folder. The constructor
 * creates the folder and tables, then Migrate adds any deck columns an older file lacks. Each
 * public method opens its own connection while holding one shared lock, so calls on a single
 * instance run one at a time. Decks are upserted by id and hidden through a removed flag rather
 * than deleted. Dates are written as round-trip text and parsed back with their kind.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SlideDeckManager.Models;

namespace SlideDeckManager.Services;

/// <summary>
/// Local SQLite store: the library rows (who checked what, with what note) and the event log.
/// </summary>
public sealed class Database
{
    /// <summary>
    /// Built once in the constructor; Open creates a fresh connection from it for every call.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>Database file path — shown in Settings.</summary>
    public string FilePath { get; }

    /// <summary>
    /// Every use of Open in this class happens inside this lock, so one instance never has two
    /// connections open at once; it does not coordinate other instances or processes.
    /// </summary>
    private readonly object _lock = new();

    public Database(string libraryFolder)
    {
        // SQLite creates a missing database file but not a missing directory, so the folder must
        // exist before the first Open.
        Directory.CreateDirectory(libraryFolder);
        FilePath = Path.Combine(libraryFolder, "decks.db");
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
        // The WAL setting is stored in the file. CREATE TABLE IF NOT EXISTS leaves an existing
        // decks table with its old columns, which is why Migrate must run right after this.
        Execute("""
                PRAGMA journal_mode = WAL;
                CREATE TABLE IF NOT EXISTS decks (
                    id TEXT PRIMARY KEY,
                    file_name TEXT NOT NULL,
                    source_path TEXT,
                    library_path TEXT NOT NULL,
                    kind TEXT,
                    size_bytes INTEGER,
                    room_id TEXT,
                    status TEXT NOT NULL,
                    note TEXT,
                    checked_by TEXT,
                    checked_at TEXT,
                    imported_at TEXT,
                    sent_name TEXT,
                    sent_at TEXT,
                    sent_targets TEXT,
                    backup_pending INTEGER DEFAULT 0,
                    warnings TEXT,
                    info TEXT,
                    aspect REAL,
                    slide_count INTEGER,
                    preview_state TEXT,
                    last_error TEXT,
                    removed INTEGER DEFAULT 0,
                    converted_path TEXT,
                    send_size INTEGER DEFAULT 0,
                    sent_folder INTEGER DEFAULT 0,
                    send_base TEXT,
                    media_info TEXT,
                    used_at TEXT,
                    used_main INTEGER,
                    used_backup INTEGER,
                    added_room INTEGER DEFAULT 0,
                    added_detail TEXT
                );
                CREATE TABLE IF NOT EXISTS log (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    time TEXT NOT NULL,
                    operator TEXT,
                    action TEXT,
                    room TEXT,
                    file TEXT,
                    detail TEXT,
                    deck_id TEXT
                );
                CREATE INDEX IF NOT EXISTS ix_log_deck ON log(deck_id);
                """);
        // Runs after the CREATE so that table_info always has a decks table to read.
        Migrate();
    }

    /// <summary>Adds columns introduced after first release (SQLite can't add IF NOT EXISTS).</summary>
    private void Migrate()
    {
        // SQLite column names are case-insensitive, so the lookup matches that.
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The column list is read and the connection disposed before any ALTER runs, and each
        // ALTER then takes the lock again through Execute.
        lock (_lock)
        {
            using var con = Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(decks)";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols.Add((string)r["name"]);
        }
        // Each column is added only when missing, so calling Migrate on an up-to-date file does
        // nothing. Existing rows get 0 for the DEFAULT 0 columns and NULL for the rest.
        if (!cols.Contains("converted_path")) Execute("ALTER TABLE decks ADD COLUMN converted_path TEXT");
        if (!cols.Contains("send_size")) Execute("ALTER TABLE decks ADD COLUMN send_size INTEGER DEFAULT 0");
        if (!cols.Contains("sent_folder")) Execute("ALTER TABLE decks ADD COLUMN sent_folder INTEGER DEFAULT 0");
        if (!cols.Contains("send_base")) Execute("ALTER TABLE decks ADD COLUMN send_base TEXT");
        if (!cols.Contains("media_info")) Execute("ALTER TABLE decks ADD COLUMN media_info TEXT");
        if (!cols.Contains("used_at")) Execute("ALTER TABLE decks ADD COLUMN used_at TEXT");
        if (!cols.Contains("used_main")) Execute("ALTER TABLE decks ADD COLUMN used_main INTEGER");
        if (!cols.Contains("used_backup")) Execute("ALTER TABLE decks ADD COLUMN used_backup INTEGER");
        if (!cols.Contains("added_room")) Execute("ALTER TABLE decks ADD COLUMN added_room INTEGER DEFAULT 0");
        if (!cols.Contains("added_detail")) Execute("ALTER TABLE decks ADD COLUMN added_detail TEXT");
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose; callers here use using
    /// declarations.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    /// <summary>
    /// Takes no parameters and reads no results; within this class it is used for schema setup and
    /// migration, and the setup text holds several statements in one command.
    /// </summary>
    private void Execute(string sql)
    {
        lock (_lock)
        {
            using var con = Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The "o" format keeps full precision and the kind, so UTC values end in Z and local ones
    /// carry their offset; null in gives null out.
    /// </summary>
    private static string? DateText(DateTime? d) => d?.ToString("o", CultureInfo.InvariantCulture);
    /// <summary>
    /// DBNull, non-string values and unparsable text all yield null; RoundtripKind restores the Utc
    /// or Local kind written by DateText.
    /// </summary>
    private static DateTime? ParseDate(object? v) => v is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;

    public List<Deck> LoadDecks()
    {
        var list = new List<Deck>();
        lock (_lock)
        {
            using var con = Open();
            using var cmd = con.CreateCommand();
            // Rows marked removed are skipped; ordering compares the stored imported_at text.
            cmd.CommandText = "SELECT * FROM decks WHERE removed = 0 ORDER BY imported_at";
            using var r = cmd.ExecuteReader();
            // Turns NULL text columns into empty strings for the non-nullable string properties.
            string Text(string col) => r[col] as string ?? "";
            while (r.Read())
            {
                // SQLite integers arrive as long and reals as double, so each type pattern doubles
                // as the NULL check and falls back to a default. An unknown status becomes New, a
                // missing import time becomes now, and an empty preview state becomes Pending.
                // used_main and used_backup keep three states: NULL stays null, 0 is false,
                // anything else true.
                var d = new Deck
                {
                    Id = Text("id"), FileName = Text("file_name"),
                    SourcePath = Text("source_path"), LibraryPath = Text("library_path"), Kind = Text("kind"),
                    SizeBytes = r["size_bytes"] is long n ? n : 0,
                    RoomId = r["room_id"] as string,
                    Status = Enum.TryParse<DeckStatus>(Text("status"), out var st) ? st : DeckStatus.New,
                    Note = Text("note"), CheckedBy = r["checked_by"] as string, CheckedAt = ParseDate(r["checked_at"]),
                    ImportedAt = ParseDate(r["imported_at"]) ?? DateTime.Now, SentName = r["sent_name"] as string,
                    SentAt = ParseDate(r["sent_at"]), SentTargets = r["sent_targets"] as string,
                    BackupPending = r["backup_pending"] is long b && b != 0,
                    Info = Text("info"), AspectRatio = r["aspect"] is double a ? a : 0,
                    SlideCount = r["slide_count"] is long sc ? (int)sc : 0,
                    PreviewState = Text("preview_state") is { Length: > 0 } ps ? ps : "Pending",
                    LastError = r["last_error"] as string,
                    ConvertedPath = r["converted_path"] as string,
                    SendSizeBytes = r["send_size"] is long ss ? ss : 0,
                    SentAsFolder = r["sent_folder"] is long sf && sf != 0,
                    SendBase = r["send_base"] as string,
                    MediaInfo = r["media_info"] as string ?? "",
                    UsedAt = ParseDate(r["used_at"]),
                    UsedOnMain = r["used_main"] is long um ? um != 0 : null,
                    UsedOnBackup = r["used_backup"] is long ub ? ub != 0 : null,
                    AddedInRoom = r["added_room"] is long ar && ar != 0,
                    AddedDetail = r["added_detail"] as string,
                };
                // Empty or malformed warnings text makes Deserialize throw; the exception is
                // swallowed and Warnings keeps the value the Deck starts with. Stored JSON null
                // becomes an empty list.
                try
                {
                    d.Warnings = JsonSerializer.Deserialize<List<string>>(Text("warnings")) ?? [];
                }
                catch
                {
                }
                list.Add(d);
            }
        }
        return list;
    }

    /// <summary>
    /// Upsert keyed on id: a new id is inserted with removed = 0, while an existing id has every
    /// column rewritten except id, imported_at and removed. So a removed deck stays hidden when
    /// saved again, and the first import time is kept.
    /// </summary>
    public void SaveDeck(Deck d)
    {
        lock (_lock)
        {
            using var con = Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                INSERT INTO decks (id, file_name, source_path, library_path, kind, size_bytes, room_id, status, note, checked_by,
                    checked_at, imported_at, sent_name, sent_at, sent_targets, backup_pending, warnings, info, aspect, slide_count,
                    preview_state, last_error, removed, converted_path, send_size, sent_folder, send_base, media_info, used_at, used_main, used_backup, added_room, added_detail)
                VALUES ($id, $fn, $sp, $lp, $kind, $size, $room, $status, $note, $cb, $ca, $ia, $sn, $sa, $st, $bp, $warn, $info,
                    $aspect, $sc, $ps, $le, 0, $cp, $ssz, $sf, $sb, $mi, $ua, $um, $ub, $ar, $ad)
                ON CONFLICT(id) DO UPDATE SET file_name=$fn, source_path=$sp, library_path=$lp, kind=$kind, size_bytes=$size,
                    room_id=$room, status=$status, note=$note, checked_by=$cb, checked_at=$ca, sent_name=$sn, sent_at=$sa,
                    sent_targets=$st, backup_pending=$bp, warnings=$warn, info=$info, aspect=$aspect, slide_count=$sc,
                    preview_state=$ps, last_error=$le, converted_path=$cp, send_size=$ssz, sent_folder=$sf, send_base=$sb, media_info=$mi,
                    used_at=$ua, used_main=$um, used_backup=$ub, added_room=$ar, added_detail=$ad
                """;
            // Nullable properties below are mapped to DBNull.Value so SQLite stores NULL, which
            // LoadDecks reads back as null.
            cmd.Parameters.AddWithValue("$id", d.Id);
            cmd.Parameters.AddWithValue("$fn", d.FileName);
            cmd.Parameters.AddWithValue("$sp", d.SourcePath);
            cmd.Parameters.AddWithValue("$lp", d.LibraryPath);
            cmd.Parameters.AddWithValue("$kind", d.Kind);
            cmd.Parameters.AddWithValue("$size", d.SizeBytes);
            cmd.Parameters.AddWithValue("$room", d.RoomId ?? (object)DBNull.Value);
            // Stored as the enum name so LoadDecks can parse it back with Enum.TryParse.
            cmd.Parameters.AddWithValue("$status", d.Status.ToString());
            cmd.Parameters.AddWithValue("$note", d.Note);
            cmd.Parameters.AddWithValue("$cb", d.CheckedBy ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$ca", DateText(d.CheckedAt) ?? (object)DBNull.Value);
            // Only affects new rows, because the update clause leaves imported_at alone.
            cmd.Parameters.AddWithValue("$ia", DateText(d.ImportedAt));
            cmd.Parameters.AddWithValue("$sn", d.SentName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$sa", DateText(d.SentAt) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$st", d.SentTargets ?? (object)DBNull.Value);
            // Booleans are stored as 0 or 1; LoadDecks treats any nonzero value as true.
            cmd.Parameters.AddWithValue("$bp", d.BackupPending ? 1 : 0);
            // Stored as a JSON array of strings, for example ["a","b"], matching the Deserialize
            // call in LoadDecks.
            cmd.Parameters.AddWithValue("$warn", JsonSerializer.Serialize(d.Warnings));
            cmd.Parameters.AddWithValue("$info", d.Info);
            cmd.Parameters.AddWithValue("$aspect", d.AspectRatio);
            cmd.Parameters.AddWithValue("$sc", d.SlideCount);
            cmd.Parameters.AddWithValue("$ps", d.PreviewState);
            cmd.Parameters.AddWithValue("$le", d.LastError ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cp", d.ConvertedPath ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$ssz", d.SendSizeBytes);
            cmd.Parameters.AddWithValue("$sf", d.SentAsFolder ? 1 : 0);
            cmd.Parameters.AddWithValue("$sb", d.SendBase ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$mi", d.MediaInfo);
            cmd.Parameters.AddWithValue("$ua", DateText(d.UsedAt) ?? (object)DBNull.Value);
            // True becomes 1, false 0 and null NULL, preserving the third state that LoadDecks
            // restores.
            cmd.Parameters.AddWithValue("$um", d.UsedOnMain.HasValue ? d.UsedOnMain.Value ? 1 : 0 : DBNull.Value);
            cmd.Parameters.AddWithValue("$ub", d.UsedOnBackup.HasValue ? d.UsedOnBackup.Value ? 1 : 0 : DBNull.Value);
            cmd.Parameters.AddWithValue("$ar", d.AddedInRoom ? 1 : 0);
            cmd.Parameters.AddWithValue("$ad", d.AddedDetail ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Soft delete: the row stays, so log rows pointing at this id still match it. An unknown id
    /// updates nothing and raises no error.
    /// </summary>
    public void MarkRemoved(string deckId)
    {
        lock (_lock)
        {
            using var con = Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "UPDATE decks SET removed = 1 WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", deckId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Stamps the entry with local time, inserts it and returns it carrying the database id
    /// assigned to it.
    /// </summary>
    public LogEntry AddLog(string op, string action, string room, string file, string detail, string? deckId)
    {
        var e = new LogEntry
            { Time = DateTime.Now, Operator = op, Action = action, Room = room, File = file, Detail = detail, DeckId = deckId };
        lock (_lock)
        {
            using var con = Open();
            using var cmd = con.CreateCommand();
            // The INSERT and the SELECT run on the same connection in one command, so
            // last_insert_rowid returns this entry's id.
            cmd.CommandText =
                "INSERT INTO log (time, operator, action, room, file, detail, deck_id) VALUES ($t,$o,$a,$r,$f,$d,$id); SELECT last_insert_rowid();";
            // DateText only returns null for a null input, and Time was just set, so the result is
            // never null here.
            cmd.Parameters.AddWithValue("$t", DateText(e.Time)!);
            cmd.Parameters.AddWithValue("$o", op);
            cmd.Parameters.AddWithValue("$a", action);
            cmd.Parameters.AddWithValue("$r", room);
            cmd.Parameters.AddWithValue("$f", file);
            cmd.Parameters.AddWithValue("$d", detail);
            // A null deck id is stored as NULL, which LoadLog reads back as null.
            cmd.Parameters.AddWithValue("$id", (object?)deckId ?? DBNull.Value);
            // The INSERT returns no rows, so the scalar comes from the SELECT as a boxed long.
            e.Id = (long)(cmd.ExecuteScalar() ?? 0L);
        }
        return e;
    }

    /// <summary>
    /// Returns the newest entries first, ordered by id, capped at limit rows; in SQLite a negative
    /// LIMIT means no cap.
    /// </summary>
    public List<LogEntry> LoadLog(int limit = 5000)
    {
        var list = new List<LogEntry>();
        lock (_lock)
        {
            using var con = Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM log ORDER BY id DESC LIMIT $n";
            cmd.Parameters.AddWithValue("$n", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new LogEntry
                {
                    Id = (long)r["id"],
                    Time = ParseDate(r["time"]) ?? DateTime.MinValue,
                    Operator = r["operator"] as string ?? "",
                    Action = r["action"] as string ?? "",
                    Room = r["room"] as string ?? "",
                    File = r["file"] as string ?? "",
                    Detail = r["detail"] as string ?? "",
                    DeckId = r["deck_id"] as string
                });
        }
        return list;
    }
}
