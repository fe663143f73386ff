/*
 * Keeps CharacterBuild objects in the character_builds table through commands from
 * DatabaseManager, offering a list of id/name pairs, load by id, save and delete. Name, mud type
 * and timestamp have their own columns, while the whole build is also written as JSON into data;
 * on load, the column values replace whatever the JSON held.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace brimeVel.Client.Core.Database
{
    /// <summary>
    /// Light row for listing builds without parsing their JSON.
    /// </summary>
    public class BuildEntry
    {
        public long   Id   { get; init; }
        public string Name { get; init; } = "";
    }

    public class CharacterBuildManager
    {
        private readonly DatabaseManager _db;

        public CharacterBuildManager(DatabaseManager db) { _db = db; }

        public List<BuildEntry> GetBuildList()
        {
            var list = new List<BuildEntry>();
            using var cmd    = _db.CreateCommand("SELECT id, name FROM character_builds ORDER BY name");
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add(new BuildEntry { Id = reader.GetInt64(0), Name = reader.GetString(1) });
            return list;
        }

        public CharacterBuild? Load(long id)
        {
            using var cmd = _db.CreateCommand(
                "SELECT id, name, mud_type, data, updated_at FROM character_builds WHERE id=@id");
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = cmd.ExecuteReader();
            // No matching row gives null, not a default build.
            if (!reader.Read()) return null;
            var build      = CharacterBuild.Deserialize(reader.GetString(3));
            build.Id       = reader.GetInt64(0);
            build.Name     = reader.GetString(1);
            build.MudType  = reader.GetString(2);
            // A NULL updated_at loads as an empty string.
            build.UpdatedAt= reader.IsDBNull(4) ? "" : reader.GetString(4);
            return build;
        }

        public void Save(CharacterBuild build)
        {
            // Stamped before serializing, so the JSON and the column carry the same ISO 8601
            // round-trip value.
            build.UpdatedAt = DateTime.UtcNow.ToString("o");
            // Id 0 marks a build never stored; any other Id takes the update path.
            if (build.Id == 0)
            {
                using var cmd = _db.CreateCommand(
                    "INSERT INTO character_builds(name, mud_type, data, updated_at) " +
                    "VALUES(@n, @mt, @d, @ua)");
                cmd.Parameters.AddWithValue("@n",  build.Name);
                cmd.Parameters.AddWithValue("@mt", build.MudType);
                // Serialized while Id is still 0, so the stored JSON keeps Id 0; Load overwrites
                // it from the id column.
                cmd.Parameters.AddWithValue("@d",  build.Serialize());
                cmd.Parameters.AddWithValue("@ua", build.UpdatedAt);
                cmd.ExecuteNonQuery();
                using var idCmd = _db.CreateCommand("SELECT last_insert_rowid()");
                // Storing the new rowid in build.Id makes a later Save update this row rather than
                // insert a copy.
                build.Id = (long)idCmd.ExecuteScalar()!;
            }
            else
            {
                // An Id with no row changes nothing and raises no error.
                using var cmd = _db.CreateCommand(
                    "UPDATE character_builds SET name=@n, mud_type=@mt, data=@d, updated_at=@ua WHERE id=@id");
                cmd.Parameters.AddWithValue("@id", build.Id);
                cmd.Parameters.AddWithValue("@n",  build.Name);
                cmd.Parameters.AddWithValue("@mt", build.MudType);
                cmd.Parameters.AddWithValue("@d",  build.Serialize());
                cmd.Parameters.AddWithValue("@ua", build.UpdatedAt);
                cmd.ExecuteNonQuery();
            }
        }

        public void Delete(long id)
        {
            // Deleting a missing id likewise affects no rows.
            using var cmd = _db.CreateCommand("DELETE FROM character_builds WHERE id=@id");
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }
}
