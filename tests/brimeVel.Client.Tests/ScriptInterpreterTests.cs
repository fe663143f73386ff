/*
 * Drives ScriptInterpreter through its public entry points: Execute for script commands,
 * ProcessInput for typed lines, ProcessOutput for lines from the server, plus timers, events,
 * files and persistence. Harness subscribes to EchoToOutput and SendToMud, so every echoed or sent
 * line lands in a queue that the tests drain with TakeShown and TakeSent. Tests that rely on
 * timers poll with a five-second deadline instead of sleeping for a fixed time.
 */
using System.Collections.Concurrent;
using brimeVel.Client.Core;

namespace brimeVel.Client.Tests;

/// <summary>A ScriptInterpreter wired as SessionManager wires it: echoes shown, sends to the MUD.</summary>
internal sealed class Harness
{
    public readonly ScriptInterpreter I = new();
    /// <summary>
    /// The queues are concurrent because sends from timers can arrive while the test is polling
    /// them.
    /// </summary>
    public readonly ConcurrentQueue<string> Sent = new();
    public readonly ConcurrentQueue<string> Shown = new();

    public Harness()
    {
        I.EchoToOutput += Shown.Enqueue;
        I.SendToMud += Sent.Enqueue;
    }

    /// <summary>
    /// Takes a snapshot and then empties the queue, so each assertion sees only the lines produced
    /// since the previous Take.
    /// </summary>
    public string[] TakeSent() { var s = Sent.ToArray(); Sent.Clear(); return s; }
    public string[] TakeShown() { var s = Shown.ToArray(); Shown.Clear(); return s; }
}

public class ScriptInterpreterTests
{
    [Fact]
    public void InputGoesThroughPlainAndPatternAliases()
    {
        var h = new Harness();
        // Three aliases: "k" uses %1, "l" uses no argument, and the third is a pattern with %1 and
        // %2 inside the text.
        h.I.Execute("#alias {k} {kill %1};#alias {l} {look};#alias {give %1 to %2} {give %1 %2;smile %2}");

        h.I.ProcessInput("k orc");
        // An alias body with no %1 gets the extra words added after it, so "l north" becomes "look
        // north".
        h.I.ProcessInput("l north");
        // The pattern alias binds %1 to "sword" and %2 to "Bob", and the ';' in its body gives two
        // sends.
        h.I.ProcessInput("give sword to Bob");
        // Input that matches no alias is split on ';' and trimmed, giving "say hi" and "wave".
        h.I.ProcessInput("say hi; wave");

        Assert.Equal(["kill orc", "look north", "give sword Bob", "smile Bob", "say hi", "wave"], h.TakeSent());
        h.I.Execute("#unalias {k}");
        h.I.ProcessInput("k orc");
        // Once the alias is removed, the line goes out unchanged.
        Assert.Equal(["k orc"], h.TakeSent());
    }

