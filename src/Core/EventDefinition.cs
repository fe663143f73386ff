namespace brimeVel.Client.Core
{
    /// <summary>
    /// Positional record, so equality compares all four strings by value, not reference.
    /// </summary>
    public record EventDefinition(string Name, string Body, string Class, string HandlerId);
}
