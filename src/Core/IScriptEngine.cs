namespace brimeVel.Client.Core;

/// <summary>
/// A scripting engine beside the TinTin language, registered with
/// <see cref="ScriptInterpreter.RegisterEngine"/> under its Name. Bodies whose engine is that name
/// are handed to it, and it is told of every event, GMCP packet and clicked link.
/// </summary>
public interface IScriptEngine
{
    string Name { get; }

    void Execute(string body);

    /// <summary>Runs a trigger or alias body; captures[0] is the whole match. triggerId is null for an alias.</summary>
    void ExecuteTrigger(string? triggerId, string body, string[] captures, string line, bool isPrompt);

    void OnEvent(string name, string[] args);

    void OnGmcpPacket(string package, string json);

    void OnLinkClicked(string linkId);
}
