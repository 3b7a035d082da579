/*
 * Rewrites a job's text stream as it arrives in buffers. Initialize must come first: it builds one
 * GroupState per modification group from the factory, takes the printer's job encoding and clears
 * held-back bytes. Modify puts the held-back bytes in front of each new buffer, and Process cuts
 * the result at each '\n' and hands whole lines to ModifyLines, which writes them to the output.
 * Each GroupState keeps its group's compiled regexes and its Found, Inserted and Active flags
 * across buffers. GetRestOfBuffer treats whatever is still held back as the job's last lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Contracts;

namespace JobModifier
{
    /// <summary>
    /// Applies the job's header modification groups line by line: a group's replacements from the job's start, its
    /// additions not found before its insertion line once before that line, until its stop line (or the job's end).
    /// Lines nothing matches pass through byte for byte; a line not yet complete is held back for the next buffer.
    /// </summary>
    public class HeaderModifier : IHeaderModifier
    {
        /// <summary>
        /// This is PJL's Universal Exit Language. When it comes directly before an insertion line,
        /// the additions are written after it.
        /// </summary>
        private const string pjlStart = "\x1b%-12345X";
        /// <summary>
        /// A trailing incomplete part longer than 65536 bytes is not held back; it is written
        /// through unmodified.
        /// </summary>
        private const int maxHeldBackLength = 65536;

        private readonly IHeaderModificationFactory headerModificationFactory;

        /// <summary>
        /// Initialize replaces this list, so no group state carries over from one job to the next.
        /// </summary>
        private List<GroupState> groups = new List<GroupState>();
        private Encoding encoding;
        private byte[] heldBack = new byte[0];

        public HeaderModifier(IHeaderModificationFactory headerModificationFactory)
        {
            this.headerModificationFactory = headerModificationFactory;
        }

        /// <summary>
        /// This is false before Initialize and once every group has met its stop line; Process then
        /// returns its input untouched.
        /// </summary>
        public bool ModificationNeeded => groups.Any(group => group.Active);

        public void Initialize(PrintRequest request, Driver printDriver)
        {
            groups = headerModificationFactory.Create(request, printDriver).Select(group => new GroupState(group)).ToList();
            encoding = request.Printer.JobEncoding;
            heldBack = new byte[0];
        }

        public byte[] Modify(byte[] inputBuffer)
        {
            // The held-back tail goes first, so a line split across buffers is whole again. For
            // example, "ab" held back plus "c\nd" gives "abc\nd".
            var data = new byte[heldBack.Length + inputBuffer.Length];
            heldBack.CopyTo(data, 0);
            inputBuffer.CopyTo(data, heldBack.Length);
            return Process(data, false);
        }

        public byte[] GetRestOfBuffer()
        {
            // At the job's end the held-back bytes are processed with endOfJob true, so an
            // unterminated last line counts as a line and nothing is held back again.
            return Process(heldBack, true);
        }

        private byte[] Process(byte[] data, bool endOfJob)
        {
            // Cleared first, because every call either holds back a new tail or writes out all of
            // its data.
            heldBack = new byte[0];
            if (!ModificationNeeded)
            {
                return data;
            }

            var lines = LineStarts(data, endOfJob);
            var output = new MemoryStream();
            var line = 0;
            // lines.Count - 1 is the number of complete lines. The loop stops when all of them are
            // consumed, when ModifyLines returns 0 to wait for more lines, or when the last active
            // group stops.
            while (line < lines.Count - 1 && ModificationNeeded)
            {
                var consumed = ModifyLines(data, lines, line, endOfJob, output);
                if (consumed == 0)
                {
                    break;
                }

                line += consumed;
            }

            // rest is the first byte not yet written. For example, "A\nB\nC" in mid-job gives
            // starts 0, 2 and 4: A and B are handled, and "C", from byte 4 on, is held back.
            var rest = lines[line];
            if (ModificationNeeded && !endOfJob && data.Length - rest <= maxHeldBackLength)
            {
                heldBack = new byte[data.Length - rest];
                Array.Copy(data, rest, heldBack, 0, heldBack.Length);
                rest = data.Length;
            }

            output.Write(data, rest, data.Length - rest);
            return output.ToArray();
        }

        private static List<int> LineStarts(byte[] data, bool endOfJob)
        {
            // Entry k is where line k starts, and entry k + 1 is where it ends, so each '\n'
            // belongs to the line it ends. Empty data gives only 0.
            var starts = new List<int> { 0 };
            for (var i = 0; i < data.Length; i++)
            {
                if (data[i] == '\n')
                {
                    starts.Add(i + 1);
                }
            }

            // Only at the job's end does an unterminated last line count, by getting data.Length
            // as its end. Data that ends with '\n' needs no extra entry.
            if (endOfJob && starts.Last() < data.Length)
            {
                starts.Add(data.Length);
            }

            return starts;
        }

        // Modifies the line at index line (or the lines a multiline modification takes) and returns how many lines it
        // took; 0 when a multiline modification may match once more lines come.
        private int ModifyLines(byte[] data, List<int> lines, int line, bool endOfJob, MemoryStream output)
        {
            var active = groups.Where(group => group.Active).ToList();
            var available = lines.Count - 1 - line;
            // Waiting comes first. If every available line fits the start of a multiline pattern
            // that needs more lines, nothing is written and those lines are held back. At the
            // job's end no more lines can come, so this check is skipped.
            if (!endOfJob && active.Any(group => group.MayMatchLater(available, i => Text(data, lines, line + i, 1))))
            {
                return 0;
            }

            var original = Text(data, lines, line, 1);
            // When the line is the exit sequence followed by the insertion prefix of a group not
            // yet inserted, the sequence is written at once and the line's start is moved past it.
            // The additions then go between the two, and all later matching sees the line without
            // the sequence.
            if (original.StartsWith(pjlStart) && active.Any(group => !group.Inserted && original.StartsWith(pjlStart + group.Group.InsertionLinePrefix)))
            {
                output.Write(data, lines[line], pjlStart.Length);
                lines[line] += pjlStart.Length;
                original = original.Substring(pjlStart.Length);
            }

            var text = original;
            var count = 1;
            var changed = false;
            var additions = new StringBuilder();
            foreach (var group in active)
            {
                // Additions are taken before this line's own matches are marked Found, so a
                // modification first found on the insertion line itself is still added.
                if (!group.Inserted && original.StartsWith(group.Group.InsertionLinePrefix))
                {
                    group.Inserted = true;
                    additions.Append(group.Additions());
                }

                for (var i = 0; i < group.Detections.Length; i++)
                {
                    var modification = group.Group.Modifications[i];
                    if (modification.Pattern == null)
                    {
                        continue;
                    }

                    // Each modification sees the text as earlier ones left it, so replacements on
                    // one line chain in group order and list order.
                    var candidate = text;
                    var candidateCount = count;
                    // A multiline modification is tried only while one line is taken. It spans
                    // LineCounts[i] lines, which must all be complete, and the first of them must
                    // already match its first-line regex.
                    if (modification.IsMultiline && count == 1)
                    {
                        candidateCount = group.LineCounts[i];
                        if (line + candidateCount >= lines.Count || !group.FirstLineDetections[i].IsMatch(text))
                        {
                            continue;
                        }

                        candidate = text + Text(data, lines, line + 1, candidateCount - 1);
                    }

                    if (!group.Detections[i].IsMatch(candidate))
                    {
                        continue;
                    }

                    // The replacement rewrites the whole candidate. For a ".*" pattern it is
                    // anchored with "^". count then covers every line the candidate joined.
                    text = group.Replacements[i].Replace(candidate, modification.ReplaceableSubstitution);
                    count = candidateCount;
                    group.Found[i] = true;
                    changed = true;
                }
            }

            // The stop check reads the original bytes of the lines taken, not the replaced text.
            // The lines containing the stop string are still modified and written.
            var taken = Text(data, lines, line, count);
            foreach (var group in active.Where(group => group.Group.StopDoingModificationsAfterThis != null && taken.Contains(group.Group.StopDoingModificationsAfterThis)))
            {
                group.Active = false;
            }

            var added = encoding.GetBytes(additions.ToString());
            output.Write(added, 0, added.Length);
            // Unchanged lines are copied byte for byte rather than decoded and re-encoded. Changed
            // ones are written in the job encoding, after any additions.
            if (changed)
            {
                var modified = encoding.GetBytes(text);
                output.Write(modified, 0, modified.Length);
            }
            else
            {
                output.Write(data, lines[line], lines[line + count] - lines[line]);
            }

            return count;
        }

        private string Text(byte[] data, List<int> lines, int line, int count)
        {
            return encoding.GetString(data, lines[line], lines[line + count] - lines[line]);
        }

        /// <summary>
        /// Holds one group's per-job state, with every array indexed in parallel to
        /// Group.Modifications. Found records which modifications have matched so far. Inserted is
        /// set once, at the insertion line, and Active turns false at the stop line.
        /// </summary>
        private class GroupState
        {
            public GroupState(IHeaderModificationGroup group)
            {
                Group = group;
                // A null pattern becomes an empty string here so the arrays keep their indexes;
                // ModifyLines skips it.
                var patterns = group.Modifications.Select(modification => modification.Pattern ?? string.Empty).ToList();
                // A pattern beginning with ".*" takes its whole line: it is found by the rest of it and replaced from the
                // line's start (which is also what keeps long lines from costing quadratic time).
                Detections = patterns.Select(pattern => new Regex(pattern.StartsWith(".*") ? pattern.Substring(2) : pattern, RegexOptions.Multiline)).ToArray();
                Replacements = patterns.Select(pattern => new Regex(pattern.StartsWith(".*") ? "^" + pattern : pattern, RegexOptions.Multiline)).ToArray();
                // A pattern's line count is the number of '\n' in it, so "A\nB\n" takes two lines.
                LineCounts = patterns.Select(pattern => pattern.Count(c => c == '\n')).ToArray();
                // Only multiline patterns get a first-line regex: the detection pattern up to its
                // first '\n'. All other patterns get null.
                FirstLineDetections = Detections.Select((detection, i) => LineCounts[i] > 0 ? new Regex(detection.ToString().Split('\n')[0], RegexOptions.Multiline) : null).ToArray();
                Found = new bool[patterns.Count];
            }

            public IHeaderModificationGroup Group { get; }

            public Regex[] Detections { get; }

            public Regex[] Replacements { get; }

            public int[] LineCounts { get; }

            public Regex[] FirstLineDetections { get; }

            public bool[] Found { get; }

            public bool Inserted { get; set; }

            public bool Active { get; set; } = true;

            public string Additions()
            {
                // Additions come out in list order, and only for modifications flagged to be added
                // that have not matched before the insertion line.
                return string.Concat(Group.Modifications
                    .Where((modification, i) => modification.AddWhenNotFoundBeforeInsertionLine && !Found[i])
                    .Select(modification => modification.Substitution));
            }

            // Whether a multiline modification could match from the first of the available lines once more lines come.
            public bool MayMatchLater(int available, Func<int, string> lineText)
            {
                // Each available line, without its '\n', must fully match the pattern part at the
                // same position. For example, pattern "A\nB\n" with only line "A" available waits
                // for more lines; with "X" it does not.
                return Group.Modifications.Where((modification, i) => modification.IsMultiline && available < LineCounts[i]).Any(modification =>
                {
                    var parts = modification.Pattern.Split('\n');
                    return Enumerable.Range(0, available).All(i => Regex.IsMatch(lineText(i).TrimEnd('\n'), "^(?:" + parts[i] + ")$"));
                });
            }
        }
    }
}
