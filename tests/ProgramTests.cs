/*
 * Tests the built program end to end. Each test writes a pipe-separated control file (connection
 * string, journal file, output file, a last field) and its inputs into a private temporary
 * directory. It then starts the program and checks the output file, the log file, or the batches a
 * fake ledger server recorded. Tests share no state except their own directory, which Dispose
 * removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TestApp_UDTT.Tests
{
    /// <summary>
    /// Runs the built program as its users do, as its own process with one control file argument, in a
    /// fresh working directory that holds the files each test writes.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        // On Linux the program's Windows log path is a file of this literal name in the working directory.
        const string LogFile = "d:\\payday\\datafiles\\bcxsql_error_Line.csv";

        /// <summary>
        /// Built once per test-class instance, and xUnit makes a new instance for each test, so
        /// tests never see each other's files.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("udtt-").FullName;

        /// <summary>
        /// The recursive delete also removes the log file and anything else the program wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        string Run(string controlFile)
        {
            // Making the temp directory the working directory lets the control file name its
            // inputs and outputs by bare relative names. Only standard output is captured.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TestApp_UDTT.dll"));
            start.ArgumentList.Add(controlFile);
            using var process = Process.Start(start);
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // leave both processes waiting on each other.
            string stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return stdout;
        }

        // A journal line of 615 characters: reference, date and amount (27 characters), the six debit SCOA
        // GUIDs, the six credit ones, and blanks for the codes.
        static string JournalLine(string head, string[] guids) =>
            head + string.Concat(guids.Take(6).Select(g => g.PadRight(40))) + new string(' ', 40)
            + string.Concat(guids.Skip(6).Select(g => g.PadRight(40))) + new string(' ', 68);

        /// <summary>
        /// Twelve GUIDs: JournalLine puts the first six in the debit block and the last six in the
        /// credit block.
        /// </summary>
        static string[] NewGuids() => Enumerable.Range(0, 12).Select(_ => Guid.NewGuid().ToString()).ToArray();

        [Fact]
        public void PostsJournalThroughLedgerAndWritesBatchFigures()
        {
            var ledger = new LedgerServer.Server(0);
            string[] guids = NewGuids();
            // The second line's amount field holds an 'x', so its records should fail validation
            // while the first line's pass.
            File.WriteAllLines(Path.Combine(dir, "journal.txt"), new[]
            {
                JournalLine("24030007" + "20240315" + "00001234567", guids),
                JournalLine("24030008" + "20240315" + "0000009x050", NewGuids()),
            });
            File.WriteAllText(Path.Combine(dir, "control.txt"),
                $"Server=127.0.0.1,{ledger.Port};User Id=ledger;Password=ledger|journal.txt|output.txt|01");

            Run("control.txt");

            // Two journal lines become four records, a debit and a credit per line, so two
            // validated plus two failed gives a FAILED batch.
            Assert.Equal(new[] { "Batch Status: FAILED", "Batch Number: 1", "Records Received: 4", "Records Validated: 2", "Records FAILED: 2" },
                File.ReadAllLines(Path.Combine(dir, "output.txt")));
            var rows = ledger.Batches[1];
            Assert.Equal(4, rows.Count);
            Assert.Equal(new object[] { 1L, "202403", "40", "01", "012403010007" }, rows[0].Take(5));
            Assert.Equal(20240315, rows[0][8]);
            Assert.Equal(guids.Take(6).Select(g => g.PadRight(40)), rows[0].Skip(9).Take(6).Cast<string>());
            // The amount field 00001234567 reads as 12345.67, two implied decimals, and lands in
            // the debit column of the first row.
            Assert.Equal(new object[] { 12345.67, 0.0 }, rows[0].Skip(25).Take(2));
            // The second row is the credit side: it is numbered 2, holds the last six GUIDs and
            // has the amount in the other column.
            Assert.Equal(2L, rows[1][0]);
            Assert.Equal(guids.Skip(6).Select(g => g.PadRight(40)), rows[1].Skip(9).Take(6).Cast<string>());
            Assert.Equal(new object[] { 0.0, 12345.67 }, rows[1].Skip(25).Take(2));
        }

        [Fact]
        public void FailedRunReplacesPreviousOutput()
        {
            File.WriteAllText(Path.Combine(dir, "output.txt"), "Batch Status: SUCCESS" + Environment.NewLine);
            File.WriteAllLines(Path.Combine(dir, "journal.txt"), new[] { JournalLine("24030007" + "20240315" + "00001234567", NewGuids()) });
            // An unknown connection-string key is expected to raise ArgumentException, which
            // replaces the old output with a two-line error.
            File.WriteAllText(Path.Combine(dir, "control.txt"), "Server=127.0.0.1,14330;Bogus Key=1|journal.txt|output.txt|01");

            Run("control.txt");

            var lines = File.ReadAllLines(Path.Combine(dir, "output.txt"));
            Assert.Equal(2, lines.Length);
            Assert.Equal("ERROR TYPE: System.ArgumentException", lines[0]);
            Assert.StartsWith("Message: ", lines[1]);

            // A journal line shorter than the record ends the run before any call; no earlier status is left.
            File.WriteAllText(Path.Combine(dir, "output.txt"), "Batch Status: SUCCESS" + Environment.NewLine);
            // Sixteen characters is far short of the 615-character record.
            File.WriteAllText(Path.Combine(dir, "journal.txt"), "2403000720240315" + Environment.NewLine);
            File.WriteAllText(Path.Combine(dir, "control.txt"), "Server=127.0.0.1,14330|journal.txt|output.txt|01");

            Run("control.txt");

            Assert.Equal("", File.ReadAllText(Path.Combine(dir, "output.txt")));
        }

        [Fact]
        public void MissingControlFileIsLoggedAndNoOutputIsWritten()
        {
            string missing = Path.Combine(dir, "missing.txt");

            string stdout = Run(missing);

            Assert.Contains("ERROR: Control file not found: " + missing, File.ReadAllText(Path.Combine(dir, LogFile)));
            // Only the log file exists afterwards, so no output file was created.
            Assert.Equal(new[] { LogFile }, Directory.GetFiles(dir).Select(Path.GetFileName));
            // The program prints DONE even when the control file is missing.
            Assert.EndsWith("DONE", stdout.TrimEnd());
        }
    }
}
