/*
 * Keeps a list of regex triggers, ordered by ascending Priority, behind one lock, and tests
 * incoming lines against them. Every add goes through InsertSorted, which takes the lock, so the
 * order holds after each call. Evaluate copies the enabled triggers under the lock, then matches
 * outside it. It returns every matching gag but only the first matching non-gag. Callers can then
 * pass a match to SubstituteCaptures to expand %-codes in that trigger's action.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace brimeVel.Client.Core
{
    /// <summary>
    /// Manages a list of TinTin++-style triggers and evaluates them against incoming MUD lines.
    /// </summary>
    public sealed class TriggerEngine
    {
        /// <summary>
        /// Sorted by ascending Priority. Every read and write of this list happens while _lock is
        /// held.
        /// </summary>
        private readonly List<TriggerDefinition> _triggers = new();
        private readonly object                  _lock     = new();
        private readonly ILogger<TriggerEngine>  _log;
        /// <summary>
        /// Only changed through Interlocked, never under _lock.
        /// </summary>
        private int                              _idSeq;

        public TriggerEngine(ILogger<TriggerEngine>? logger = null)
        {
            // Falls back to a no-op logger so the logging calls below need no null checks.
            _log = logger ?? NullLogger<TriggerEngine>.Instance;
        }

        // -- CRUD -----------------------------------------------------------
        public string Add(string pattern, string action, bool isGag = false, double priority = 5,
            string? className = null, string? sourceFile = null, string engine = "TinTin")
        {
            // Ids come from a counter incremented atomically, so adds from several threads at once
            // get distinct ids.
            string id = $"trigger_{Interlocked.Increment(ref _idSeq)}";
            var def = new TriggerDefinition(id, pattern, action, isGag, priority, className)
            {
                SourceFile = sourceFile,
                Engine     = engine
            };
            InsertSorted(def);
            _log.LogDebug("Trigger added: {Id}  pattern={Pattern}  gag={Gag}  class={Class}",
                id, pattern, isGag, className ?? "(none)");
            return id;
        }

        /// <summary>Adds a trigger whose pattern was already compiled.</summary>
        public string Add(string patternSource, Regex compiledPattern, string action, bool isGag = false, double priority = 5,
            string? className = null, string? sourceFile = null, string engine = "TinTin")
        {
            string id  = $"trigger_{Interlocked.Increment(ref _idSeq)}";
            // Keeps the pattern text beside the compiled regex, so Remove can still find this
            // trigger by its pattern string.
            var    def = new TriggerDefinition(id, patternSource, compiledPattern, action, isGag, priority, className)
            {
                SourceFile = sourceFile,
                Engine     = engine
            };
            InsertSorted(def);
            _log.LogDebug("Trigger added: {Id}  pattern={Pattern}  gag={Gag}  class={Class}",
                id, patternSource, isGag, className ?? "(none)");
            return id;
        }

        public void AddNamed(string name, string pattern, string action, bool isGag = false, double priority = 5,
            string? className = null, string? sourceFile = null, string engine = "TinTin")
        {
            // An existing trigger with this name is replaced, so a name never occurs twice. The
            // remove and the insert hold the lock together, so two threads setting one name leave
            // one trigger.
            lock (_lock)
            {
                _triggers.RemoveAll(t => t.Id == name);
                // The name becomes the trigger's Id, so Remove and SetEnabled find it by that
                // name. InsertSorted locks _lock again, and C# locks are re-entrant on the same
                // thread, so the nesting cannot deadlock.
                InsertSorted(new TriggerDefinition(name, pattern, action, isGag, priority, className)
                {
                    SourceFile = sourceFile,
                    Engine     = engine
                });
            }
            _log.LogDebug("Named trigger set: {Name}  pattern={Pattern}", name, pattern);
        }

        public void AddNamed(string name, string patternSource, Regex compiledPattern,
            string action, bool isGag = false, double priority = 5, string? className = null,
            string? sourceFile = null, string engine = "TinTin")
        {
            lock (_lock)
            {
                _triggers.RemoveAll(t => t.Id == name);
                InsertSorted(new TriggerDefinition(name, patternSource, compiledPattern, action, isGag, priority, className)
                {
                    SourceFile = sourceFile,
                    Engine     = engine
                });
            }
            _log.LogDebug("Named trigger set: {Name}  pattern={Pattern}", name, patternSource);
        }

        /// <summary>Removes all triggers belonging to <paramref name="className"/>. Returns the count removed.</summary>
        public int RemoveByClass(string className)
        {
            int removed;
            lock (_lock)
                removed = _triggers.RemoveAll(t => string.Equals(t.Class, className, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) _log.LogDebug("Removed {Count} trigger(s) in class {Class}", removed, className);
            return removed;
        }

        /// <summary>Removes triggers matching the given predicate.</summary>
        public void RemoveAll(Predicate<TriggerDefinition> predicate)
        {
            lock (_lock) _triggers.RemoveAll(predicate);
        }

        public bool Remove(string idOrPattern)
        {
            int removed;
            // Matches an exact Id or pattern text ignoring case, so one call can delete several
            // triggers that share a pattern.
            lock (_lock)
                removed = _triggers.RemoveAll(t =>
                    t.Id == idOrPattern ||
                    string.Equals(t.PatternSource, idOrPattern, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) _log.LogDebug("Trigger removed: {IdOrPattern}", idOrPattern);
            return removed > 0;
        }

        public bool SetEnabled(string id, bool enabled)
        {
            TriggerDefinition? def;
            // Only the first trigger with this Id is found. The flag is written after the lock is
            // released, and Evaluate reads it when building its next snapshot.
            lock (_lock) def = _triggers.FirstOrDefault(t => t.Id == id);
            if (def is null) return false;
            def.IsEnabled = enabled;
            _log.LogDebug("Trigger {Id} enabled={Enabled}", id, enabled);
            return true;
        }

        public IReadOnlyList<TriggerDefinition> GetAll()
        {
            // Returns a copy so callers can enumerate without the lock. The definitions inside are
            // the same shared objects.
            lock (_lock) return _triggers.ToList();
        }

        // -- Evaluation -----------------------------------------------------

        public IReadOnlyList<TriggerMatch> Evaluate(string line, string? rawLine = null)
        {
            List<TriggerDefinition> snapshot;
            // Matching runs on this copy without the lock, so triggers added or removed meanwhile
            // do not affect this pass.
            lock (_lock) snapshot = _triggers.Where(t => t.IsEnabled).ToList();

            var results = new List<TriggerMatch>();
            bool nonGagMatched = false;
            foreach (TriggerDefinition def in snapshot)
            {
                Match m = def.Pattern.Match(line);
                // The raw line is tried only when the cleaned line failed and differs. The match
                // then refers to rawLine.
                if (!m.Success && rawLine != null && rawLine != line)
                    m = def.Pattern.Match(rawLine);
                if (!m.Success) continue;

                _log.LogTrace("Trigger {Id} matched: \"{Line}\"", def.Id, line);

                if (def.IsGag)
                {
                    results.Add(new TriggerMatch(def, m));
                    continue;
                }

                // Only the first non-gag in priority order is kept, while gags are collected
                // wherever they fall. If matching triggers are a gag at 1, a non-gag at 3, a
                // non-gag at 5 and a gag at 7, the result is the triggers at 1, 3 and 7.
                if (nonGagMatched) continue;

                results.Add(new TriggerMatch(def, m));
                nonGagMatched = true;
            }
            return results;
        }

        // -- Action substitution -------------------------------------------

        public static string SubstituteCaptures(string action, string fullLine, Match regexMatch)
        {
            // The extra 32 characters are only a starting-capacity hint for expansions.
            var sb = new System.Text.StringBuilder(action.Length + 32);
            int i = 0;
            while (i < action.Length)
            {
                // A '%' as the last character has no code after it and is copied literally.
                if (action[i] == '%' && i + 1 < action.Length)
                {
                    char next = action[i + 1];
                    if (next == '%') { sb.Append('%'); i += 2; continue; }
                    // %0 gives the whole line passed in, not Groups[0]. For a pattern "hp" on the
                    // line "hp 10", %0 yields "hp 10".
                    if (next == '0') { sb.Append(fullLine); i += 2; continue; }
                    if (char.IsAsciiDigit(next))
                    {
                        // Only one digit is read, so "%12" expands group 1 followed by a literal
                        // '2'. A group index past the last group yields an empty string.
                        int groupIndex = next - '0';
                        sb.Append(groupIndex < regexMatch.Groups.Count ? regexMatch.Groups[groupIndex].Value : string.Empty);
                        i += 2; continue;
                    }
                }
                // Any other '%' sequence, such as "%x", is copied unchanged.
                sb.Append(action[i++]);
            }
            return sb.ToString();
        }

        // -- Internal -------------------------------------------------------
        private void InsertSorted(TriggerDefinition def)
        {
            lock (_lock)
            {
                // Lower Priority values sort first, so they are evaluated first. A trigger added
                // at 1 runs ahead of the default 5; among equal priorities the earlier added runs
                // first.
                _triggers.Insert(_triggers.FindLastIndex(t => t.Priority <= def.Priority) + 1, def);
            }
        }
    }
}
