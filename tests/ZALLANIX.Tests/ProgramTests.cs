/*
 * These tests run the built program as its own dotnet process in a fresh temporary folder: they
 * write the macro and input files there, feed text to standard input, and collect both the console
 * text and the lines of out.txt. Format wraps Run with fixed macro, input and output file names,
 * so most tests only compare the lines of the output file. Expected arrays end with empty strings
 * because each page is padded with blank lines up to the page length set by .PL.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZALLANIX.Tests {
    // Each test runs the built program as a user does, in a fresh folder holding the files it wrote,
    // because Program keeps its file list and traps in static fields.
    public class ProgramTests {
        /// <summary>
        /// namesAndTexts holds pairs, a file name followed by its text. The output is null when the
        /// run wrote no out.txt.
        /// </summary>
        static (string console, string[] output) Run(string args, string input, params string[] namesAndTexts) {
            string dir = Directory.CreateTempSubdirectory("zallanix").FullName;
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, namesAndTexts[i]), namesAndTexts[i + 1]);

            // Standard error is captured so that any error text fails the test at the assertion
            // below.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZALLANIX.dll"));
            // The arguments are split on spaces, so no single argument can contain a space. An
            // empty string passes no arguments at all.
            foreach (string arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                start.ArgumentList.Add(arg);
            using (Process program = Process.Start(start)) {
                // Closing input lets any prompt the program still shows read end of input instead
                // of waiting for more.
                program.StandardInput.Write(input);
                program.StandardInput.Close();
                string console = program.StandardOutput.ReadToEnd();
                Assert.Equal("", program.StandardError.ReadToEnd());
                program.WaitForExit();
                string outFile = Path.Combine(dir, "out.txt");
                string[] output = File.Exists(outFile) ? File.ReadAllLines(outFile) : null;
                // The folder is deleted only after out.txt has been read, since the read depends
                // on it.
                Directory.Delete(dir, true);
                return (console, output);
            }
        }

        static string[] Format(string document, string extraArgs = "", string macros = "") =>
            Run("-m=m.txt -i=d.txt -o=out.txt " + extraArgs, "", "m.txt", macros, "d.txt", document).output;

        [Fact]
        public void WildcardInputList() {
            // Both files are matched by the wildcard. With .PL 3 the output holds the two lines
            // and one padding line, and their order is not checked.
            string[] output = Run("-m=m.txt -i=part*.txt -o=out.txt", "", "m.txt", ".PL 3\n.NF\n", "part1.txt", "first\n", "part2.txt", "second\n").output;
            Assert.Equal(3, output.Length);
            Assert.Contains("first", output);
            Assert.Contains("second", output);
            // An -h flag or a trailing comma in the list does not change the output.
            Assert.Equal(new[] { "text", "", "" }, Run("-h -m=m.txt -i=part1.txt -o=out.txt", "", "m.txt", ".PL 3\n.NF\n", "part1.txt", "text\n").output);
            Assert.Equal(new[] { "text", "", "" }, Run("-m=m.txt -i=part1.txt, -o=out.txt", "", "m.txt", ".PL 3\n.NF\n", "part1.txt", "text\n").output);
        }

        [Fact]
        public void PromptsAndDefaultMacroFile() {
            var (console, output) = Run("", "\npart1.txt\nout.txt\n", "MACRO.TXT", ".PL 3\n.NF\n.DM HD\nHeader\n..\n.AT 1 HD\n", "part1.txt", "text\n");
            // Prompts end without a newline, so they run together on the console.
            Assert.StartsWith("Enter macro filename (defaults to MACRO.TXT): Enter input filename list (comma separated): Enter output filename (defaults to no output file): ", console);
            Assert.Equal(new[] { "Header", "text", "" }, output);
        }

        [Fact]
        public void FillsJustifiesAndPadsPages() {
            // The words of the first line are 23 characters with 5 gaps, giving 28 characters at
            // single spacing. The 2 extra spaces go to the leftmost gaps there, and on the second
            // line the extra space goes to the rightmost gap.
            Assert.Equal(new[] {
                "A  paragraph  is filled to the",
                "line length, and then each  of",
                "its  lines  but  the  last  is",
                "justified with spaces.",
                "", ""
            }, Format(".PL 6\n.LN 30\nA paragraph is filled to the line length, and then each of its lines but the last is justified with spaces.\n"));
        }

        [Fact]
        public void PreviewsOnConsoleWithoutOutputFile() {
            // The empty answer declines an output file, so the text goes to the console with no
            // page padding. With no .LN, #L shows 65.
            var (console, output) = Run("-m=m.txt -i=d.txt", "\n", "m.txt", "", "d.txt", "Line #N of #L\n.SP 2\nEnd.\n");
            Assert.Null(output);
            Assert.Equal("Enter output filename (defaults to no output file): Line 1 of 65\n\n\nEnd.\n", console);
        }

        [Fact]
        public void BreakAndFillModes() {
            // .NF keeps runs of spaces and leading blanks as typed. The .BR ends the filled
            // paragraph, so its last line is not justified.
            Assert.Equal(new[] {
                "Kept   as    is",
                "  indented line",
                "Filled  again  with  words and",
                "more words here.",
                "Short line",
                "End.",
                "", ""
            }, Format(".PL 8\n.LN 30\n.NF\nKept   as    is\n  indented line\n.FI\nFilled again with words\nand more words here.\n.BR\nShort line\n.BR\nEnd.\n"));
        }

        [Fact]
        public void CentredAndFlushRightModes() {
            // Centred lines get the floor of half the leftover width in front: 30 - 19 = 11 gives
            // 5 spaces. Right mode pads "Right mode text goes here", which is 25 characters, with
            // 5 spaces.
            Assert.Equal(new[] {
                " Centred mode text goes here", " across several words to fill", "     more than one line.",
                "     Right mode text goes here", "  across several words to fill", "           more than one line.",
                "", ""
            }, Format(".PL 8\n.LN 30\n.JU C\nCentred mode text goes here across several words to fill more than one line.\n.BR\n" +
                ".JU R\nRight mode text goes here across several words to fill more than one line.\n.BR\n"));
        }

        [Fact]
        public void SpacingAndNoSpaceMode() {
            // After .MS each line is followed by a blank. After .NS the .SP 3 prints nothing.
            Assert.Equal(new[] { "a", "", "", "b", "", "c", "", "d", "e", "f", "", "" },
                Format(".PL 12\n.NF\na\n.SP 2\nb\n.MS\n.BR\nc\n.BR\n.SS\nd\n.NS\n.SP 3\ne\nf\n"));
            // On a 3-line page the blank after b falls at the page end and is not carried onto
            // page 2.
            Assert.Equal(new[] { "a", "", "b", "c", "", "" }, Format(".PL 3\n.MS\na\n.BR\nb\n.BR\nc\n"));
        }

        [Fact]
        public void NewPageNeedAndPageNumbers() {
            // .NL 3 finds only 2 lines left, so it pads the page and d starts page 2. .PN 9
            // numbers that page, so after .PG, #% shows 10.
            Assert.Equal(new[] { "a", "b", "c", "", "", "d", "", "", "", "", "e 10", "", "", "", "" },
                Format(".PL 5\n.NF\na\nb\nc\n.BR\n.NL 3\nd\n.BR\n.PN 9\n.PG\ne #%\n"));
        }

        [Fact]
        public void CentresTheNextLines() {
            // "Title" leaves 25 spaces and gets 12 in front. The third line is no longer centred.
            Assert.Equal(new[] { "            Title", "        Sub title here", "Normal text line.", "", "" },
                Format(".PL 5\n.LN 30\n.CE 2\nTitle\nSub title here\nNormal text line.\n"));
        }

        [Fact]
        public void Indentation() {
            // The indent counts within the 30-character line. :IN 2 indents only the next line,
            // and .IN with no number returns to the margin.
            Assert.Equal(new[] {
                "    Indented   paragraph  text", "    goes on for  a  number  of", "    words   to   see   how", "    indentation fills out.",
                "  One line.", "Back at the margin.", "", ""
            }, Format(".PL 8\n.LN 30\n.IN 4\nIndented paragraph text goes on for a number of words to see how indentation fills out.\n" +
                ".IN\n:IN 2\nOne line.\n.IN\nBack at the margin.\n"));
        }

        [Fact]
        public void DefineAppendRunAndRemoveMacros() {
            // .AM adds a line to TI. For the unknown NO, the body is printed as text. After .RM,
            // .TI is printed literally.
            Assert.Equal(new[] {
                "", "My title line", "Second line of it",
                "", "My title line", "Second line of it", "An added line",
                "Body of an unknown macro", ".TI", "End.", "", ""
            }, Format(".PL 12\n.NF\n.TI\n.AM TI\nAn added line\n..\n.TI\n.AM NO\nBody of an unknown macro\n..\n.RM TI\n.TI\nEnd.\n",
                "", ".DM TI\n.SP 1\nMy title line\nSecond line of it\n..\n"));
            // Words after a macro call are not printed.
            Assert.Equal(new[] { "My title", "", "" }, Format(".PL 3\n.NF\n.TI with words after it\n", "", ".DM TI\nMy title\n..\n"));
        }

        [Fact]
        public void HeaderTrapOnEveryPage() {
            // The header trap line counts toward the 4-line page length.
            Assert.Equal(new[] { "Page 1", "a", "b", "c", "Page 2", "d", "e", "" },
                Format(".PL 4\n.NF\na\nb\nc\nd\ne\n", "", ".DM HD\nPage #%\n..\n.AT 1 HD\n"));
            Assert.Equal(new[] { "Page 1", "", "a", "b", "Page 2", "", "c", "" },
                Format(".PL 4\n.NF\na\nb\nc\n", "", ".DM HD\nPage #%\n.SP 1\n..\n.AT 1 HD\n"));
        }

        [Fact]
        public void SymbolsAndEscapes() {
            DateTime today = DateTime.Now;
            // \# prints #, and \\ prints \, both in the middle of a line and at its end.
            Assert.Equal(new[] {
                $"  at 3: {today.Day:D2}/{today.Month:D2}/{today.Year} i2 l30 n1 o7 p4 pg1",
                "  Escapes # and \\ inside, and at the end #", "  ends in \\", ""
            }, Format(".PL 4\n.LN 30\n.LM 7\n.NF\n:IN 2\nat #C: #D/#M/#Y i#I l#L n#N o#O p#P pg#%\n" +
                "Escapes \\# and \\\\ inside, and at the end \\#\nends in \\\\\n"));
        }

        [Fact]
        public void CommentsAndIgnoredCommandsPrintNothing() {
            // The comment, .UL and :TM lines produce no output lines here.
            Assert.Equal(new[] { "a", "b", "", "" }, Format(".PL 4\n.NF\na\n.* a comment\n.UL underlined text\n:TM 3\nb\n"));
        }

        [Fact]
        public void RemoveDupLineFeedsDropsBlankLines() {
            string document = ".PL 4\n.NF\na\n\nb\n";
            Assert.Equal(new[] { "a", "", "b", "" }, Format(document));
            // The flag drops the blank input line, and the page is still padded to 4 lines.
            Assert.Equal(new[] { "a", "b", "", "" }, Format(document, "-removeduplinefeeds"));
        }
    }
}