    [Fact]
    public void ActionsGagsSubstitutesAndHighlightsChangeLines()
    {
        var h = new Harness();
        // The action captures %1 as "Bob" and %2 as "hello there", and the gag hides any line
        // ending in "spam".
        h.I.Execute("#action {%1 tells you '%2'} {#send {reply %1 got %2}};#gag {*spam}");
        h.I.Execute("#substitute {ugly} {pretty};#highlight {gold} {yellow}");
        // "*" matches "hits", so %1 is "orc". The "^" anchors to the start, so only the line that
        // begins with "You are hungry" sends "eat".
        h.I.Execute("#action {The %1 * you} {#send star %1};#action {^You are hungry} {eat}");

        h.I.ProcessOutput("Bob tells you 'hello there'");
        h.I.ProcessOutput("spam spam spam");
        h.I.ProcessOutput("an ugly sight");
        h.I.ProcessOutput("a pile of gold");
        h.I.ProcessOutput("The orc hits you");
        h.I.ProcessOutput("Now you are hungry");
        h.I.ProcessOutput("You are hungry");

        Assert.Equal(["reply Bob got hello there", "star orc", "eat"], h.TakeSent());
        var shown = h.TakeShown();
        // Seven lines go in and one is gagged, which leaves six shown.
        Assert.Equal(6, shown.Length);
        // The substitution changes only the matched word, so "an" stays as it is.
        Assert.Equal("an pretty sight", shown[1]);
        // The highlighted gold line carries an ANSI escape.
        Assert.Contains("\x1b[", shown[2]);
        Assert.DoesNotContain(shown, s => s.Contains("spam"));

        // Of triggers with one priority, the first added fires.
        var bells = new Harness();
        bells.I.Triggers.Add("gong", "#send gong");
        // Nineteen "bell" triggers all match the line, yet only one send comes out.
        for (int i = 1; i < 20; i++) bells.I.Triggers.Add("bell", $"#send bell{i}");
        bells.I.ProcessOutput("a bell rings");
        Assert.Equal(["bell1"], bells.TakeSent());

        // The trigger editor re-adds a trigger with the pattern it compiled to.
        h.I.Execute("#action {%1 waves at you.} {#send wave %1}");
        var waves = h.I.Triggers.GetAll().Single(t => t.PatternSource == "%1 waves at you.");
        h.I.Triggers.Remove(waves.Id);
        // The trigger is re-added with its compiled Pattern and priority 5, and it must still bind
        // %1.
        h.I.Triggers.Add(waves.PatternSource, waves.Pattern, waves.Action, waves.IsGag, 5.0, waves.Class, waves.SourceFile, waves.Engine);
        h.I.ProcessOutput("Ann waves at you.");
        Assert.Equal(["wave Ann"], h.TakeSent());
    }

    [Fact]
    public void VariablesNestedKeysAndMath()
    {
        var h = new Harness();
        // The math works out as 2 * (50 + 1) - 2 ^ 2 = 102 - 4 = 98, so "^" is a power here.
        h.I.Execute("#var {hp} {50};#var {stats[str]} {18};#var {k} {str};#math {x} {2 * ($hp + 1) - 2 ^ 2}");
        // $stats[$k] resolves k to "str" first and then gives 18. ${k} is the braced form, and an
        // unset variable stays as literal text.
        h.I.Execute("#showme {$hp $stats[$k] ${k} $x $unset}");

        Assert.Equal(["50 18 str 98 $unset"], h.TakeShown());
        Assert.Equal("98", h.I.Variables.Get("x"));
        h.I.Execute("#math {y} {1 / 0}");
        // Dividing by zero reports "#math error" and leaves y unset.
        Assert.Contains("#math error", h.TakeShown().Single());
        Assert.Null(h.I.Variables.Get("y"));
    }

    [Fact]
    public void ConditionsLoopsSwitchAndFunctions()
    {
        var h = new Harness();
        // "north == south" is false, so the following #else runs and sends "ne".
        h.I.Execute("#var {n} {3};#if {$n > 2} {#send big} {#send small};#if {north == south} {#send eq};#else {#send ne}");
        h.I.Execute("#loop {1} {3} {i} {#send l$i}");
        // The list is built from "apple;pear", and $fruit[%*] expands to every item in it.
        h.I.Execute("#list {fruit} {create} {apple;pear};#foreach {$fruit[%*]} {f} {#send $f}");
        // c counts up to 2, so the loop sends w1 and w2 and then stops.
        h.I.Execute("#var {c} {0};#while {$c < 2} {#math {c} {$c + 1};#send w$c}");
        // "p%*" matches "pear", so "P" is sent and #default does not run.
        h.I.Execute("#switch {pear} {#case {apple} {#send A};#case {p%*} {#send P};#default {#send D}}");
        // @add{2;3} binds %1=2 and %2=3, and #return puts 5 where the call was.
        h.I.Execute("#function {add} {#math {result} {%1 + %2};#return $result};#send {sum @add{2;3}}");
        // #continue skips the send for i=2, leaving c1 and c3.
        h.I.Execute("#loop {1} {3} {i} {#if {$i == 2} {#continue};#send c$i}");
        // A variable inside parentheses is still expanded before the comparison.
        h.I.Execute("#if {($n) > 2} {#send paren}");

        Assert.Equal(["big", "ne", "l1", "l2", "l3", "apple", "pear", "w1", "w2", "P", "sum 5", "c1", "c3", "paren"], h.TakeSent());

        // A #return outside a function halts its own block only.
        h.I.ProcessInput("#return;say halted");
        h.I.ProcessInput("say one;say two");
        // "say halted" never goes out, and the next input is handled normally.
        Assert.Equal(["say one", "say two"], h.TakeSent());
    }

