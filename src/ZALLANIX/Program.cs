/*
 * Collects option values, prompting for any not given, then streams the macro file and each input
 * file line by line into one ControlCommand. Lines between a macro definition and ".." are stored
 * rather than run; other commands go to Process and text to WriteLine, both with toBuffer true. At
 * the end the buffer is flushed and the last page padded before the file is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZALLANIX {
    class Program {
        static StreamReader prFile = null;
        static StreamWriter txtFile = null;
        static string inputfilelist = "";
        static string outputfile = "";
        static string macrofile = "";
        /// <summary>
        /// Set by -removeduplinefeeds; every empty line of each file is then dropped before
        /// processing.
        /// </summary>
        static bool removeDupeLineFeeds = false;

        static List<string> files = new List<string>();

        /// <summary>
        /// Unrecognised arguments are ignored. Missing values are asked for on the console with
        /// surrounding quotes trimmed; the macro file defaults to MACRO.TXT, while an empty answer
        /// leaves the input list or output file empty.
        /// </summary>
        static void GetArgs(string[] args) {
            foreach (string arg in args)
                if (arg == "-removeduplinefeeds")
                    removeDupeLineFeeds = true;
                else
                    switch (arg.PadRight(3).Substring(0, 3)) {
                        case "-m=": macrofile = arg.Replace("-m=", ""); break;
                        case "-i=": inputfilelist = arg.Replace("-i=", ""); break;
                        case "-o=": outputfile = arg.Replace("-o=", ""); break;
                    }

            if (macrofile.Length == 0) {
                Console.Write("Enter macro filename (defaults to MACRO.TXT): ");
                macrofile = Console.ReadLine().Trim('"');
                if (macrofile.Length == 0)
                    macrofile = "MACRO.TXT";
            }

            if (inputfilelist.Length == 0) {
                Console.Write("Enter input filename list (comma separated): ");
                string s = Console.ReadLine().Trim('"');
                if (s.Length > 0)
                    inputfilelist = s;
            }

            if (outputfile.Length == 0) {
                Console.Write("Enter output filename (defaults to no output file): ");
                string s = Console.ReadLine().Trim('"');
                if (s.Length > 0)
                    outputfile = s;
            }

            // The macro file is read first, so its definitions exist before any input file.
            if (macrofile.Length > 0)
                files.Add(macrofile);

            // Entries containing '*' are expanded by Directory.GetFiles in their directory, or in
            // the current one when none is given; other entries are kept as written.
            foreach (string s in inputfilelist.Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (s.Contains("*")) {
                    string path = @".\";
                    string file = "";
                    if (s.StartsWith(@"\\") || (s.Length > 1 && s[1] == ':')) {
                        path = Path.GetDirectoryName(s);
                        file = Path.GetFileName(s);
                    } else {
                        path = Path.GetDirectoryName(s);
                        file = Path.GetFileName(s);
                    }

                    if (path == "")
                        path = "." + Path.DirectorySeparatorChar;

                    string[] matchedFiles = Directory.GetFiles(path, file);
                    // Matches in the default directory come back prefixed with ".\", which is
                    // removed.
                    foreach (string matchedFile in matchedFiles)
                        if (matchedFile.StartsWith(@".\"))
                            files.Add(matchedFile.Replace(@".\", ""));
                        else
                            files.Add(matchedFile);
                } else
                    files.Add(s);
        }

        static void Main(string[] args) {
            GetArgs(args);

            // Without an output file the writer stays null, so ControlCommand only echoes to the
            // console.
            if (outputfile.Length > 0)
                txtFile = new StreamWriter(File.Create(outputfile));

            ControlCommand cc = new ControlCommand(txtFile);

            foreach (string prfilename in files) {
                string inputFilename = prfilename;
                // The filtered copy goes to temp.temp, which is deleted first because
                // File.OpenWrite does not truncate an existing file.
                if (removeDupeLineFeeds) {
                    using (prFile = new StreamReader(File.OpenRead(prfilename))) {
                        inputFilename = "temp.temp";
                        if (File.Exists(inputFilename))
                            File.Delete(inputFilename);

                        using (StreamWriter preTempTxtFile = new StreamWriter(File.OpenWrite(inputFilename))) {
                            String line = "";
                            while ((line = prFile.ReadLine()) != null)
                                if (line.Length > 0)
                                    preTempTxtFile.WriteLine(line);
                        }
                    }
                }

                using (prFile = new StreamReader(File.OpenRead(inputFilename))) {
                    String line = "";
                    while ((line = prFile.ReadLine()) != null)
                        if (line.StartsWith(":") || line.StartsWith(".")) {
                            // While a macro is being defined, every line but ".." is stored
                            // verbatim, commands included. Otherwise, short command lines are only
                            // checked for "..", which ends the definition.
                            if (cc.definigMacro && line != "..")
                                cc.macros[cc.currentMacroName].Add(line);
                            else if (line.Length == 2 || (line.Length > 2 && line.Substring(2, 1) == " "))
                                switch (line.ToUpper().Substring(0, 2)) {
                                    case "..":
                                        cc.definigMacro = false;
                                        cc.currentMacroName = "";
                                        break;
                                }
                            else
                                cc.Process(line, true);
                        } else if (cc.definigMacro)
                            cc.macros[cc.currentMacroName].Add(line);
                        else
                            cc.WriteLine(line, true);
                }
            }

            if (txtFile != null) {
                if (cc.txtBuffer.Count > 0)
                    cc.FlushTextBuffer();
                for (int i = cc.currentPageLength - cc.currentLineNumber; i >= 0; i--)
                    cc.WriteLine("\n", false);
                txtFile.Close();
            }
        }


    }
}
