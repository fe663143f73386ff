/*
 * Plain mutable record of one map room with its text, grid position, display fields, flags and
 * exits; every property starts non-null, with strings defaulting to empty or "(unnamed)".
 */
using System.Collections.Generic;
namespace brimeVel.Client.Mapper;
public class MapRoom
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "(unnamed)";
    public string Description { get; set; } = "";
    public string Area { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public string Color { get; set; } = "";
    public string Vnum { get; set; } = "";
    public string Symbol { get; set; } = "";
    public List<string> Flags { get; set; } = new();
    /// <summary>
    /// Exit and Data keys compare case-insensitively, so "N" and "n" address the same exit.
    /// </summary>
    public Dictionary<string, MapExit> Exits { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Data { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);
}
