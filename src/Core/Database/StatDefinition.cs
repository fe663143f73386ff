/*
 * One stat column: derived column name, display label, sort position and type name, defaulting to
 * INTEGER.
 */
namespace brimeVel.Client.Core.Database;

public class StatDefinition
{
    public long Id           { get; set; }
    public string ColumnName  { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int SortOrder      { get; set; }
    public string DataType    { get; set; } = "INTEGER";
}