    [Fact]
    public async Task DelayAndTickerFire()
    {
        var h = new Harness();
        h.I.Execute("#delay {0.05} {#send delayed};#ticker {tick} {#send tick} {0.05}");
        // The delay stays listed until it fires.
        Assert.Single(h.I.GetDelays());

        var until = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < until && !(h.Sent.Contains("delayed") && h.Sent.Count(s => s == "tick") >= 2))
            await Task.Delay(20);
        h.I.Execute("#unticker {tick}");

        Assert.Contains("delayed", h.Sent);
        Assert.True(h.Sent.Count(s => s == "tick") >= 2);
        // #unticker removes the ticker, and the delay that has fired no longer appears in the
        // list.
        Assert.Empty(h.I.GetTickers());
        Assert.Empty(h.I.GetDelays());
    }

    [Fact]
    public void EventsFireOnInputAndVariableUpdates()
    {
        var h = new Harness();
        // For RECEIVED INPUT, %0 is the whole line. For VARIABLE UPDATED, %1 is the new value and
        // %2 the old one, which is empty on the first set.
        h.I.Execute("#event {RECEIVED INPUT} {#showme {in:%0}};#event {VARIABLE UPDATED hp} {#showme {hp:%1 was %2}}");
        h.I.Execute("#event {gmcp.Core.Ping} {#showme pinged}");

        h.I.ProcessInput("look");
        h.I.Execute("#var {hp} {10};#var {hp} {9}");
        // A GMCP packet fires the event named "gmcp." plus its package, even with an empty
        // payload.
        h.I.HandleGmcpPacket("Core.Ping", "");

        Assert.Equal(["in:look", "hp:10 was ", "hp:9 was 10", "pinged"], h.TakeShown());
        // The input is still sent after its event has run.
        Assert.Equal(["look"], h.TakeSent());
    }

    [Fact]
    public async Task TimeEventRunsOnTheUiThread()
    {
        var h = new Harness();
        var posted = new ConcurrentQueue<Action>();
        // With UiPost set, time events are handed to this delegate instead of running, so nothing
        // is sent until the test invokes one.
        h.I.UiPost = posted.Enqueue;
        h.I.Execute("#event {1 SECOND} {#send tick}");

        var until = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < until && posted.IsEmpty) await Task.Delay(20);
        Assert.Empty(h.Sent);
        Assert.True(posted.TryDequeue(out var fire));
        fire();
        // Removing the event stops the one-second repeats.
        h.I.Execute("#unevent {1 SECOND}");
        Assert.Equal(["tick"], h.TakeSent());
    }

    [Fact]
    public void ClassesSaveLoadAndKill()
    {
        var h = new Harness();
        // The alias and variable created between open and close are tagged with class "combat".
        h.I.Execute("#class {combat} {open};#alias {ff} {flee};#var {target} {orc};#class {combat} {close}");
        // Save copies the class members, and kill then removes them, as the next two assertions
        // show.
        h.I.Execute("#class {combat} {save};#class {combat} {kill}");

        Assert.Empty(h.I.Aliases.GetAll());
        Assert.Null(h.I.Variables.Get("target"));

        // Loading restores the members together with their class tag.
        h.I.Execute("#class {combat} {load}");
        Assert.Equal("combat", h.I.Aliases.GetAll().Single().Class);
        Assert.Equal("combat", h.I.Variables.GetClass("target"));
        h.I.ProcessInput("ff");
        Assert.Equal(["flee"], h.TakeSent());
    }

    [Fact]
    public void FormatStringRegexAndLists()
    {
        var h = new Harness();
        h.I.Execute("#format {f} {%s has %d hp} {Bob} {42};#var {s} {Hello};#string {s} {upper} {u}");
        h.I.Execute("#regex {Bob hits you hard} {%1 hits you %2} {#var {r} {%1/%2}} {#var {r} {none}}");
        // Items are numbered from 1, so after "a;b" and the added "c", l[3] is "c" and the size is
        // 3.
        h.I.Execute("#list {l} {create} {a;b};#list {l} {add} {c};#list {l} {size} {n}");

        h.I.Execute("#format {b} {%3B %36Z 100%% %s} {12} {zz} {done}");
        // "12" read in base 3 is 1*3+2=5, "zz" read in base 36 is 35*36+35=1295, and "%%" gives a
        // single "%".
        Assert.Equal("5 1295 100% done", h.I.Variables.Get("b"));
        Assert.Equal("Bob has 42 hp", h.I.Variables.Get("f"));
        Assert.Equal("HELLO", h.I.Variables.Get("u"));
        Assert.Equal("Bob/hard", h.I.Variables.Get("r"));
        Assert.Equal("3", h.I.Variables.Get("n"));
        Assert.Equal("c", h.I.Variables.Get("l[3]"));

        // A start past the end or a negative length takes or removes nothing.
        h.I.Execute("#string {s} {get} {g} {9} {2};#string {s} {get} {n} {2} {-1};#string {s} {delete} {d} {9} {2}");
        // s is "Hello" (5 characters): starting at 9 or with length -1 gets nothing, and deleting
        // at 9 changes nothing.
        Assert.Equal(("", "", "Hello"), (h.I.Variables.Get("g"), h.I.Variables.Get("n"), h.I.Variables.Get("d")));
    }

    [Fact]
    public void WriteThenReadAScriptFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"brimevel-{Guid.NewGuid():N}.tin");
        var first = new Harness();
        first.I.Execute("#alias {k} {kill %1};#action {You are hungry} {#send eat bread};#var {home} {Town}");
        // The doubled braces in the interpolated string produce literal braces around the path.
        first.I.Execute($"#write {{{path}}}");

        var second = new Harness();
        // Reading runs the file's commands in a fresh interpreter and records the file in
        // LoadedScripts.
        second.I.Execute($"#read {{{path}}}");
        second.I.ProcessInput("k rat");
        second.I.ProcessOutput("You are hungry");

        Assert.Equal(["kill rat", "eat bread"], second.TakeSent());
        Assert.Equal("Town", second.I.Variables.Get("home"));
        Assert.Contains(second.I.LoadedScripts, s => s.FilePath == path);
    }

    [Fact]
    public void LogWritesShownLinesToAFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"brimevel-{Guid.NewGuid():N}.log");
        var h = new Harness();
        h.I.Execute($"#log {{{path}}}");
        h.I.ProcessOutput("\x1b[32mA green line\x1b[0m");
        h.I.Execute("#log {off}");

        // The log holds the line without its ANSI colour codes.
        Assert.Contains("A green line", File.ReadAllLines(path));

        // A profile with logging and timestamps on starts the log when it connects.
        h.I.StartLog(path, timestamp: true);
        h.I.ProcessOutput("A received line");
        h.I.Execute("#log {off}");
        // With timestamp on, each line starts with [hh:mm:ss].
        Assert.Matches(@"^\[\d\d:\d\d:\d\d\] A received line$", File.ReadAllLines(path)[^1]);
    }

    [Fact]
    public void GrepPagesMatchesFromTheNewest()
    {
        var h = new Harness();
        var buffer = new OutputBuffer();
        // #grep searches the raw text that this delegate returns from the buffer.
        h.I.GetScrollback = n => buffer.GetLines(n).Select(l => l.RawText);
        for (int i = 1; i <= 200; i++) buffer.AddLine(new OutputLine { RawText = i % 2 == 0 ? $"hit {i}" : $"miss {i}" });

        h.I.Execute("#grep {hit};#grep {2} {hit}");
        var shown = h.TakeShown();
        Assert.Equal(80, shown.Length);
        // Pages hold 40 matches and page 1 is the newest: hits 122 to 200, oldest first. Page 2
        // continues from hit 42 to hit 120.
        Assert.Equal(("hit 122", "hit 200", "hit 42"), (shown[0], shown[39], shown[40]));
    }

    [Fact]
    public void ShowmeSendAndIgnore()
    {
        var h = new Harness();
        h.I.Execute("#alias {n} {north};#action {rat} {#send kill rat}");
        h.I.Execute("#send {n};#showme {<fgc>plain}");
        // #send skips alias expansion, so "n" goes out as it is.
        Assert.Equal(["n"], h.TakeSent());
        // <fgc> becomes an escape sequence ending in 'm', and the plain text follows it.
        Assert.Equal("plain", h.TakeShown().Single().Split('m').Last());

        h.I.Execute("#ignore {actions} {on}");
        h.I.ProcessOutput("a rat");
        h.I.Execute("#ignore {aliases} {on}");
        h.I.ProcessInput("n");
        // With actions ignored, the rat line sent nothing, and with aliases ignored, "n" goes out
        // unexpanded.
        Assert.Equal(["n"], h.TakeSent());
        h.I.Execute("#ignore {actions} {off}");
        h.I.ProcessOutput("a rat");
        Assert.Equal(["kill rat"], h.TakeSent());
    }

    [Fact]
    public void PathRecordsMovesThenRunsAndWalksBack()
    {
        var h = new Harness();
        h.I.Execute("#event {END OF RUN} {#showme done}");
        // Only the moves n and e are recorded, since "say hi" is not a move and the last e comes
        // after the stop.
        h.I.Execute("#path create;n;e;say hi;#path stop;e");
        h.TakeSent();

        h.I.Execute("#path insert {e} {w};#path zip;#path delete");
        // With the inserted step the zipped form reads "n2e". The delete then leaves n;e, as the
        // save shows.
        Assert.Equal("[Path] n2e", h.TakeShown().Last());
        h.I.Execute("#path save {way};#path run");
        Assert.Equal(["n", "e"], h.TakeSent());
        Assert.Equal("n;e", h.I.Variables.Get("way"));
        Assert.Contains("done", h.TakeShown());

        h.I.Execute("#path walk backward;#path walk backward;#path walk backward");
        // Walking back from the end sends the reverse of each step, w and then s, and the third
        // step reports the start.
        Assert.Equal(["w", "s"], h.TakeSent());
        Assert.Contains("[Path] At the start of the path.", h.TakeShown());
    }

    [Fact]
    public void MacrosAreSetFiredAndDisabled()
    {
        var h = new Harness();
        h.I.Execute("#macro {f1} {#send cast heal}");
        Assert.True(h.I.FireMacro("f1"));
        h.I.SetMacroEnabled("f1", false);
        // FireMacro returns false for a disabled macro and sends nothing.
        Assert.False(h.I.FireMacro("f1"));
        Assert.Equal(["cast heal"], h.TakeSent());
        Assert.Equal("#send cast heal", h.I.GetMacros().Single().Body);

        // A key given as the escape sequence a terminal sends is kept under the key's name.
        h.I.Execute("#macro {\\e[1;5A} {#send north};#macro {\\eOP} {#send help}");
        Assert.True(h.I.FireMacro("ctrl+up"));
        Assert.True(h.I.FireMacro("f1"));
        // "\e[1;5A" is stored as ctrl+up and "\eOP" as f1, replacing the earlier f1 macro.
        Assert.Equal(["north", "help"], h.TakeSent());
    }

    [Fact]
    public async Task ProfileDataIsSavedAndAppliedBack()
    {
        var id = Guid.NewGuid();
        var h = new Harness();
        h.I.Execute("#alias {k} {kill %1};#action {%1 arrives.} {#send greet %1};#var {home} {Town}");
        h.I.Execute("#macro {f2} {#send flee};#event {RECEIVED INPUT} {#showme typed}");
        // A regular-expression trigger where the group (\w+) becomes %1.
        h.I.Triggers.Add("^You (\\w+) the rat", "#send got %1", engine: "TinTin");
        h.I.Execute("#ticker {tk} {#var {ticked} {yes}} {0.3}");
        ProfileDataService.Save(id, h.I);
        h.I.Execute("#unticker {tk}");

        // Applied twice, as a reconnect in the same tab does.
        var again = new Harness();
        // Applying the same data a second time must not duplicate anything.
        ProfileDataService.Apply(ProfileDataService.Load(id), again.I);
        ProfileDataService.Apply(ProfileDataService.Load(id), again.I);
        again.I.ProcessInput("k orc");
        again.I.ProcessOutput("Bob arrives.");
        again.I.ProcessOutput("You hit the rat");
        again.I.FireMacro("f2");

        Assert.Equal(["kill orc", "greet Bob", "got hit", "flee"], again.TakeSent());
        Assert.Equal("Town", again.I.Variables.Get("home"));
        Assert.Single(again.TakeShown(), "typed");
        // Two triggers and one event show that the second apply replaced entries instead of adding
        // them.
        Assert.Equal(2, again.I.Triggers.GetAll().Count);
        Assert.Single(again.I.GetEvents());

        var until = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < until && again.I.Variables.Get("ticked") is null) await Task.Delay(20);
        Assert.Equal("yes", again.I.Variables.Get("ticked"));
        // The ticker interval is restored as 0.3 seconds.
        Assert.Equal(0.3, again.I.GetTickers().Single().Seconds);
        again.I.Execute("#unticker {tk}");

        // A damaged file loads as empty data and is kept aside before a save replaces it.
        File.WriteAllText(ProfileDataService.GetPath(id), "{\"Aliases\": [");
        Assert.Empty(ProfileDataService.Load(id).Aliases);
        ProfileDataService.Save(id, new Harness().I);
        Assert.Equal("{\"Aliases\": [", File.ReadAllText(ProfileDataService.GetPath(id) + ".bak"));
    }

    [Fact]
    public void MissingArgumentsWarnAndUnknownCommandsRaiseAnEvent()
    {
        var h = new Harness();
        h.I.Execute("#event {UNKNOWN COMMAND} {#showme {caught %0}}");
        // With no arguments, #alias and #variable list their entries, each starting with two
        // spaces.
        h.I.Execute("#alias {k} {kill};#var {hp} {5};#alias;#variable;#math {x};#frobnicate {a} {b}");
        h.I.Execute("#ticker {t} {#send x} {1,5};#showme {unclosed; still \\; here");

        var shown = h.TakeShown();
        Assert.Contains("  #alias {k} {kill}", shown);
        Assert.Contains("  #variable {hp} {5}", shown);
        Assert.Contains("[Script] #math requires {varname} {expression}", shown);
        // The unknown command reaches the UNKNOWN COMMAND event with the whole line in %0.
        Assert.Contains("caught #frobnicate {a} {b}", shown);
        Assert.Contains("[Script] #ticker seconds must be a positive number", shown);
        // An unclosed brace takes the rest of the line, so ';' does not split it, and "\;" becomes
        // a plain ';'.
        Assert.Equal("unclosed; still ; here", shown[^1]);
        // Nothing is sent, because "1,5" is rejected as a number of seconds.
        Assert.Empty(h.TakeSent());
    }
}
