/*
 * Immutable snapshot of import progress; Error defaults to null when omitted.
 */
namespace brimeVel.Client.Core.Database;

public record ImportProgress(int Page, int Imported, bool Done, string? Error = null);
