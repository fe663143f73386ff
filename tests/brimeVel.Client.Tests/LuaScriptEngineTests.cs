/*
 * Tests the Lua engine as a script language of the interpreter in Harness. Wired builds a
 * LuaScriptEngine on h.I and registers it there; each test then runs #lua commands through Execute
 * and checks what was shown, sent or stored. The tests cover echo, aliases and triggers with
 * captures, gag and line replacement, events in both directions, tickers, the gmcp table and error
 * reporting.
 */
using brimeVel.Client.Core.Lua;

namespace brimeVel.Client.Tests;

public class LuaScriptEngineTests
{
    private static (Harness, LuaScriptEngine) Wired()
    {
        var h = new Harness();
        var lua = new LuaScriptEngine(h.I);
        h.I.RegisterEngine(lua);
        return (h, lua);
    }

    [Fact]
    public void LuaCommandEchoes()
    {
        var (h, lua) = Wired();
        using var _ = lua;
        // Lua's + binds tighter than .., so "x" .. 1 + 1 is "x" .. 2, which gives "x2".
        h.I.Execute("#lua {echo(\"x\" .. 1 + 1)}");
        Assert.Equal(["x2"], h.TakeShown());
    }

    [Fact]
    public void LuaAliasAndActionsGetCapturesAndSendGagOrReplace()
    {
        var (h, lua) = Wired();
        using var _ = lua;
        // matches[1] is the whole match and matches[2] the first capture, so "k rat" sends "kill
        // rat".
        h.I.Execute("#lua {alias(\"k %1\", \"send('kill ' .. matches[2])\")}");
        // The four backslashes become two in the C# string and one in the Lua string, so the
        // pattern sees \w.
        h.I.Execute("#lua {trigger(\"^(\\\\w+) attacks you\", \"send('flee from ' .. matches[2]); replaceLine('** ' .. line .. ' **')\")}");
        h.I.Execute("#lua {trigger(\"^spam\", \"gag()\")}");

        h.I.ProcessInput("k rat");
        h.I.ProcessOutput("Orc attacks you");
        h.I.ProcessOutput("spam and eggs");

        // The gagged spam line shows nothing, and the attack line is shown only in its replaced
        // form.
        Assert.Equal(["kill rat", "flee from Orc"], h.TakeSent());
        Assert.Equal(["** Orc attacks you **"], h.TakeShown());
    }

    [Fact]
    public void LuaEventHandlerRunsOnItsEvent()
    {
        var (h, lua) = Wired();
        using var _ = lua;
        h.I.Execute("#lua {onEvent(\"RECEIVED INPUT\", function(name, text) echo(name .. \":\" .. text) end)}");
        // This raise comes before any handler exists. The #event defined right after it first
        // fires on the raise in the next command, together with the new Lua handler, which shows a
        // .. 2 as "a2".
        h.I.Execute("#lua {raiseEvent(\"MY EVENT\", \"a\", 2)};#event {MY EVENT} {#showme never}");
        h.I.Execute("#lua {onEvent(\"MY EVENT\", function(name, a, b) echo(a .. b) end); raiseEvent(\"MY EVENT\", \"a\", 2)}");
        // Typed input raises RECEIVED INPUT with the text as its argument.
        h.I.ProcessInput("look");

        var shown = h.TakeShown();
        Assert.Contains("a2", shown);
        Assert.Contains("never", shown);
        Assert.Contains("RECEIVED INPUT:look", shown);
    }

    [Fact]
    public async Task TickerCreatedFromLuaRunsAsLua()
    {
        var (h, lua) = Wired();
        using var _ = lua;
        // On the first tick n holds no number, so tonumber gives nil and the or makes it 0.
        h.I.Execute("#lua {ticker(\"t\", 0.05, \"setVar('n', (tonumber(getVar('n')) or 0) + 1)\")}");
        var until = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < until && !(int.TryParse(h.I.Variables.Get("n"), out int n) && n >= 2)) await Task.Delay(20);

        // A ticker made from Lua is marked with the Lua engine, so its body runs as Lua.
        Assert.Equal("Lua", h.I.GetTickers().Single().Engine);
        h.I.Execute("#lua {removeTicker(\"t\")}");
        Assert.True(int.Parse(h.I.Variables.Get("n")!) >= 2);
        Assert.Empty(h.I.GetTickers());
    }

    [Fact]
    public void GmcpPacketIsReadableFromLua()
    {
        var (h, lua) = Wired();
        using var _ = lua;
        h.I.HandleGmcpPacket("Char.Vitals", "{\"hp\":42,\"flags\":[\"a\",\"b\"],\"name\":\"Bob\"}");
        // The JSON array becomes a 1-based Lua table, so flags[2] is "b".
        h.I.Execute("#lua {local v = gmcp[\"Char.Vitals\"]; echo(v.name .. \" \" .. v.hp .. \" \" .. v.flags[2])}");
        Assert.Equal(["Bob 42 b"], h.TakeShown());
    }

    [Fact]
    public void LuaErrorIsReportedAndTheNextCommandRuns()
    {
        var (h, lua) = Wired();
        using var _ = lua;
        // The first #lua has a syntax error and is reported. The #send after it still runs, and
        // the error("boom") call is then reported as the second shown line.
        h.I.Execute("#lua {echo(}; #send {still here}; #lua {error(\"boom\")}");

        var shown = h.TakeShown();
        Assert.Equal(2, shown.Length);
        Assert.All(shown, s => Assert.StartsWith("\x1b[31m[Lua]", s));
        Assert.Contains("boom", shown[1]);
        Assert.Equal(["still here"], h.TakeSent());
    }
}
