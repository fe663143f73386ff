namespace brimeVel.Client.Core;

/// <summary>Arguments describing a variable whose value changed.</summary>
public record VariableChangedEventArgs(string Name, string OldValue, string NewValue);
