/*
 * Runs the external TFPconsole.exe, found in a textfrompdf folder beside the executable, on one
 * PDF. It waits for the program to finish and reads the UTF-8 text file it writes into the
 * collection's temp folder. ChangeErrorMode sets the Windows error mode for the duration of the
 * run and restores the previous mode on dispose. Child processes inherit that mode, so a failure
 * in the tool does not raise system error dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace indexer
{
    class textfrompdf
    {
        public struct ChangeErrorMode : IDisposable
        {
            private int _oldMode;

            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            private static extern int SetErrorMode(int newMode);

            public ChangeErrorMode(ErrorModes mode)
            {
                // SetErrorMode returns the previous mode, which Dispose restores. Off Win32NT the
                // call is skipped and Dispose skips the restore too.
                _oldMode = Environment.OSVersion.Platform == PlatformID.Win32NT ? SetErrorMode((int)mode) : 0;
            }

            void IDisposable.Dispose()
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetErrorMode(_oldMode);
            }
        }

        [Flags]
        public enum ErrorModes : int
        {
            Default = 0x0,
            FailCriticalErrors = 0x1,
            NoGpFaultErrorBox = 0x2,
            NoAlignmentFaultExcept = 0x4,
            NoOpenFileErrorBox = 0x8000
        }

        public static string ExtractText(string pdfFile)
        {
            string txt = "";
            string fileLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The install folder is found by cutting the assembly path just before "tabuladx.exe".
            // If the running executable has another name, the whole process exits with code 1.
            int idx = fileLoc.IndexOf("tabuladx.exe");
            if (idx < 0)
            {
                tabuladxcl.doOut("Could not find autobahndx.exe in location string");
                Environment.Exit(1);
            }
            fileLoc = fileLoc.Substring(0, idx);
            string TFPConsoleLoc = fileLoc + "/textfrompdf/TFPconsole.exe";

            string outputFile = tabuladxcl.appLocation + "/collections/" + tabuladxcl.collectionID + "/temp/" + Path.GetFileNameWithoutExtension(pdfFile) + ".txt";
            if (tabuladxcl.debug) tabuladxcl.doOut("SB Index - " + pdfFile + "/" + outputFile);
            using (new ChangeErrorMode(ErrorModes.FailCriticalErrors | ErrorModes.NoGpFaultErrorBox))
            {
                try
                {
                    // Both paths are wrapped in double quotes so that paths containing spaces each
                    // stay a single argument.
                    ProcessStartInfo psi = new ProcessStartInfo(TFPConsoleLoc, " \"" + pdfFile + "\" \"" + outputFile + "\"");
                    psi.ErrorDialog = true;
                    psi.RedirectStandardOutput = true;
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    Process p = new Process();
                    p.StartInfo = psi;
                    p.Start();
                    // Standard output is read to the end before WaitForExit, so the child cannot
                    // block on a full output pipe.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // The file is read before the exit code is checked. A nonzero exit therefore
                    // returns empty text even when a file was read, and a missing file throws into
                    // the catch, which also returns empty text.
                    TextReader tr = new StreamReader(outputFile, System.Text.Encoding.UTF8);
                    txt = tr.ReadToEnd();

                    txt = txt.Replace('&', ' ');
                    txt = txt.Replace('<', ' ');
                    txt = txt.Replace('>', ' ');
                    txt = txt.Replace('\"', ' ');
                    txt = txt.Replace('\'', ' ');
                     
                    tr.Close();
                    if (tabuladxcl.debug) tabuladxcl.doOut("Return Status : " + p.ExitCode);
                    if (p.ExitCode != 0) {
                        tabuladxcl.doOut("TFPConsole Return Status : " + p.ExitCode);
                        return ""; }
                }
                catch (Exception e)
                {
                    tabuladxcl.doOut("Error Indexing File : " + e.Message);
                    txt = "";
                }
            }

            return txt;
        }
    }
}
