using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace brimeVel.Client.Core.Database
{
    /// <summary>
    /// Represents a character build — stats plus named slot bindings.
    /// Stored as a JSON blob in the character_builds table.
    /// </summary>
    public class CharacterBuild
    {
        /// <summary>
        /// Only nulls are left out: a 0 (the first longhouse, Strength, a stat of 0) must be written,
        /// or it would load back as the initializer here.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public long Id { get; set; }
        public string Name { get; set; } = "Untitled";
        public string MudType { get; set; } = "";
        public string UpdatedAt { get; set; } = "";

        /// <summary>Default: 198.</summary>
        public int Mode { get; set; } = 198;

        public int Str { get; set; } = 33;
        public int Min { get; set; } = 33;
        public int Dex { get; set; } = 33;
        public int Con { get; set; } = 33;
        public int Per { get; set; } = 33;
        public int Spi { get; set; } = 33;

        public int KsmStr { get; set; }
        public int KsmMin { get; set; }
        public int KsmDex { get; set; }
        public int KsmCon { get; set; }
        public int KsmPer { get; set; }
        public int KsmSpi { get; set; }

        /// <summary>-1 = unset.</summary>
        public int LonghouseIndex { get; set; } = -1;

        /// <summary>-1 = off.</summary>
        public int AmuletStat { get; set; } = -1;

        /// <summary>-1 = off.</summary>
        public int HazelnutStat { get; set; } = -1;

        /// <summary>Up to 4 charm names.</summary>
        public string[] Charms { get; set; } = new string[4];

        /// <summary>Slot name → numeric binding.</summary>
        public Dictionary<string, long> Slots { get; set; } = new();

        /// <summary>
        /// Id, Name, MudType and UpdatedAt are also written into the blob. Load replaces them from
        /// the table columns.
        /// </summary>
        public string Serialize() => JsonSerializer.Serialize(this, _jsonOpts);

        /// <summary>
        /// The JSON literal null yields a fresh build with all defaults instead of a null return.
        /// </summary>
        public static CharacterBuild Deserialize(string json) =>
            JsonSerializer.Deserialize<CharacterBuild>(json, _jsonOpts) ?? new CharacterBuild();
    }
}
