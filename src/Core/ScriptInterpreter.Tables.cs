/*
 * Holds the interpreter's fixed lookup data as static readonly fields, built once per type and
 * shared by every ScriptInterpreter instance. The data comes in three kinds: lists of known
 * command names and event descriptions, a help table of (Topic, Body, See) tuples, and
 * case-insensitive sets of movement directions and map keywords. The rest are compiled regular
 * expressions: ANSI escape stripping, math function calls and dice notation, TinTin++ color tags,
 * list counts (&name), indirection (*name[key]) and @function{ calls. The help bodies are written
 * in the same color-tag syntax that the color regexes match, for example <fyc>, <frc> and <088>.
 * None of these fields is changed after initialization, so no call order is required.
 */
using System.Text.RegularExpressions;



namespace brimeVel.Client.Core;



/// <summary>

/// Interprets TinTin++ script commands through a specific session.

/// </summary>

public sealed partial class ScriptInterpreter

{

    // Known TinTin++ commands (without the # prefix) for UnknownCommand detection and completions

    private static readonly string[] _knownCommands =

    [

        "alias", "unalias", "action", "trigger", "gag", "untrigger", "unaction",

        "variable", "var", "unvariable", "unvar", "local", "unlocal", "math",

        "function", "unfunction", "return", "event", "unevent", "echo", "showme",

        "send", "nop", "if", "else", "elseif", "switch", "loop", "foreach", "while",

        "break", "continue", "read", "delay", "undelay", "ticker", "unticker",

        "kill", "highlight", "unhighlight", "substitute", "unsubstitute", "bell",

        "zap", "cr", "time", "write", "log", "nolog", "speedwalk",

        "system", "run", "config", "info", "prompt", "class", "format",

        "regex", "line", "replace", "list", "listcreate", "listdelete", "listadd",

        "listremove", "listget", "listsize", "listset", "listcopy", "listinsert",

        "listfind", "listsort", "string", "macro", "unmacro", "keypad", "grep",

        "split", "unsplit", "scan", "session", "textin", "killall",

        "gmcp", "map", "path", "unpathdir", "dictionary", "parse", "screen",

        "buffer", "draw", "help", "commands", "lua"

    ];



    // Known event names with their argument descriptions

    private static readonly string[] _knownEvents =

    [

        "SESSION CONNECTED      — %0 name  %1 host  %2 ip  %3 port  %4 file",

        "SESSION DISCONNECTED   — %0 name  %1 host  %2 ip  %3 port",

        "RECEIVED LINE          — %0 raw  %1 plain",

        "RECEIVED OUTPUT        — %0 raw  %1 plain",

        "RECEIVED PROMPT        — %0 raw  %1 plain",

        "PROCESSED LINE         — %0 raw  %1 plain  %2 prompt(0|1)",

        "RECEIVED INPUT         — %0 raw",

        "CLASS ACTIVATED        — %0 name",

        "CLASS DEACTIVATED      — %0 name",

        "CLASS CREATED          — %0 name",

        "CLASS DESTROYED        — %0 name",

        "UNKNOWN COMMAND        — %0 raw",

        "READ FILE              — %0 filename",

        "IAC SB GMCP            — %0 module  %1 data  %2 plain",

        "IAC SB MSDP            — %0 variable  %1 data  %2 plain",

        "VARIABLE UPDATED {var} — %0 name  %1 new value  %2 path",

        "SCAN CSV HEADER        — %0 raw line  %1..%9 fields (first row)",

        "SCAN CSV LINE          — %0 raw line  %1..%9 fields",

        "SCAN TSV HEADER        — %0 raw line  %1..%9 fields (first row)",

        "SCAN TSV LINE          — %0 raw line  %1..%9 fields",

    ];



    // Matches cron-like time event names: "1 SECOND", "30 MINUTES", "2 HOURS"

    private static readonly Regex _timeEventRx =

