/*
 * Opens the vault in a root folder in one SQLite pass. GetCurrentVault makes sure the AI folder
 * and the schema exist and tries to store a fresh vault id. It then reads back whichever id the
 * table holds, so the first open fixes the id and every later open returns that same id. Nothing
 * is kept between calls: each call opens and disposes its own connection.
 */
using Microsoft.Data.Sqlite;
using ItsMine.Core.Models;

namespace ItsMine.Core.Services;

/// <summary>
/// Opens or creates the Memory vault in a root folder: its SQLite database with the schema, its AI
/// folder, and the vault id that is stored on the first open and read back on every later one.
/// </summary>
public sealed class MemoryVaultService(string rootPath) : IMemoryVaultService
{
    private const string DatabaseFileName = "ItsMine.Vault.db";
    private const string AiFolderName = "AI";

    /// <summary>
    /// Every table is created with IF NOT EXISTS, so the script can run on each open without
    /// touching existing data. The singleton column is a primary key checked to equal 1, which
    /// allows at most one row in memory_vault.
    /// </summary>
    private const string Schema = """
    CREATE TABLE IF NOT EXISTS memory_vault (
        singleton INTEGER PRIMARY KEY CHECK (singleton = 1),
        vault_id TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS memory_profiles (
        profile_id TEXT PRIMARY KEY,
        vault_id TEXT NOT NULL,
        profile_type TEXT NOT NULL,
        name TEXT NOT NULL,
        nickname TEXT NOT NULL,
        birthday TEXT,
        gender TEXT NOT NULL,
        relationship_to_user TEXT NOT NULL,
        species TEXT NOT NULL,
        wedding_anniversary TEXT,
        married_since TEXT,
        reference_photo_count INTEGER NOT NULL,
        learning_status TEXT NOT NULL,
        created_utc TEXT NOT NULL,
        updated_utc TEXT);
    CREATE TABLE IF NOT EXISTS memory_profile_reference_photos (
        reference_photo_id TEXT PRIMARY KEY,
        profile_id TEXT NOT NULL,
        vault_id TEXT NOT NULL,
        source_path TEXT NOT NULL,
        vault_relative_path TEXT,
        sort_order INTEGER NOT NULL,
        created_utc TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS memory_profile_custom_fields (
        custom_field_id TEXT PRIMARY KEY,
        profile_id TEXT NOT NULL,
        vault_id TEXT NOT NULL,
        field_name TEXT NOT NULL,
        field_value TEXT NOT NULL,
        searchable_value TEXT NOT NULL,
        created_utc TEXT NOT NULL);
    CREATE TABLE IF NOT EXISTS memory_relationships (
        relationship_id TEXT PRIMARY KEY,
        vault_id TEXT NOT NULL,
        from_profile_id TEXT NOT NULL,
        to_profile_id TEXT NOT NULL,
        relationship_type TEXT NOT NULL,
        created_utc TEXT NOT NULL);
    """;

    public MemoryVault GetCurrentVault()
    {
        var aiPath = Path.Combine(rootPath, AiFolderName);
        // CreateDirectory leaves an existing folder as it is, so it can run on every open.
        Directory.CreateDirectory(aiPath);
        var databasePath = Path.Combine(rootPath, DatabaseFileName);

        using var connection = new SqliteConnection($"Data Source={databasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        // Runs the schema and the insert as one command. On every open after the first, the insert
        // hits the singleton key, and OR IGNORE then discards the fresh GUID instead of failing.
        command.CommandText = Schema + """
        INSERT OR IGNORE INTO memory_vault (singleton, vault_id) VALUES (1, $vault_id);
        """;
        command.Parameters.AddWithValue("$vault_id", Guid.NewGuid().ToString());
        command.ExecuteNonQuery();
        // Reads the id actually stored, which is the one inserted on the first open, not the GUID
        // generated in this call.
        command.CommandText = "SELECT vault_id FROM memory_vault;";
        var vaultId = Guid.Parse((string)command.ExecuteScalar()!);

        return new MemoryVault
        {
            VaultId = vaultId,
            RootPath = rootPath,
            DatabasePath = databasePath,
            AiPath = aiPath
        };
    }
}
