/*
 * Interprets a line-oriented text-formatting language in which lines starting with '.' or ':' are
 * commands and all other lines are text. Text passes through WriteLine, which expands escapes and
 * '#' variables and then either buffers the result or writes it straight to the output writer.
 * FlushTextBuffer later centres, fills and justifies the buffered lines and emits them through
 * WriteLineToTextFile, which counts lines and pages and fires line traps. Process dispatches
 * commands, most of which change the layout state held in the public fields, and expands user
 * macros by feeding their lines back into itself. Where the two forms of a command differ, the '.'
 * form flushes pending text and the ':' form leaves it buffered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZALLANIX {
    class ControlCommand {
        /// <summary>
        /// Maps a macro name to its recorded lines, in order. Program adds lines here while
        /// definigMacro is set, and they are replayed through Process when the macro is called as a
        /// command or fired by a trap.
        /// </summary>
        public Dictionary<string, List<string>> macros = new Dictionary<string, List<string>>();
        /// <summary>
        /// Captured once at construction, so #D, #M and #Y expand to the same date for the whole
        /// run.
        /// </summary>
        DateTime instantiatedAt;
        /// <summary>
        /// Maps an output line number to the macro run just before that line is written; keys 0 and
        /// 1 also act as page-start traps (see WriteLineToTextFile). Being static, the table is
        /// shared by every instance.
        /// </summary>
        static Dictionary<int, string> traps = new Dictionary<int, string>();
        /// <summary>
        /// Text lines waiting for the next FlushTextBuffer; WriteLine appends here when toBuffer is
        /// true.
        /// </summary>
        public List<string> txtBuffer = new List<string>();
        /// <summary>
        /// Spaces placed before output lines; .IN changes it relatively and :IN absolutely.
        /// </summary>
        public int currentIndentValue = 0;
        /// <summary>
        /// Lines per page; once currentLineNumber passes it, the callers of WriteLineToTextFile
        /// reset it to 1 and advance currentPageNumber.
        /// </summary>
        public int currentPageLength = 66;
        public int currentPageNumber = 1;
        /// <summary>
        /// Target width for filling, justifying, centring and right-aligning.
        /// </summary>
        public int currentLineLength = 65;
        /// <summary>
        /// 1-based position on the current page of the next line to be written.
        /// </summary>
        public int currentLineNumber = 1;
        public int currentLeftMargin = 0;
        public bool justifyOn = true;
        /// <summary>
        /// 'N' spreads spaces between words, 'C' centres, 'R' right-aligns; any other value leaves
        /// lines unchanged.
        /// </summary>
        public char justifyMode = 'N';
        /// <summary>
        /// Number of buffered lines the next flush still has to centre; set by .CE and :CE.
        /// </summary>
        public int centerLineCount = 0;
        public int multipleLineSpacing = 1;
        public bool fillOn = true;
        /// <summary>
        /// While set, .SP and :SP write nothing, and .PG and :PG feed no blank lines unless given a
        /// parameter; any line handled by WriteLine while a file is open clears it.
        /// </summary>
        public bool noSpaceMode = false;
        /// <summary>
        /// Set by .DM and .AM; while it is set, Program records lines into macros[currentMacroName]
        /// instead of processing them.
        /// </summary>
        public bool definigMacro = false;
        public string currentMacroName = "";
        /// <summary>
        /// When null, text is only echoed to the console and FlushTextBuffer writes nothing.
        /// </summary>
        StreamWriter txtFile;
        /// <summary>
        /// When true, each line in the file is prefixed with its line number right-aligned in six
        /// characters.
        /// </summary>
        bool debug = false;

        public ControlCommand(StreamWriter _txtFile) {
            instantiatedAt = DateTime.Now;
            txtFile = _txtFile;
        }

        /// <summary>
        /// Callers check traps.ContainsKey first, because the indexer throws on a missing key; a
        /// trap that names an undefined macro does nothing.
        /// </summary>
        private void ProcessTrap(int trapLineNumber, Dictionary<string, List<string>> macros) {
            string trapMacroName = traps[trapLineNumber];
            if (macros.ContainsKey(trapMacroName)) {
                List<string> pendingText = txtBuffer; //a trap runs inside a flush: its commands must not flush this text again
                txtBuffer = new List<string>();
                // Macro lines go through Process with toBuffer false, so their text is written
                // straight to the file without further trap checks.
                foreach (string item in macros[trapMacroName])
                    Process(item, false);
                // Restoring the saved list lets the enclosing flush finish and clear the text it
                // started with; anything left in the temporary list is dropped.
                txtBuffer = pendingText;
            }
        }

        /// <summary>
        /// Writes one finished line and advances the line counter, running a trap first if one is
        /// due. Page rollover is left to the callers, and their reset of currentLineNumber to 1 is
        /// what lets the test below recognise a new page.
        /// </summary>
        private void WriteLineToTextFile(string line) {
            if (currentLineNumber == 1 && currentPageNumber != 1) {
                if (traps.ContainsKey(0))
                    ProcessTrap(0, macros); //Interrupt before page ejection
                else if (traps.ContainsKey(1))
                    ProcessTrap(1, macros); //Interrupt on reaching top line after a page ejection
            } else if (traps.ContainsKey(currentLineNumber))
                ProcessTrap(currentLineNumber, macros);

            if (debug)
                txtFile.Write("{0}:  ", currentLineNumber.ToString().PadLeft(6));
            // A "\n" line already carries its own break, so it is written without adding another.
            if (line == "\n")
                txtFile.Write(line);
            else
                txtFile.WriteLine(line);

            // multipleLineSpacing - 1 blank lines follow the text, e.g. a spacing of 3 gives two.
            // They stop at the page end, and at a line that has a trap every remaining blank is
            // skipped, because the counter stops advancing; that trap then fires with the next
            // real line.
            currentLineNumber++;
            //multiple-line spacing
            for (int i = 1; i < multipleLineSpacing && currentLineNumber <= currentPageLength; i++)
                if (!traps.ContainsKey(currentLineNumber)) {
                    if (debug)
                        txtFile.Write("{0}:  ", currentLineNumber.ToString().PadLeft(6));
                    txtFile.WriteLine();
                    currentLineNumber++;
                }
            txtFile.Flush();
        }

        /// <summary>
        /// Pads a filled line to currentLineLength according to justifyMode and returns it without
        /// trailing spaces. lineInBuffer is the line's index within the current flush, and its
        /// parity decides which side gets the spare spaces in 'N' mode, so uneven gaps alternate
        /// between left and right from line to line.
        /// </summary>
        private string JustifyLine(int lineInBuffer, string line) {
            StringBuilder st = new StringBuilder();
            st.Append(line);

            if (justifyOn) {
                switch (justifyMode) {
                    case 'N': //Normal mode
                        st.Clear();
                        // pp is the number of spaces missing from the target width; cc counts any
                        // leading indent spaces as well.
                        int cc = line.Length;
                        int pp = currentLineLength - cc;

                        // Leading spaces are trimmed before splitting so the indent does not
                        // become empty words; it is put back below as currentIndentValue spaces.
                        string[] words = line.TrimStart(' ').Split(' ');
                        int ccWords = words.Length;

                        int ppPassOver = pp;
                        if (currentIndentValue > 0 && line.StartsWith(" "))
                            for (int i = 0; i < currentIndentValue; i++)
                                st.Append(" ");

                        // Even lines: each word is followed by one space and the first pp words by
                        // a second. Example: "aa bb cc dd" (11 characters) at width 12 gives pp 1
                        // and "aa  bb cc dd".
                        if (lineInBuffer % 2 == 0)
                            if (pp < ccWords - 1) {
                                foreach (string word in words) {
                                    st.Append(word);
                                    st.Append(" ");
                                    if (pp-- > 0)
                                        st.Append(" ");
                                }
                            } else {
                                // With at least one spare space per gap, every gap gets one extra
                                // space, and the surplus pp - (words - 1) is dealt out again from
                                // the left. Example: "aa bb cc" (8) at width 11 gives pp 3, a
                                // surplus of 1, and "aa   bb  cc".
                                ppPassOver = currentLineLength - cc - ccWords + 1;
                                for (int i = 0; i < ccWords; i++) {
                                    st.Append(words[i]);
                                    st.Append(" ");
                                    if (pp-- > 0)
                                        st.Append(" ");
                                    if (ppPassOver-- > 0)
                                        st.Append(" ");
                                }
                            }
                        else {
                            // Odd lines mirror this: counting down from words - pp puts the second
                            // space after the last pp + 1 words, and the one after the final word
                            // is trimmed. Example: "aa bb cc dd" at width 12 gives "aa bb cc  dd".
                            ppPassOver = ccWords - pp;
                            if (pp < ccWords - 1) {
                                foreach (string word in words) {
                                    st.Append(word);
                                    st.Append(" ");
                                    if (--ppPassOver <= 0)
                                        st.Append(" ");
                                }
                            } else {
                                // Here words - pp is at most 1, so every gap gets an extra space,
                                // and the surplus in ppExtra again goes to the leftmost gaps.
                                int ppExtra = currentLineLength - cc - ccWords + 1;
                                foreach (string word in words) {
                                    st.Append(word);
                                    st.Append(" ");
                                    if (--ppPassOver <= 0)
                                        st.Append(" ");
                                    if (ppExtra-- > 0)
                                        st.Append(" ");
                                }
                            }
                        }
                        break;
                    case 'C':
                        st.Clear();
                        // Pads with half the free width, rounded down: a 5-character line at width
                        // 65 gets 30 leading spaces.
                        st.Append(line.PadLeft(line.Length + (currentLineLength - line.Length) / 2));
                        break;
                    case 'R':
                        st.Clear();
                        // A line already as wide as the target or wider is returned unchanged by
                        // PadLeft.
                        st.Append(line.PadLeft(currentLineLength));
                        break;
                    default:
                        break;
                }
            }

            return st.ToString().TrimEnd();
        }

        /// <summary>
        /// Turns one source line into output text. With toBuffer true the text is appended to
        /// txtBuffer; otherwise it is written straight to the file and counted, with no trap or
        /// page rollover handling. Every line is also echoed to the console.
        /// </summary>
        public void WriteLine(string line, bool toBuffer) {
            StringBuilder st = new StringBuilder();
            // A backslash keeps a following '#' or backslash as a literal; with any other
            // following character both are dropped, and a trailing backslash is dropped.
            for (int i = 0; i < line.Length; i++)
                if (line[i] == '\\') {
                    if (i < line.Length - 1) {
                        char ch = line[++i];
                        if (ch == '#' || ch == '\\')
                            st.Append(line[i]);
                    }
                } else if (line[i] == '#') {
                    if (line.Length > i + 1) { //not the last character
                        switch (line[++i]) {
                            case 'A':
                                break;
                            case 'B':
                                break;
                            case 'C':
                                // For example, "ab#C" yields "ab2".
                                st.Append(st.Length.ToString());
                                break;
                            case 'D':
                                st.Append(instantiatedAt.Day.ToString("D2")); break;
                            case 'E':
                                break;
                            case 'F':
                                break;
                            case 'G':
                                break;
                            case 'H':
                                break;
                            case 'I':
                                st.Append(currentIndentValue.ToString());
                                break;
                            case 'J':
                                break;
                            case 'K':
                                break;
                            case 'L':
                                st.Append(currentLineLength.ToString());
                                break;
                            case 'M':
                                st.Append(instantiatedAt.Month.ToString("D2")); break;
                            case 'N':
                                st.Append(currentLineNumber.ToString());
                                break;
                            case 'O':
                                st.Append(currentLeftMargin.ToString());
                                break;
                            case 'P':
                                st.Append(currentPageLength.ToString());
                                break;
                            case 'Q':
                                break;
                            case 'R':
                                break;
                            case 'S':
                                break;
                            case 'T':
                                break;
                            case 'U':
                                break;
                            case 'V':
                                break;
                            case 'W':
                                break;
                            case 'X':
                                break;
                            case 'Y':
                                st.Append(instantiatedAt.Year.ToString("D4"));
                                break;
                            case 'Z':
                                break;
                            case '%':
                                st.Append(currentPageNumber.ToString());
                                break;
                        }
                    }
                } else
                    st.Append(line[i]);

            if (txtFile != null) {
                if (toBuffer)
                    txtBuffer.Add(st.ToString());
                else {
                    if (debug)
                        txtFile.Write("{0}:  ", currentLineNumber.ToString().PadLeft(6));
                    if (line == "\n")
                        txtFile.Write(line);
                    else
                        txtFile.WriteLine(st);
                    currentLineNumber++;
                }

                if (line == "\n")
                    Console.Write(st.ToString());
                else
                    Console.WriteLine(st.ToString());
                noSpaceMode = false; //once a line is written reset these flags ...
            } else {
                // Without a file the text is only shown; nothing is buffered, so later flushes
                // have nothing to emit.
                if (line == "\n")
                    Console.Write(st.ToString());
                else
                    Console.WriteLine(st.ToString());
            }
        }

        /// <summary>
        /// Emits txtBuffer and then empties it. The first centerLineCount lines are centred one per
        /// output line. With fill on, the remaining lines are split into words and refilled to
        /// currentLineLength, and each completed line is justified; with fill off, lines are
        /// written as they are plus the indent. The page counters roll over after every written
        /// line.
        /// </summary>
        public void FlushTextBuffer() {
            int linesInBuffer = 0;
            int thisLineLength;

            if (txtFile != null) {
                // Centring takes lines from the front of the buffer and stops when the count
                // reaches zero, so the remaining lines are still filled; iterating a copy allows
                // RemoveAt inside the loop. A count larger than the buffer carries over to the
                // next flush.
                if (centerLineCount > 0)
                    foreach (string line in txtBuffer.ToArray()) {
                        centerLineCount--;
                        thisLineLength = line.Length;
                        WriteLineToTextFile(line.PadLeft(thisLineLength + (currentLineLength - thisLineLength) / 2).TrimEnd());
                        txtBuffer.RemoveAt(0);
                        if (currentLineNumber > currentPageLength) {
                            currentLineNumber = 1; currentPageNumber++;
                        }
                        if (centerLineCount == 0)
                            break;
                    }

                // A lone line shorter than the width in normal justify mode skips refilling and
                // goes through the plain branch below, gaining only the indent.
                bool singleShortLine = false;
                if (fillOn && justifyOn && justifyMode == 'N' && txtBuffer.Count == 1 && txtBuffer[0].Length < currentLineLength)
                    singleShortLine = true;

                if (fillOn && !singleShortLine) {
                    List<string> buffer = new List<string>();
                    // Buffered lines are joined into one stream of words, so separate source lines
                    // flow together. Each empty piece, from doubled spaces or an empty line,
                    // becomes a one-space word placed like any other, while a "\n" line stays a
                    // whole token.
                    foreach (string _line in txtBuffer)
                        foreach (string _item in _line.Split(' '))
                            if (_item.Length == 0)
                                buffer.Add(" ");
                            else
                                buffer.Add(_item);

                    StringBuilder line = new StringBuilder();
                    int lineLength = 0;
                    // A "\n" token writes the current line unjustified, then a blank line, rolling
                    // the page over after each.
                    foreach (string item in buffer)
                        if (item == "\n") {
                            if (line.Length > 0) {
                                WriteLineToTextFile(line.ToString()); line.Clear();
                            }
                            if (currentLineNumber > currentPageLength) {
                                currentLineNumber = 1; currentPageNumber++;
                            }
                            lineLength = 0;
                            WriteLineToTextFile("\n");
                            if (currentLineNumber > currentPageLength) {
                                currentLineNumber = 1; currentPageNumber++;
                            }
                            lineLength = 0;
                        } else if (item.Length + lineLength < currentLineLength) {
                            // A word is taken only if its length plus the current length is below
                            // the width; the separator space is added when it still fits, so a
                            // line can reach exactly currentLineLength. At width 65, a line of 60
                            // takes a 4-letter word and ends at 65, while a 5-letter word starts a
                            // new line.
                            if (item.Length + lineLength + 1 <= currentLineLength && lineLength != 0) {
                                line.Append(" "); lineLength++;
                            }

                            // The indent goes in only when the line is empty, so it counts toward
                            // the width.
                            if (line.Length == 0)
                                for (int i = 0; i < currentIndentValue; i++) {
                                    line.Append(" "); lineLength++;
                                }

                            line.Append(item);
                            lineLength += item.Length;
                        } else {
                            // A word that does not fit closes the current line, which is justified
                            // with the running line index and written; the word then opens the
                            // next line after the indent.
                            string _line = JustifyLine(linesInBuffer++, line.ToString().TrimEnd());
                            WriteLineToTextFile(_line);
                            if (currentLineNumber > currentPageLength) {
                                currentLineNumber = 1; currentPageNumber++;
                            }
                            lineLength = 0;
                            line.Clear();
                            for (int i = 0; i < currentIndentValue; i++) {
                                line.Append(" "); lineLength++;
                            }
                            line.Append(item);
                            lineLength += item.Length;
                        }

                    if (line.Length > 0) {
                        string _line = JustifyLine(linesInBuffer++, line.ToString().TrimEnd());
                        // The last line of the flush stays ragged in 'N' mode and is centred or
                        // right-aligned only in 'C' and 'R' modes.
                        if (fillOn && justifyOn && (justifyMode == 'C' || justifyMode == 'R')) {
                            WriteLineToTextFile(_line);
                        } else
                            WriteLineToTextFile(line.ToString().TrimEnd());
                        if (currentLineNumber > currentPageLength) {
                            currentLineNumber = 1; currentPageNumber++;
                        }
                        lineLength = 0;
                        line.Clear();
                    }
                } else
                    foreach (string line in txtBuffer) {
                        // Each line gets the indent and loses its trailing spaces, with no width
                        // check.
                        StringBuilder _line = new StringBuilder();
                        for (int i = 0; i < currentIndentValue; i++)
                            _line.Append(" ");

                        _line.Append(line);
                        WriteLineToTextFile(_line.ToString().TrimEnd());

                        if (currentLineNumber > currentPageLength) {
                            currentLineNumber = 1; currentPageNumber++;
                        }
                    }
            }

            txtBuffer.Clear();
        }

        /// <summary>
        /// Dispatches one source line: text goes to WriteLine, while a command is matched
        /// case-insensitively on its first three characters, its parameter read from the fifth
        /// character on. Lines of two characters, or with a space third, match nothing and are
        /// ignored.
        /// </summary>
        public void Process(string line, bool toBuffer) {
            if (!line.StartsWith(".") && !line.StartsWith(":"))
                WriteLine(line, toBuffer);
            else if (line.Length == 2 || (line.Length > 2 && line.Substring(2, 1) == " ")) {
                if (line.ToUpper().Substring(0, 2) == ".*")
                    return;
            } else if (line.Length > 2) { //there is a param
                // Most parameter parsing sits in try blocks that swallow failures, so a missing or
                // non-numeric parameter usually leaves the setting unchanged; Convert.ToInt16 also
                // rejects values outside the short range.
                switch (line.ToUpper().Substring(0, 3)) {
                    case ".SV":
                    case ":SV":
                    case ".OS":
                    case ":OS":
                    case ".SI":
                    case ":SI":
                    case ".PI":
                    case ":PI":
                    case ".DI":
                    case ":DI":
                    case ".DA":
                    case ":DA":
                    case ".CH":
                    case ":CH":
                    case ".NR":
                    case ":NR":
                    case ".AU":
                    case ":AU":
                    case ".AR":
                    case ":AR":
                    case ".CR":
                    case ":CR":
                    case ".SR":
                    case ":SR":
                    case ".TA":
                    case ":TA":
                    case ".TF":
                    case ":TF":
                    case ".TC":
                    case ":TC":
                    case ".TL":
                    case ":TL":
                    case ".LT":
                    case ":LT":
                    case ":IF":
                    case ".IF":
                    case ".EV":
                    case ":EV":
                    case ".CP":
                    case ":CP":
                    case ".NC":
                    case ":NC":
                    case ".ST":
                    case ":ST":
                    case ".EX":
                    case ":EX":
                    case ".PS":
                    case ".RP":
                    case ":RP":
                    case ".DH":
                    case ":DH":
                    case ".DW":
                    case ":DW":
                    case ".DB":
                    case ":DB":
                    case ".TM":
                    case ":TM":
                    case ".GI":
                    case ":GI":
                    case ".IC":
                    case ":IC":
                    case ".OF":
                    case ":OF":
                    case ".CF":
                    case ":CF":
                    case ".RI":
                    case ":RI":
                    case ".NI":
                    case ":NI":
                    case ".NB":
                    case ":NB":
                    case ".UL":
                    case ":UL":
                        // These commands are accepted and have no effect, so they are neither
                        // treated as macro calls nor printed.
                        break;
                    case ".PL":
                    case ":PL":
                        try { currentPageLength = Convert.ToInt16(line.Substring(4)); } catch { }
                        break;
                    case ".PG": //feed until cur pg len is reached
                        try {
                            FlushTextBuffer();
                            if (!noSpaceMode || line.Length > 4) {
                                for (int i = currentLineNumber; i <= currentPageLength; i++)
                                    WriteLine("\n", toBuffer);
                                FlushTextBuffer();
                            }
                        } catch { }
                        break;
                    case ":PG":
                        // :PG sets the page number when given a value and feeds the page without
                        // flushing first, so buffered blank lines queue behind any pending text.
                        try {
                            if (line.Length > 4)
                                currentPageNumber = Convert.ToInt16(line.Substring(4));
                            if (!noSpaceMode || line.Length > 4)
                                for (int i = currentLineNumber; i <= currentPageLength; i++)
                                    WriteLine("\n", toBuffer);
                        } catch { }
                        break;
                    case ".PN":
                    case ":PN": //#param is a new page number
                        try {
                            if (line.Length > 4)
                                currentPageNumber = Convert.ToInt16(line.Substring(4));
                        } catch { }
                        break;
                    case ":LM":
                    case ".LM":
                        try {
                            if (line.Length > 4)
                                currentLeftMargin = Convert.ToInt16(line.Substring(4));
                        } catch { }
                        break;
                    case ":NL":
                    case ".NL":
                        try {
                            int nLines = 1;
                            if (line.Length > 4)
                                nLines = Convert.ToInt16(line.Substring(4));

                            if (currentLineNumber + nLines > currentPageLength && nLines <= currentPageLength)
                                for (int i = currentLineNumber; i <= currentPageLength; i++)
                                    WriteLine("\n", toBuffer);
                        } catch { }
                        break;
                    case ":BR":
                    case ".BR":
                        try { FlushTextBuffer(); } catch { }
                        break;
                    case ".FI":
                        try { FlushTextBuffer(); fillOn = true; } catch { }
                        break;
                    case ":FI":
                        try { fillOn = true; } catch { }
                        break;
                    case ".NF":
                        try { FlushTextBuffer(); fillOn = false; } catch { }
                        break;
                    case ":NF":
                        try { fillOn = false; } catch { }
                        break;
                    case ":JU":
                    case ".JU":
                        // The mode changes only for a one-character parameter, as in ".JU C";
                        // otherwise justification is just turned on.
                        try { justifyOn = true; if (line.Length == 5) justifyMode = line[4]; } catch { }
                        break;
                    case ":NJ":
                    case ".NJ":
                        try { justifyOn = false; } catch { }
                        break;
                    case ".CE": //Process centering before buffering....
                        try {
                            // Flushing first makes the centred lines the next ones to be buffered;
                            // the count defaults to 1.
                            FlushTextBuffer(); centerLineCount = 1;
                            if (line.Length > 4)
                                centerLineCount = Convert.ToInt16(line.Substring(4));
                        } catch { }
                        break;
                    case ":CE":
                        try {
                            // Pending text stays in place, so centring applies to the first lines
                            // already buffered.
                            centerLineCount = 1;
                            if (line.Length > 4)
                                centerLineCount = Convert.ToInt16(line.Substring(4));
                        } catch { }
                        break;
                    case ":MS":
                    case ".MS":
                        // Without a parameter the spacing becomes double; with no try block, a
                        // non-numeric value throws out of Process.
                        if (line.Length > 4)
                            multipleLineSpacing = Convert.ToInt16(line.Substring(4));
                        else
                            multipleLineSpacing = 2;
                        break;
                    case ":SS":
                    case ".SS":
                        multipleLineSpacing = 1;
                        break;
                    case ".SP":
                        try {
                            // No-space mode suppresses the blank lines, but .SP still flushes;
                            // with toBuffer true the blanks queue as "\n" entries and are written
                            // after the pending text.
                            if (!noSpaceMode) {
                                int spN = 1;
                                if (line.Length > 4)
                                    spN = Convert.ToInt16(line.Substring(4));

                                for (; spN > 0; spN--)
                                    WriteLine("\n", toBuffer);
                            }
                            FlushTextBuffer();
                        } catch { }
                        break;
                    case ":SP":
                        try {
                            if (!noSpaceMode) {
                                int spN = 1;
                                if (line.Length > 4)
                                    spN = Convert.ToInt16(line.Substring(4));

                                for (; spN > 0; spN--)
                                    WriteLine("\n", toBuffer);
                            }
                        } catch { }
                        break;
                    case ":NS":
                    case ".NS":
                        noSpaceMode = true;
                        break;
                    case ":RS":
                    case ".RS":
                        noSpaceMode = false;
                        break;
                    case ".LN":
                    case ":LN":
                        // A missing or non-numeric width leaves the current value.
                        try { currentLineLength = Convert.ToInt16(line.Substring(4)); } catch { }
                        break;
                    case ".IN":
                        // Flushing first makes the new indent apply only to later text. .IN adds
                        // its signed value, and a bare or unreadable parameter resets the indent
                        // to 0; :IN sets an absolute value.
                        FlushTextBuffer();
                        try { currentIndentValue += Convert.ToInt16(line.Substring(4)); } catch { currentIndentValue = 0; }
                        break;
                    case ":IN":
                        try { currentIndentValue = Convert.ToInt16(line.Substring(4)); } catch { currentIndentValue = 0; }
                        break;
                    case ".DM":
                    case ":DM":
                        // The name is everything after the separator, and it can be called as a
                        // command only if it has two characters. For a name already defined, Add
                        // throws and the exception is swallowed, leaving currentMacroName
                        // unchanged while definigMacro stays set.
                        definigMacro = true;
                        try {
                            string name = line.Substring(4);
                            macros.Add(name, new List<string>());
                            currentMacroName = name;
                        } catch { }
                        break;
                    case ".AM":
                    case ":AM":
                        try {
                            string name = line.Substring(4);
                            // An unknown name is ignored, so appending needs an existing macro.
                            if (macros.ContainsKey(name)) {
                                definigMacro = true;
                                currentMacroName = name;
                            }
                        } catch { }
                        break;
                    case ".RM":
                    case ":RM":
                        try {
                            string name = line.Substring(4);
                            macros.Remove(name);
                        } catch { }
                        break;
                    case ":AT":
                    case ".AT":
                        // Expects exactly ".AT line macro" with single spaces; a later .AT for the
                        // same line replaces its macro. A non-numeric line number throws out of
                        // Process.
                        string[] at = line.Split(' ');
                        if (at.Length == 3) {
                            string macroName = at[2];
                            string trapLine = at[1];
                            if (!traps.ContainsKey(Convert.ToInt16(trapLine)))
                                traps.Add(Convert.ToInt16(trapLine), macroName);
                            else
                                traps[Convert.ToInt16(trapLine)] = macroName;
                        }
                        break;
                    default:
                        // Any other command is tried as a call of the macro named by its two
                        // letters, case as written, and built-in names above take precedence. The
                        // macro's lines are processed recursively with the same toBuffer; an
                        // unknown name, or a longer token, is printed as text.
                        String macroCallName = line.Substring(1, 2);
                        if (line.StartsWith(".") || line.StartsWith(":"))   //executes a macro 
                            if (line.Length == 3 || (line.Length > 3 && line.Substring(3, 1) == " ")) {
                                if (macros.ContainsKey(macroCallName))
                                    foreach (string item in macros[macroCallName])
                                        Process(item, toBuffer);
                                else
                                    WriteLine(line, toBuffer);
                            } else
                                WriteLine(line, toBuffer);
                        else
                            WriteLine(line, toBuffer);
                        break;
                }
            }
        }
    }
}