        new(@"^(\d+)\s+(SECOND|SECONDS|MINUTE|MINUTES|HOUR|HOURS)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);



    // Matches iteration syntax: $name[%*] or *name[%*]

    // Groups: 0=full match, 1=base name

    private static readonly Regex ListIterRx =

        new(@"^[\$\*]((?:[A-Za-z_]\w*)(?:\[[^\]]*\])*)\[%\*\]$", RegexOptions.Compiled);

    // ---- Static help topic table ----

    private static readonly (string Topic, string Body, string See)[] _helpTable =

    [

        // Commands
        ("ACTION",
         "<fyc>Command<088>: #action {<frc>pattern<088>} {<frc>commands<088>} {<frc>priority<088>}\n\n" +
         "  Fires <frc>commands<088> whenever a line of MUD output matches <frc>pattern<088>.\n" +
         "  Capture groups %1–%99 are filled from the pattern match and are\n" +
         "  available in the command string.\n\n" +
         "  Bare #action lists all defined actions.\n" +
         "  <frc>Priority<088> (default 5) — lower numbers fire first.\n\n" +
         "<fyc>Example<088>: #action {%1 tells you '%2'} {#showme [Tell from %1: %2]}",
         "GAG TRIGGER SUBSTITUTE HIGHLIGHT"),



        ("ALIAS",

         "<fyc>Command<088>: #alias {<frc>name<088>} {<frc>commands<088>}\n\n" +

         "  Defines a shorthand command. When <frc>name<088> is typed, <frc>commands<088>\n" +

         "  are executed. Arguments after the alias name are available as %1–%9\n" +

         "  and %0 holds the full argument string.\n\n" +

         "  Bare #alias lists all defined aliases.\n\n" +

         "<fyc>Example<088>: #alias {k} {kill %1}",

         "UNALIAS CLASS"),



        ("ALL",

         "<fyc>Command<088>: #all {<frc>commands<088>}\n\n" +

         "  Sends <frc>commands<088> to all active sessions.\n" +

         "  In brimeVel single-session mode this is equivalent to sending normally.",

         "SESSION"),



        ("BELL",

         "<fyc>Command<088>: #bell\n\n" +

         "  Produces an audible alert (system bell).",

         ""),



        ("SOUND",

         "<fyc>Command<088>: #sound {<frc>path<088>}\n\n" +

         "  Plays a local audio file (wav/mp3/wma) as a trigger action. Paths resolve\n" +

         "  relative to the current script's directory, same as #read/#write.\n\n" +

         "<fyc>Example<088>: #action {You have been hit} {#sound {sounds/hit.wav}}",

         "BELL"),



        ("BREAK",

         "<fyc>Command<088>: #break\n\n" +

         "  Exits the innermost #while, #foreach, or #loop block immediately.",

         "CONTINUE WHILE FOREACH LOOP"),



        ("BUFFER",

         "<fyc>Command<088>: #buffer {<frc>subcommand<088>} {<frc>args<088>}\n\n" +

         "  Manages the output scroll-back buffer.\n\n" +

         "  Subcommands: clear, end, find, get, home, info, jump, lines,\n" +

         "               lock, read, set, up, down, write.\n\n" +

         "<fyc>Example<088>: #buffer clear",

         "SCAN LOG"),



        ("BUTTON",

         "<fyc>Command<088>: #button {<frc>name<088>} {<frc>commands<088>}\n\n" +

         "  Adds a button to the toolbar that executes <frc>commands<088> when clicked.\n" +

         "  Bare #button lists all defined buttons.\n\n" +

         "<fyc>Example<088>: #button {Heal} {cast heal self}",

         "UNBUTTON CLASS"),



        ("CASE",

         "<fyc>Command<088>: #case {<frc>value<088>} {<frc>commands<088>}\n\n" +

         "  Used inside #switch blocks. Executes <frc>commands<088> when the switch\n" +

         "  expression equals <frc>value<088>.",

         "SWITCH DEFAULT"),



        ("CAT",

         "<fyc>Command<088>: #cat {<frc>variable<088>} {<frc>string<088>}\n\n" +

         "  Appends <frc>string<088> to the existing value of <frc>variable<088>.",

         "VARIABLE FORMAT STRING"),



        ("CLASS",

         "<fyc>Command<088>: #class {<frc>name<088>} {<frc>operation<088>} {<frc>arg<088>}\n\n" +

         "  Groups scripting objects under a named class for bulk management.\n\n" +

         "  Operations:\n" +

         "    open   — all new objects go into this class\n" +

         "    close  — stop assigning to this class\n" +

         "    kill   — destroy class and all its objects\n" +

         "    clear  — same as kill\n" +

         "    list   — show class contents\n" +

         "    size {var} — store member count in var\n" +

         "    read {file} — load file into this class\n" +

         "    write {file} — save class to file\n" +

         "    save   — snapshot class to memory\n" +

         "    load   — restore class from memory snapshot\n" +

         "    assign {cmd} — run cmd with class active\n\n" +

         "  Bare #class lists all defined class names.",

         "ALIAS ACTION VARIABLE FUNCTION TICKER EVENT"),



        ("COMMANDS",

         "<fyc>Command<088>: #commands\n\n" +

         "  Lists all available script commands.",

         "HELP INFO"),



        ("CONFIG",

         "<fyc>Command<088>: #config {<frc>option<088>} {<frc>value<088>}\n\n" +

         "  Gets or sets client configuration options.\n\n" +

         "  Options: speedwalk, verbose, repeatenter, commandecho, verbatimchar,\n" +

         "           randomseed  (and many terminal options as no-ops).\n\n" +

         "  Bare #config shows all current settings.\n\n" +

         "<fyc>Example<088>: #config speedwalk on",

         "SPEEDWALK"),



        ("CONTINUE",

         "<fyc>Command<088>: #continue\n\n" +

         "  Skips the rest of the current iteration in a #while, #foreach, or\n" +

         "  #loop block and moves to the next iteration.",

         "BREAK WHILE FOREACH LOOP"),



        ("CR",

         "<fyc>Command<088>: #cr\n\n" +

         "  Sends an empty line (carriage return) to the MUD.",

         "SEND"),



        ("DEBUG",
         "<fyc>Command<088>: #debug {<frc>on|off|toggle<088>}\n\n" +
         "  Toggles debug mode, which echoes each script command as it executes.\n" +
         "  Useful for tracing script execution.",
         "INFO"),



        ("DEFAULT",

         "<fyc>Command<088>: #default {<frc>commands<088>}\n\n" +

         "  Used as the fallthrough case in a #switch block.",

         "SWITCH CASE"),



        ("DELAY",

         "<fyc>Command<088>: #delay {<frc>name<088>} {<frc>seconds<088>} {<frc>commands<088>}\n" +

         "           #delay {<frc>seconds<088>} {<frc>commands<088>}\n\n" +

         "  Executes <frc>commands<088> after <frc>seconds<088> (fractional allowed).\n" +

         "  Named delays can be cancelled with #undelay.\n\n" +

         "<fyc>Example<088>: #delay {heal_tick} {2.5} {cast heal self}",

         "TICKER EVENT"),



        ("ECHO",

         "<fyc>Command<088>: #echo {<frc>format<088>} {<frc>args...<088>}\n\n" +

         "  Displays text locally (not sent to MUD). Supports #format specifiers\n" +

         "  when arguments are provided, and TinTin++ color tags (<fyc><frc>example<088><088>).\n\n" +

         "<fyc>Example<088>: #echo {<fyc>HP: %1/%2<088>} {$hp} {$maxhp}",

         "SHOWME FORMAT COLORS"),



        ("ELSE",

         "<fyc>Statement<088>: #else {<frc>commands<088>}\n\n" +

         "  Executes <frc>commands<088> when a preceding #if or #elseif was false.",

         "IF ELSEIF"),



        ("ELSEIF",

         "<fyc>Statement<088>: #elseif {<frc>condition<088>} {<frc>commands<088>}\n\n" +

         "  Evaluates <frc>condition<088> when a preceding #if was false. Supports\n" +

         "  the same operators as #if.",

         "IF ELSE"),



        ("END",

         "<fyc>Command<088>: #end\n\n" +

         "  Disconnects from the MUD and closes the session. Also: #zap.",

         "ZAP SESSION"),



        ("EVENT",

         "<fyc>Command<088>: #event {<frc>name<088>} {<frc>commands<088>}\n\n" +

         "  Registers a handler that fires when the named system event occurs.\n\n" +

         "  Common events: CONNECTED, DISCONNECTED, GMCP <module>, MAP ENTER ROOM,\n" +

         "  END OF PATH, CLASS ACTIVATED, CLASS DEACTIVATED, CATCH TELL, etc.\n\n" +

         "<fyc>Example<088>: #event {CONNECTED} {#read login.tin}",

         "DELAY TICKER CLASS"),



        ("FOREACH",

         "<fyc>Statement<088>: #foreach {<frc>list<088>} {<frc>var<088>} {<frc>commands<088>}\n\n" +

         "  Iterates over each semicolon-separated item in <frc>list<088>, assigning\n" +

         "  each to <frc>var<088> before executing <frc>commands<088>.\n\n" +

         "<fyc>Example<088>: #foreach {sword;axe;dagger} {item} {wield $item}",

         "LOOP WHILE BREAK CONTINUE"),



        ("FORMAT",

         "<fyc>Command<088>: #format {<frc>variable<088>} {<frc>format-string<088>} {<frc>args...<088>}\n\n" +

         "  Writes a formatted string into <frc>variable<088>. Format specifiers:\n" +

         "    %s string   %d integer  %f float    %c char     %l lowercase\n" +

         "    %u uppercase %p proper  %r reverse  %b base-N   %z from base-N\n" +

         "    %B base-N(bg) %Z from base-N(bg)   %m time     %t timestamp\n" +

         "    %n word-count  %w word-N  %x hex    %C cols  %R rows  %H hash\n\n" +

         "<fyc>Example<088>: #format {msg} {HP: %d/%d} {$hp} {$maxhp}",

         "VARIABLE MATH STRING"),



        ("FUNCTION",

         "<fyc>Command<088>: #function {<frc>name<088>} {<frc>body<088>}\n\n" +

         "  Defines a callable function. Call it as @name{arg1;arg2}.\n" +

         "  Arguments are $1–$9, $0 = all args. Use #return to pass a value back.\n\n" +

         "<fyc>Example<088>: #function {max} {#if {$1 > $2} {#return $1} {#return $2}}",

         "RETURN VARIABLE CLASS"),



        ("GAG",

         "<fyc>Command<088>: #gag {<frc>pattern<088>}\n\n" +

         "  Suppresses any output line that matches <frc>pattern<088>.\n" +

         "  Bare #gag lists all defined gags.\n\n" +

         "<fyc>Example<088>: #gag {You feel hungry.}",

         "ACTION SUBSTITUTE"),



        ("GMCP",

         "<fyc>Command<088>: #gmcp {<frc>package<088>} {<frc>data<088>}\n\n" +

         "  Sends a GMCP message to the MUD server.\n" +

         "  GMCP events fire as #event {GMCP <package>} when the server sends data.\n\n" +

         "<fyc>Example<088>: #gmcp {Core.Hello} {{\"client\":\"brimeVel\"}}",

         "EVENT"),



        ("GREP",

         "<fyc>Command<088>: #grep {<frc>pattern<088>} {<frc>variable<088>}\n\n" +

         "  Searches the scroll-back buffer for lines matching <frc>pattern<088>\n" +

         "  and stores the results in <frc>variable<088>.",

         "SCAN BUFFER"),



        ("HIGHLIGHT",

         "<fyc>Command<088>: #highlight {<frc>pattern<088>} {<frc>color<088>}\n\n" +

         "  Colorizes text in output lines that match <frc>pattern<088>.\n" +

         "  Color can be a name (red, bold azure, light violet, on blue), a\n" +

         "  TinTin++ tag (<frc>, <bold>), or a 256-color number (<25>).\n\n" +

         "  Bare #highlight lists all highlights.\n\n" +

         "<fyc>Example<088>: #highlight {critical hit} {bold red}",

         "UNHIGHLIGHT SUBSTITUTE COLORS"),



        ("IF",

         "<fyc>Statement<088>: #if {<frc>condition<088>} {<frc>then<088>} {<frc>else<088>}\n\n" +

         "  Evaluates <frc>condition<088> and branches. Supports: == != < > <= >= &&\n" +

         "  || ! and string comparisons. The else block is optional.\n\n" +

         "<fyc>Example<088>: #if {$hp < 100} {#echo LOW HP} {#echo OK}",

         "ELSEIF ELSE MATH"),



        ("IGNORE",

         "<fyc>Command<088>: #ignore {<frc>on|off<088>}\n\n" +

         "  When on, all action/gag triggers are suspended without being removed.",

         "ACTION GAG"),



        ("INFO",

         "<fyc>Command<088>: #info\n\n" +

         "  Shows session statistics: counts of aliases, actions, gags, variables,\n" +

         "  functions, events, highlights, substitutes, macros, tickers, delays,\n" +

         "  classes, and map rooms.",

         "DEBUG CLASS"),



        ("KILL",

         "<fyc>Command<088>: #kill {<frc>type<088>}\n\n" +

         "  Removes all objects of a given type from the session.\n\n" +

         "  Types: action, alias, delay, event, function, gag, highlight,\n" +

         "         macro, substitute, ticker, variable.\n\n" +

         "  #killall removes everything.",

         "CLASS"),



        ("LINE",

         "<fyc>Command<088>: #line {<frc>option<088>} {<frc>commands<088>}\n\n" +

         "  Modifies how the next command is executed.\n\n" +

         "  Options: quiet, logonly, ignore, local, strip, verbose, msdp,\n" +

         "           multishot, oneshot, capture, regex.",

         "ACTION CONFIG"),



        ("LIST",

         "<fyc>Command<088>: #list {<frc>subcommand<088>} {<frc>args<088>}\n\n" +

         "  Variable-length ordered list operations.\n\n" +

         "  Subcommands: create, delete, add, remove, get, set, size, copy,\n" +

         "               insert, find, sort.\n\n" +

         "<fyc>Example<088>: #listcreate mylist\n" +

         "           #listadd mylist {apple}\n" +

         "           #listget mylist {1} {result}",

         "VARIABLE FOREACH"),



        ("LOCAL",

         "<fyc>Command<088>: #local {<frc>name<088>} {<frc>value<088>}\n\n" +

         "  Declares a variable scoped to the current function call frame.\n" +

         "  Local variables shadow globals and are removed on function return.",

         "VARIABLE FUNCTION"),



        ("LOG",

         "<fyc>Command<088>: #log {<frc>file<088>}\n\n" +

         "  Appends all session output to <frc>file<088>.\n" +

         "  Subcommands: timestamp, notimestamp, info, make, remove, move,\n" +

         "               overwrite, append, off.\n\n" +

         "<fyc>Example<088>: #log {logs/session.txt}",

         "BUFFER WRITE"),



        ("LOOP",

         "<fyc>Statement<088>: #loop {<frc>start<088>} {<frc>end<088>} {<frc>var<088>} {<frc>commands<088>}\n\n" +

         "  Numeric loop: assigns <frc>var<088> to each integer from <frc>start<088> to\n" +

         "  <frc>end<088> (inclusive), executing <frc>commands<088> each iteration.\n\n" +

         "<fyc>Example<088>: #loop {1} {5} {i} {#echo Iteration $i}",

         "FOREACH WHILE BREAK CONTINUE"),



        ("MACRO",

         "<fyc>Command<088>: #macro {<frc>key<088>} {<frc>commands<088>}\n\n" +

         "  Binds <frc>commands<088> to a keyboard key or key combination.\n" +

         "  Use key names like F1, CTRL_A, ALT_X, etc.\n\n" +

         "  Bare #macro lists all macros.\n\n" +

         "<fyc>Example<088>: #macro {F1} {cast recall}",

         ""),



        ("MAP",

         "<fyc>Command<088>: #map {<frc>subcommand<088>} {<frc>args<088>}\n\n" +

         "  Integrated area mapper that tracks and displays rooms.\n\n" +

         "  Subcommands: create, destroy, get, set, flag, info,\n" +

         "    goto, find, run, walk, link, unlink, move, insert, delete,\n" +

         "    roomflag, roomcolor, roomsymbol, area, name, note, leave,\n" +

         "    entrance, sync, global, legend, resize, explore.\n\n" +

         "<fyc>Example<088>: #map create\n" +

         "           #map flag {nofollow}",

         "PATH EVENT"),



        ("MATH",

         "<fyc>Command<088>: #math {<frc>variable<088>} {<frc>expression<088>}\n\n" +

         "  Evaluates a numeric expression and stores the result.\n" +

         "  Operators: + - * / % ** (power) abs() ceil() floor() rand() sin()\n" +

         "             cos() sqrt() log() min() max() d (dice, e.g. 2d6).\n\n" +

         "<fyc>Example<088>: #math {total} {$base + $bonus * 2}",

         "FORMAT IF VARIABLE"),



        ("MESSAGE",

         "<fyc>Command<088>: #message {<frc>type<088>} {<frc>text<088>}\n\n" +

         "  Displays a system-formatted message locally.\n" +

         "  Types: all, action, alias, chat, class, config, debug, delay,\n" +

         "         error, event, format, function, gag, highlight, info, kill,\n" +

         "         line, list, log, map, math, parse, path, read, session,\n" +

         "         substitute, system, ticker, variable.",

         "ECHO SHOWME DEBUG"),



        ("NOP",

         "<fyc>Command<088>: #nop {<frc>text<088>}\n\n" +

         "  No operation — does nothing. Useful for comments in scripts.\n\n" +

         "<fyc>Example<088>: #nop this line does nothing",

         ""),



        ("PARSE",

         "<fyc>Command<088>: #parse {<frc>string<088>} {<frc>var<088>} {<frc>commands<088>}\n\n" +

         "  Iterates over each space-delimited word in <frc>string<088>, assigning\n" +

         "  each to <frc>var<088> before executing <frc>commands<088>.\n\n" +

         "<fyc>Example<088>: #parse {$inventory} {item} {#echo - $item}",

         "FOREACH STRING"),



        ("PATH",

         "<fyc>Command<088>: #path {<frc>subcommand<088>} {<frc>args<088>}\n\n" +

         "  Manages a movement path for automated walking.\n\n" +

         "  Subcommands: create, destroy, start, stop, run {delay}, walk {forward|\n" +

         "    backward}, insert {fwd} {bwd}, delete, swap, zip, save, load, get, show.\n\n" +

         "<fyc>Example<088>: #path run 0.05",

         "MAP"),



        ("READ",

         "<fyc>Command<088>: #read {<frc>filename<088>}\n\n" +

         "  Loads and executes a TinTin++ script file.\n" +

         "  Supports relative and absolute paths. The file is executed line by line\n" +

         "  in the current session context.\n\n" +

         "<fyc>Example<088>: #read scripts/combat.tin",

         "WRITE CLASS LOG"),



        ("REGEXP",

         "<fyc>Command<088>: #regexp {<frc>pattern<088>} {<frc>string<088>} {<frc>match-body<088>} {<frc>no-match-body<088>}\n\n" +

         "  Tests whether <frc>string<088> matches PCRE regex <frc>pattern<088>.\n" +

         "  Capture groups are stored in %1–%9. Executes the appropriate body.\n\n" +

         "<fyc>Example<088>: #regexp {^(\\d+) gold} {$line} {#echo found %1 gold}",

         "IF PCRE ACTION"),



        ("REPLACE",

         "<fyc>Command<088>: #replace {<frc>variable<088>} {<frc>old<088>} {<frc>new<088>}\n\n" +

         "  Replaces all occurrences of <frc>old<088> with <frc>new<088> in <frc>variable<088>.\n\n" +

         "<fyc>Example<088>: #replace {text} { } {_}",

         "STRING FORMAT"),



        ("RETURN",

         "<fyc>Command<088>: #return {<frc>value<088>}\n\n" +

         "  Returns <frc>value<088> from the current #function. The caller receives\n" +

         "  the return value as the expansion of @funcname{...}.",

         "FUNCTION"),



        ("SCAN",

         "<fyc>Command<088>: #scan {<frc>pattern<088>}\n\n" +

         "  Searches the scroll-back buffer and displays lines matching <frc>pattern<088>.",

         "BUFFER GREP"),



        ("SCRIPT",

         "<fyc>Command<088>: #script {<frc>variable<088>} {<frc>command<088>}\n\n" +

         "  Runs an OS shell command and captures its output into <frc>variable<088>.\n\n" +

         "<fyc>Example<088>: #script {result} {date /t}",

         "SYSTEM"),



        ("SEND",

         "<fyc>Command<088>: #send {<frc>text<088>}\n\n" +

         "  Sends <frc>text<088> directly to the MUD, bypassing alias expansion.\n\n" +

         "<fyc>Example<088>: #send {look}",

         "CR SYSTEM"),



        ("SESSION",

         "<fyc>Command<088>: #session\n\n" +

         "  With no arguments, shows this session's profile/host/port and lists\n" +

         "  the names of any other open session tabs.\n\n" +

         "<fyc>Command<088>: #session {<frc>name<088>}\n\n" +

         "  Switches focus to the open tab matching <frc>name<088>.\n\n" +

         "<fyc>Command<088>: #session {<frc>name<088>} {<frc>host<088>} {<frc>port<088>}\n\n" +

         "  Opens a new tab and connects it to <frc>host<088>:<frc>port<088> (not\n" +

         "  saved as a profile).",

         "INFO ALL"),



        ("SHOWME",

         "<fyc>Command<088>: #showme {<frc>text<088>}\n\n" +

         "  Displays text locally (not sent to MUD). Supports TinTin++ color\n" +

         "  tags: <frc>named<088> (<fyc><frd><088>), attribute (<fyc><bold><088>), numeric (<fyc><099><088>), cube (<fyc><abc><088>).\n\n" +

         "<fyc>Example<088>: #showme {<frc>Critical hit!<088>}",

         "ECHO COLORS FORMAT"),



        ("SPEEDWALK",

         "<fyc>Command<088>: #speedwalk {<frc>directions<088>}\n\n" +

         "  Sends a compact movement string as individual direction commands.\n" +

         "  Format: optional-count + direction letter (nseuwdNSEUWD).\n\n" +

         "  Also enabled via #config speedwalk on — then any input matching the\n" +

         "  speedwalk pattern is expanded automatically.\n\n" +

         "<fyc>Example<088>: #speedwalk {3n2es}  → north north north east east south",

         "PATH CONFIG"),



        ("SPLIT",

         "<fyc>Command<088>: #split {<frc>top-rows<088>} {<frc>bottom-rows<088>}\n\n" +

         "  Splits the output window into a scrolling top section and a fixed\n" +

         "  bottom section for status information. Use #unsplit to revert.",

         "SCREEN BUFFER"),



        ("STRING",

         "<fyc>Command<088>: #string {<frc>variable<088>} {<frc>operation<088>} {<frc>args<088>}\n\n" +

         "  String manipulation operations:\n" +

         "    lower, upper, proper — change case\n" +

         "    length {var}         — store string length\n" +

         "    trim                 — remove whitespace\n" +

         "    count {char} {var}   — count character occurrences\n" +

         "    find {sub} {var}     — find substring position\n" +

         "    left {n} {var}       — first n characters\n" +

         "    right {n} {var}      — last n characters\n" +

         "    mid {pos} {len} {var} — substring\n" +

         "    delete {pos} {len}   — remove characters\n" +

         "    insert {pos} {str}   — insert substring",

         "FORMAT REPLACE VARIABLE"),



        ("SUBSTITUTE",

         "<fyc>Command<088>: #substitute {<frc>pattern<088>} {<frc>replacement<088>}\n\n" +

         "  Rewrites MUD output lines matching <frc>pattern<088>. Use an empty\n" +

         "  replacement to gag the line. Capture groups %1–%99 available.\n\n" +

         "  Bare #substitute lists all defined substitutes.\n\n" +

         "<fyc>Example<088>: #substitute {%1 has arrived.} {<fgc>%1<088> has arrived.}",

         "GAG ACTION HIGHLIGHT"),



        ("SWITCH",

         "<fyc>Statement<088>: #switch {<frc>expression<088>} {<frc>#case ... #case ... #default ...<088>}\n\n" +

         "  Evaluates <frc>expression<088> and executes the matching #case block,\n" +

         "  or the #default block if none match.\n\n" +

         "<fyc>Example<088>: #switch {$dir} {#case {n} {#echo Going north}\n" +

         "                         #case {s} {#echo Going south}\n" +

         "                         #default  {#echo Unknown dir}}",

         "CASE DEFAULT IF"),



        ("SYSTEM",

         "<fyc>Command<088>: #system {<frc>command<088>}\n\n" +

         "  Executes an OS shell command. Output is not captured.\n" +

         "  Use #script to capture output into a variable.",

         "SCRIPT SEND"),



        ("TEXTIN",

         "<fyc>Command<088>: #textin {<frc>filename<088>}\n\n" +

         "  Reads a text file and sends each line to the MUD as if typed.\n\n" +

         "<fyc>Example<088>: #textin {macros/intro.txt}",

         "READ SEND"),



        ("TICKER",

         "<fyc>Command<088>: #ticker {<frc>name<088>} {<frc>commands<088>} {<frc>seconds<088>}\n\n" +

         "  Repeats <frc>commands<088> every <frc>seconds<088> seconds.\n" +

         "  Use #unticker to cancel by name.\n\n" +

         "<fyc>Example<088>: #ticker {hp_check} {cast sense life} {30}",

         "DELAY EVENT"),



        ("TIME",

         "<fyc>Command<088>: #time\n\n" +

         "  Displays the current system date and time.",

         ""),



        ("VARIABLE",
         "<fyc>Command<088>: #variable {<frc>name<088>} {<frc>value<088>}\n\n" +
         "  Sets variable <frc>name<088> to <frc>value<088>. Reference as $name or ${name}.\n" +
         "  Nested references: $name[key] for associative, $name[N] for indexed.\n\n" +
         "  Bare #variable lists all defined variables.\n\n" +
         "<fyc>Example<088>: #variable {hp} {100}",
         "LOCAL MATH FORMAT CLASS"),



        ("WHILE",

         "<fyc>Statement<088>: #while {<frc>condition<088>} {<frc>commands<088>}\n\n" +

         "  Repeatedly executes <frc>commands<088> as long as <frc>condition<088> is true.\n" +

         "  Use #break or #continue to control iteration.\n\n" +

         "<fyc>Example<088>: #while {$count > 0} {#math count {$count - 1};cast heal}",

         "FOREACH LOOP BREAK CONTINUE IF"),



        ("WRITE",

         "<fyc>Command<088>: #write {<frc>filename<088>}\n\n" +

         "  Saves all current session scripting objects (aliases, actions,\n" +

         "  variables, functions, etc.) to <frc>filename<088> as a loadable script.\n\n" +

         "<fyc>Example<088>: #write {saves/mysession.tin}",

         "READ CLASS LOG"),



        ("ZAP",

         "<fyc>Command<088>: #zap\n\n" +

         "  Disconnects from the MUD and closes the current session. Also: #end.",

         "END SESSION"),



        // Topics

        ("COLORS",

         "<fyc>Topic<088>: Color tags\n\n" +

         "  TinTin++ color syntax used in #showme, #echo, #highlight:\n\n" +

         "    <fXY>  named: f/b=fore/back, X=a(black) r g y b m c w, Y=d/c=dark/bright\n" +

         "    <bold> <dim> <italic> <underline> <blink> <reverse>  — attributes\n" +

         "    <reset>                           — reset all attributes\n" +

         "    <NNN>                             — 256-color foreground by index\n" +

         "    <NNN,BGG>                         — fg + bg 256-color\n" +

         "    <abc>  <ABC>                      — RGB cube (a-f=0-5), bg=uppercase\n\n" +

         "  Named colors: red green yellow blue magenta cyan white black\n" +

         "    azure jade lime ebony silver tan violet orange gray\n" +

         "    + 'light X' variants and 'on X' for background",

         "HIGHLIGHT SHOWME ECHO FORMAT"),



        ("PCRE",

         "<fyc>Topic<088>: Pattern matching\n\n" +

         "  Actions, gags, and substitutes use TinTin++ wildcard patterns:\n" +

         "    %1–%99  match and capture any text\n" +

         "    %d      match a single digit\n" +

         "    %w      match a word character\n" +

         "    %s      match whitespace\n" +

         "    *       match anything (not captured)\n\n" +

         "  For full PCRE regex, use #regexp or prefix patterns with ~\n" +

         "  (tilde) in #action to match ANSI color codes directly.",

         "ACTION GAG SUBSTITUTE REGEXP"),



        ("INTRODUCTION",

         "<fyc>Topic<088>: Introduction to brimeVel\n\n" +

         "  brimeVel is a TinTin++-compatible MUD client for Windows.\n\n" +

         "  Key concepts:\n" +

         "    $variable     — reference a variable value\n" +

         "    @function{}   — call a script function\n" +

         "    %1-%99        — trigger/alias capture groups\n" +

         "    #command      — execute a script command\n" +

         "    ;             — separate multiple commands\n\n" +

         "  Type #commands for a full command list.\n" +

         "  Type #help {command} for help on a specific command.",

         "COMMANDS VARIABLES ALIAS ACTION"),

    ];


    /// <summary>
    /// Matches one ANSI CSI escape sequence: the ESC character, '[', any run of digits and
    /// semicolons (which may be empty), and then a single ASCII letter as the final byte. For
    /// example, "\x1b[1;31m" and "\x1b[0m" match in full, and "\x1b[K" matches because the
    /// parameter run may be empty. A sequence such as "\x1b[?25h" does not match, because '?' is
    /// outside the parameter class. This is the same pattern as AnsiEscRx, so editing one does not
    /// change what the other matches.
    /// </summary>
    private static readonly Regex _ansiRx = new(
        @"\x1b\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);



    /// <summary>
    /// Holds the movement words as a whole-string set. It has ten short forms (n, s, e, w, ne, nw,
    /// se, sw, u, d) and their ten spelled-out forms, for twenty entries in all. OrdinalIgnoreCase
    /// makes "North", "NE" and "UP" count as members. A lookup tests the whole string only: "nort"
    /// and "go north" are not members, and surrounding spaces are not ignored. Adding a direction
    /// means adding each spelling that should be recognized, because no abbreviation matching is
    /// done.
    /// </summary>
    private static readonly HashSet<string> _moveDirs = new(StringComparer.OrdinalIgnoreCase)

    {

        "n","s","e","w","ne","nw","se","sw","u","d",

        "north","south","east","west","northeast","northwest",

        "southeast","southwest","up","down"

    };



    // Map flags that act as global setting bits (non-exclusive)

    private static readonly HashSet<string> _globalMapFlags = new(StringComparer.OrdinalIgnoreCase)

    {

        "asciigraphics","asciilength","asciivnums","autolink",

        "blockgraphics","direction","fast","mudfont","nofollow",

        "pancake","quiet","simplegraphics","static","symbolgraphics",

        "terrain","unicodegraphics","vtmap","vscroll","utf8","unicode"

    };



    // Valid field names for #map list

    private static readonly HashSet<string> _mapListFields = new(StringComparer.OrdinalIgnoreCase)

    {

        "roomname","roomdesc","roomarea","roomnote","roomid","roomvnum",

        "roomboth","roomterrain","roomflag","roomexits","variable","distance"

    };



    // Valid keywords for #map find

    private static readonly HashSet<string> _mapFindFields = new(StringComparer.OrdinalIgnoreCase)

    {

        "roomname","roomdesc","roomarea","roomnote","note","roomid","roomvnum"

    };



    // ---- Math function pattern evaluation -------------------------------------



    private static readonly Regex MathFuncRx = new(

        @"(?<fn>rand|abs|sqrt|pow|floor|ceil|round|sin|cos|tan|log|min|max|mod)\((?<args>[^()]*)\)",

        RegexOptions.IgnoreCase | RegexOptions.Compiled);



    /// <summary>
    /// Matches dice notation: one or more digits, a 'd' or 'D', then one or more digits. Group 1
    /// holds the digits before the letter and group 2 the digits after it. The pattern has no
    /// anchors or word boundaries, so it finds the first such run anywhere in the text. In "3d6+2"
    /// it matches "3d6", giving groups "3" and "6". Greedy digit runs make "12D20" give "12" and
    /// "20". In "1d2d3" the first match is "1d2", and scanning resumes after it. A bare "d6" does
    /// not match, because a digit is required before the letter.
    /// </summary>
    private static readonly Regex DiceRx = new(@"(\d+)[dD](\d+)", RegexOptions.Compiled);



    // ---- Color tag engine -------------------------------------------------



    private static readonly Regex _ttColorRx = new(@"<(\d{1,3})(?:,(\d{1,3})(?:,(\d{1,3}))?)?>", RegexOptions.Compiled);

    /// <summary>
    /// Matches only the literal tag "&lt;reset&gt;". IgnoreCase means "&lt;RESET&gt;" and
    /// "&lt;Reset&gt;" also match. No other color pattern here matches this text: the attribute
    /// pattern has no reset alternative, the numeric pattern requires digits, and the named and
    /// cube patterns require exactly three letters. So a reset tag is handled by this pattern
    /// alone.
    /// </summary>
    private static readonly Regex _ttResetRx = new(@"<reset>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches the three-letter named color tag, and it is case-sensitive. Group 1 is 'f' or 'b'
    /// (foreground or background, per the COLORS help text), group 2 is one of a, r, g, y, b, m, c,
    /// w, and group 3 is 'd' or 'c' (dark or bright). For example, "&lt;frc&gt;" yields f, r, c and
    /// "&lt;fyc&gt;" yields f, y, c. "&lt;FRC&gt;" does not match. Every letter can also fall in
    /// a..f when group 2 is a, b or c, so tags like "&lt;fad&gt;", "&lt;fbc&gt;" or "&lt;bcd&gt;"
    /// also match the lowercase RGB cube pattern. Which reading such a tag gets depends on which
    /// pattern is applied first.
    /// </summary>
    private static readonly Regex _ttNamedColorRx = new(@"<([fb])([argybmcw])([dc])>", RegexOptions.Compiled);

    /// <summary>
    /// Matches a single text attribute tag, with the word in group 1. IgnoreCase makes
    /// "&lt;BOLD&gt;" and "&lt;Italic&gt;" match. There are seven choices, including "bright",
    /// which the COLORS help text does not list. Because the closing '&gt;' is required,
    /// "&lt;bold&gt;" and "&lt;bright&gt;" cannot be confused by their shared first letter.
    /// "&lt;reset&gt;" is not among the choices and is matched separately by _ttResetRx.
    /// </summary>
    private static readonly Regex _ttAttrRx = new(@"<(bold|bright|dim|italic|underline|blink|reverse)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a foreground RGB cube tag of exactly three lowercase letters, each from a to f. That
    /// gives six levels per channel and 6×6×6 = 216 combinations. The COLORS help text reads the
    /// letters as 0–5, so "&lt;fca&gt;" would stand for the levels 5, 2 and 0. Case matters:
    /// "&lt;FCA&gt;" is left to the background pattern, and mixed case such as "&lt;aBc&gt;"
    /// matches neither cube pattern.
    /// </summary>
    private static readonly Regex _ttRgbCubeFgRx = new(@"<([a-f])([a-f])([a-f])>", RegexOptions.Compiled);

    /// <summary>
    /// Matches the background counterpart of the RGB cube tag: three uppercase letters, each from A
    /// to F. Only uppercase is accepted, so no tag matches both this pattern and the lowercase
    /// foreground pattern. "&lt;ABC&gt;" matches here, while "&lt;abc&gt;" and "&lt;aBC&gt;" do
    /// not. The three groups hold the three channel letters in order.
    /// </summary>
    private static readonly Regex _ttRgbCubeBgRx = new(@"<([A-F])([A-F])([A-F])>", RegexOptions.Compiled);



    #region Braced-count substitution: &{name}[] / &{name}


    // Matches &{name} and &{name}[] for count substitution

    private static readonly Regex ListCountBraceRx =

        new(@"&\{(?<name>[A-Za-z_]\w*(?:\[[^\]]+\])*)\}(?<tail>\[\])?", RegexOptions.Compiled);

    // Matches bare &name and &name[] for count substitution

    private static readonly Regex ListCountBareRx =

        new(@"&(?<name>[A-Za-z_]\w*(?:\[[^\]]+\])*)(?<tail>\[\])?(?![A-Za-z_\[])", RegexOptions.Compiled);

    #endregion
    #region Indirection: *name[key]


    // Matches *name[%*] — indirection over every key

    private static readonly Regex DerefAllKeysRx =

        new(@"\*(?<base>[A-Za-z_]\w*(?:\[[^\]]*\])*)\[%\*\]", RegexOptions.Compiled);

    // Matches *name[subscript] — indirection through a single key

    private static readonly Regex DerefRx =

        new(@"\*(?<name>[A-Za-z_]\w*(?:\[[^\]]*\])*)\[(?<expr>[^\]]+)\]", RegexOptions.Compiled);

    // Matches @funcname{ anywhere in a line

    private static readonly Regex FuncCallRx =

        new(@"@(?<name>[A-Za-z_]\w*)\{", RegexOptions.Compiled);

    #endregion


    /// <summary>
    /// Matches the same ANSI CSI sequences as _ansiRx: ESC, '[', digits and semicolons, and one
    /// final ASCII letter. For example, "\x1b[38;5;208m" matches as one sequence. The two fields
    /// are separate objects, so editing either pattern leaves the other unchanged.
    /// </summary>
    private static readonly Regex AnsiEscRx = new(
        @"\x1b\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);

}
