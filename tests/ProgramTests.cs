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

        readonly string dir = Directory.CreateTempSubdirectory("udtt-").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        string Run(string controlFile)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TestApp_UDTT.dll"));
            start.ArgumentList.Add(controlFile);
            using var process = Process.Start(start);
            string stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return stdout;
        }

        [Fact]
        public void MissingControlFileIsLoggedAndNoOutputIsWritten()
        {
            string missing = Path.Combine(dir, "missing.txt");

            string stdout = Run(missing);

            Assert.Contains("ERROR: Control file not found: " + missing, File.ReadAllText(Path.Combine(dir, LogFile)));
            Assert.Equal(new[] { LogFile }, Directory.GetFiles(dir).Select(Path.GetFileName));
            Assert.EndsWith("DONE", stdout.TrimEnd());
        }
    }
}
