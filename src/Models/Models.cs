/*
 * Plain data classes that System.Text.Json reads and writes: stat snapshots for items, cities and
 * heroes, alliance member rows with a last-login breakdown, and request bodies for prestige lists,
 * chat messages, map fields, diplomacy, raw reports and submitted commands. Properties with a
 * JsonPropertyName attribute use the key given there. The others use their own property name,
 * subject to any naming policy in the serializer options. Many string, list and object members
 * start as empty strings, empty lists or new objects, so a missing key still leaves a usable
 * value. Nullable numbers stay null when their key is absent. The converter at the end reads
 * loosely typed booleans.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable disable
namespace MibeFen.Models
{
    // --- STATS ---
    public class ItemStats
    {
        /// <summary>
        /// Every count here is nullable, so an absent key deserializes to null rather than 0, which
        /// keeps "not reported" apart from a real zero; only Coins is a long.
        /// </summary>
        [JsonPropertyName("coins")]
        public long? Coins { get; set; }
        [JsonPropertyName("nations")]
        public int? Nations { get; set; }
        [JsonPropertyName("holywater")]
        public int? HolyWater { get; set; }
        [JsonPropertyName("advPort")]
        public int? AdvPort { get; set; }
        [JsonPropertyName("randomPort")]
        public int? RandomPort { get; set; }
        [JsonPropertyName("warPort")]
        public int? WarPort { get; set; }
        [JsonPropertyName("artOfWar")]
        public int? ArtOfWar { get; set; }
        [JsonPropertyName("excal")]
        public int? Excal { get; set; }
        [JsonPropertyName("wealth")]
        public int? Wealth { get; set; }
        [JsonPropertyName("amplifier")]
        public int? Amplifier { get; set; }
        [JsonPropertyName("brokenGates")]
        public int? BrokenGates { get; set; }
        [JsonPropertyName("fleetFeet")]
        public int? FleetFeet { get; set; }
        [JsonPropertyName("ardeeHero")]
        public int? ArdeeHero { get; set; }
        [JsonPropertyName("crystalHero")]
        public int? CrystalHero { get; set; }
        [JsonPropertyName("marsHero")]
        public int? MarsHero { get; set; }
        [JsonPropertyName("endurance")]
        public int? Endurance { get; set; }
        [JsonPropertyName("horde")]
        public int? Horde { get; set; }
        [JsonPropertyName("lost")]
        public int? Lost { get; set; }
        [JsonPropertyName("poison")]
        public int? Poison { get; set; }
        [JsonPropertyName("romanKit")]
        public int? RomanKit { get; set; }
        [JsonPropertyName("stone")]
        public int? Stone { get; set; }
    }

    /// <summary>
    /// Resource amounts and Burn are long; the short-keyed counts below are int, and each JSON key
    /// is exactly the string in its attribute.
    /// </summary>
    public class CityStat
    {
        [JsonPropertyName("fieldId")]
        public long? FieldId { get; set; }
        [JsonPropertyName("timeSlot")]
        public int? TimeSlot { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("coords")]
        public string Coords { get; set; }
        [JsonPropertyName("state")]
        public string State { get; set; }
        [JsonPropertyName("gold")]
        public long? Gold { get; set; }
        [JsonPropertyName("food")]
        public long? Food { get; set; }
        [JsonPropertyName("wood")]
        public long? Wood { get; set; }
        [JsonPropertyName("stone")]
        public long? Stone { get; set; }
        [JsonPropertyName("iron")]
        public long? Iron { get; set; }
        [JsonPropertyName("abs")]
        public int? Abs { get; set; }
        [JsonPropertyName("tra")]
        public int? Tra { get; set; }
        [JsonPropertyName("at")]
        public int? At { get; set; }
        [JsonPropertyName("rl")]
        public int? Rl { get; set; }
        [JsonPropertyName("tre")]
        public int? Tre { get; set; }
        [JsonPropertyName("wo")]
        public int? Wo { get; set; }
        [JsonPropertyName("w")]
        public int? W { get; set; }
        [JsonPropertyName("s")]
        public int? S { get; set; }
        [JsonPropertyName("p")]
        public int? P { get; set; }
        [JsonPropertyName("sw")]
        public int? Sw { get; set; }
        [JsonPropertyName("a")]
        public int? A { get; set; }
        [JsonPropertyName("c")]
        public int? C { get; set; }
        [JsonPropertyName("cata")]
        public int? Cata { get; set; }
        [JsonPropertyName("t")]
        public int? T { get; set; }
        [JsonPropertyName("b")]
        public int? B { get; set; }
        [JsonPropertyName("r")]
        public int? R { get; set; }
        [JsonPropertyName("cp")]
        public int? Cp { get; set; }
        [JsonPropertyName("burn")]
        public long? Burn { get; set; }
        /// <summary>
        /// Goals and Script have no JsonPropertyName, so their JSON key is the property name
        /// itself, or whatever the options' naming policy makes of it.
        /// </summary>
        public string Goals { get; set; }
        public string Script { get; set; }
    }

    public class HeroStat
    {
        [JsonPropertyName("id")]
        public int? Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("cityName")]
        public string CityName { get; set; }
        [JsonPropertyName("cityFieldId")]
        public int? CityFieldId { get; set; }
        [JsonPropertyName("lvl")]
        public int? Lvl { get; set; }
        [JsonPropertyName("ulvl")]
        public int? Ulvl { get; set; }
        [JsonPropertyName("pol")]
        public int? Pol { get; set; }
        [JsonPropertyName("att")]
        public int? Att { get; set; }
        /// <summary>
        /// The C# property Int is bound to the JSON key "intel", so code that reads or builds this
        /// JSON must use "intel", not "int".
        /// </summary>
        [JsonPropertyName("intel")]
        public int? Int { get; set; }
        [JsonPropertyName("won")]
        public int? Won { get; set; }
        [JsonPropertyName("aow")]
        public int? Aow { get; set; }
        [JsonPropertyName("exc")]
        public int? Exc { get; set; }
    }

    /// <summary>
    /// The numeric members are not nullable, so a missing key leaves them at 0 and the strings at
    /// "".
    /// </summary>
    public class AllianceMemberEntry
    {
        [JsonPropertyName("lord")]
        public string Lord { get; set; } = "";

        [JsonPropertyName("position")]
        public string Position { get; set; } = "";

        [JsonPropertyName("prestige")]
        public long Prestige { get; set; }

        [JsonPropertyName("honor")]
        public long Honor { get; set; }

        [JsonPropertyName("cities")]
        public int Cities { get; set; }

        [JsonPropertyName("population")]
        public long Population { get; set; }

        /// <summary>
        /// LastLogin is created up front, so a row whose JSON lacks "lastlogin" still has an object
        /// with all fields at 0.
        /// </summary>
        [JsonPropertyName("lastlogin")]
        public LastLoginInfo LastLogin { get; set; } = new LastLoginInfo();
    }

    /// <summary>
    /// Time is kept as a long next to separate date and time parts; each part is bound
    /// independently, and nothing here checks that they agree.
    /// </summary>
    public class LastLoginInfo
    {
        [JsonPropertyName("time")]
        public long Time { get; set; }

        [JsonPropertyName("fullYear")]
        public int FullYear { get; set; }

        [JsonPropertyName("month")]
        public int Month { get; set; }

        [JsonPropertyName("date")]
        public int Date { get; set; }

        [JsonPropertyName("hours")]
        public int Hours { get; set; }

        [JsonPropertyName("minutes")]
        public int Minutes { get; set; }

        [JsonPropertyName("seconds")]
        public int Seconds { get; set; }
    }

    public class LordEntry
    {
        /// <summary>
        /// The lowercase property names are serialized as-is, e.g. {"lord":"x","prestige":5},
        /// because there is no attribute and no renaming here.
        /// </summary>
        public string lord { get; set; } = "";
        public long prestige { get; set; }
    }

    public class PrestigePayload
    {
        public string server { get; set; } = "";
        /// <summary>
        /// The list starts empty, so entries can be added without a null check and an empty payload
        /// serializes as "lords": [].
        /// </summary>
        public List<LordEntry> lords { get; set; } = new List<LordEntry>();
    }

    public class SendMessagePayload
    {
        [JsonPropertyName("channel")]
        public string Channel { get; set; } = "";

        [JsonPropertyName("server")]
        public string Server { get; set; } = "";

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";

        /// <summary>
        /// LordName is bound to the key "lord", not "lordName".
        /// </summary>
        [JsonPropertyName("lord")]
        public string LordName { get; set; } = "";
    }

    public class MapPayload
    {
        public string Server { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>
        /// neatokey is serialized under its lowercase name as written.
        /// </summary>
        public string? neatokey { get; set; }
        public List<MapField> Fields { get; set; } = new List<MapField>();
        public int State { get; set; }
        /// <summary>
        /// Cas stays a list of raw JsonElement values, so its items are kept in whatever shape they
        /// arrived in and are not bound to a class.
        /// </summary>
        public List<JsonElement>? Cas { get; set; }
    }

    public class MapField
    {
        public int FieldId { get; set; }
        public int FieldType { get; set; }
        public int FieldLevel { get; set; }
        public string? Owner { get; set; }
        public string? Alliance { get; set; }
        public string? CityName { get; set; }
        public int? Prestige { get; set; }
        public int? Status { get; set; }
        public string? PlayerLogoUrl { get; set; }
    }

    public class DiplomacyPayload
    {
        public string ServerName { get; set; } = "";
        /// <summary>
        /// "Unknown" is the value left in place when the JSON has no AllianceName; DiplomacyRecord
        /// uses the same default.
        /// </summary>
        public string AllianceName { get; set; } = "Unknown";
        public List<DiplomacyRecord> Relations { get; set; } = new List<DiplomacyRecord>();
    }

    public class DiplomacyRecord
    {
        public string Relation { get; set; } = "";
        public string AllianceName { get; set; } = "Unknown";
        public string Alliance { get; set; } = "";
    }

    public class ReportPayload
    {
        public string Server { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>
        /// RawLog carries the report as unparsed text.
        /// </summary>
        public string RawLog { get; set; } = "";
    }
    
    public class CommandSubmitPayload
    {
        public string? neatokey { get; set; }
        public string? Server { get; set; }
        public string? TargetScope { get; set; }
        public string? Action { get; set; }
        /// <summary>
        /// Payload is a plain string, so any structured content travels as text inside it.
        /// </summary>
        public string? Payload { get; set; }
    }
    
    /// <summary>
    /// Used for bool? properties whose JSON may hold true/false literals, numbers or strings.
    /// </summary>
    public class FlexibleBoolConverter : JsonConverter<bool?>
    {
        public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.True) return true;
            if (reader.TokenType == JsonTokenType.False) return false;
            // Any nonzero integer is true, e.g. 2 gives true and 0 gives false; a fractional
            // number or one outside the Int32 range makes GetInt32 throw.
            if (reader.TokenType == JsonTokenType.Number) return reader.GetInt32() != 0;
            if (reader.TokenType == JsonTokenType.String)
            {
                // Lowercasing lets "TRUE" and "True" match; a null string stays null through the
                // ?. and falls through to the null result.
                string? s = reader.GetString()?.ToLower();
                if (s == "true" || s == "1") return true;
                if (s == "false" || s == "0") return false;
            }
            // Every other token or string, such as "yes" or "", yields null.
            return null;
        }

        public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
        {
            // Always writes a JSON true/false literal or null, never 1/0 or a string, so a round
            // trip normalizes every accepted form to a literal.
            if (value.HasValue) writer.WriteBooleanValue(value.Value);
            else writer.WriteNullValue();
        }
    }
}
