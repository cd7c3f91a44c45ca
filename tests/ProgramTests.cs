using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TordaRix.Tests
{
    /// <summary>
    /// Each test starts the built program as a user does, under script so that Console.ReadKey has
    /// a terminal, against the Windows Installer stand-ins in stubs/ and a products file of its own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string GatewayCode = "{E5276F50-E055-451D-9665-49B740851388}";
        private const string OtherGatewayCode = "{9C7319B1-1A63-4254-9D1D-4FE1FA3FF605}";
        private const string First = "{11111111-1111-1111-1111-111111111111}";
        private const string Second = "{22222222-2222-2222-2222-222222222222}";
        private const string Third = "{33333333-3333-3333-3333-333333333333}";
        /// <summary>
        /// GetTempFileName creates an empty file, so a Run with no products leaves it empty.
        /// </summary>
        private readonly string _products = Path.GetTempFileName();
        /// <summary>
        /// Either empty or a directory followed by ":", so it can be prepended to PATH as it
        /// stands.
        /// </summary>
        private string _aheadOfStubs = "";

        public void Dispose()
        {
            File.Delete(_products);
        }

        private (string Output, int ExitCode) Run(string keys, string args, params string[] products)
        {
            // Each line is an upgrade code, a space, then a product code. Each Run overwrites the
            // file.
            File.WriteAllLines(_products, products);
            // Climbs four levels from the test output directory to find stubs/.
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            var program = Path.Combine(AppContext.BaseDirectory, "TordaRix.dll");
            // script gives the program a pseudo-terminal so Console.ReadKey works. -e passes on
            // the program's exit code, and /dev/null discards the typescript.
            var info = new ProcessStartInfo("script", string.Format("-qec \"dotnet {0} {1}\" /dev/null", program, args))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.Environment["MSI_PRODUCTS"] = _products;
            info.Environment["LD_LIBRARY_PATH"] = stubs;
            // Directories in _aheadOfStubs come first, so a wrapper there shadows the stub
            // msiexec.
            info.Environment["PATH"] = _aheadOfStubs + stubs + ":" + info.Environment["PATH"];
            using (var process = Process.Start(info))
            {
                // Output is read asynchronously before any keys are written, so a full output pipe
                // cannot stall the program while the test waits.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(keys);
                process.StandardInput.Flush();
                Assert.True(process.WaitForExit(60000), "the program did not end");
                // The terminal turns each newline into "\r\n". Stripping "\r" lets the assertions
                // use plain "\n".
                return (output.Result.Replace("\r", ""), process.ExitCode);
            }
        }

        [Fact]
        public void UninstallsEveryVersionUnderBothUpgradeCodes()
        {
            // The lowercase copy of GatewayCode must still group Second with First, giving the
            // count of 2 asserted below.
            var (output, exitCode) = Run("", "--noconfirm --autoclose",
                GatewayCode + " " + First, GatewayCode.ToLower() + " " + Second, OtherGatewayCode + " " + Third);

            Assert.Contains(string.Format("{0}\nFound 2 versions:\n{1}\n{2}\n", GatewayCode, First, Second), output);
            Assert.Contains(string.Format("{0}\nFound 1 versions:\n{1}\n", OtherGatewayCode, Third), output);
            Assert.Contains("3 Alnolix Gateway versions will be uninstalled.", output);
            Assert.Equal(0, exitCode);
            Assert.Empty(File.ReadAllText(_products));

            // An uninstall that takes longer than ten seconds (a msiexec that sleeps, then hands on to
            // the stand-in) is waited for, not cut short.
            var slow = Directory.CreateTempSubdirectory().FullName;
            // `${PATH#*:}` drops the wrapper's own directory from PATH, so exec reaches the stub
            // msiexec and not itself.
            File.WriteAllText(Path.Combine(slow, "msiexec"), "#!/bin/sh\nsleep 11\nPATH=${PATH#*:} exec msiexec \"$@\"\n");
            File.SetUnixFileMode(Path.Combine(slow, "msiexec"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            _aheadOfStubs = slow + ":";
            (output, exitCode) = Run("", "--noconfirm --autoclose", GatewayCode + " " + First);
            Directory.Delete(slow, true);

            Assert.DoesNotContain("ERROR", output);
            Assert.Equal(0, exitCode);
            Assert.Empty(File.ReadAllText(_products));
        }

        [Fact]
        public void NothingInstalled()
        {
            var (output, exitCode) = Run("", "--autoclose");

            Assert.Contains("No Alnolix Gateway versions found.", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void PromptsForConfirmationAndBeforeClosing()
        {
            // "n" declines the confirmation and "x" answers the closing prompt.
            var (output, exitCode) = Run("nx", "", GatewayCode + " " + First);

            Assert.Contains("Press 'Y' to confirm and proceed... ", output);
            Assert.Contains("Aborting...\n-------------------------------\nPress any key to close...", output);
            Assert.DoesNotContain("Uninstalling", output);
            Assert.Equal(1, exitCode);
            Assert.Contains(First, File.ReadAllText(_products));

            (output, exitCode) = Run("Yx", "", GatewayCode + " " + First);

            Assert.Contains("Uninstalling " + First, output);
            Assert.Contains("Press any key to close...", output);
            Assert.Equal(0, exitCode);
            Assert.Empty(File.ReadAllText(_products));
        }

        [Fact]
        public void StopsWhenMsiexecFails()
        {
            // First is listed under both upgrade codes, so the test expects the second attempt to
            // uninstall it to end in msiexec exit code 1.
            var (output, exitCode) = Run("", "--noconfirm --autoclose",
                GatewayCode + " " + First, OtherGatewayCode + " " + First);

            Assert.Contains("ERROR: msiexec exit code: 1", output);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void ReportsABadProductsFile()
        {
            // The line has no upgrade-code and product-code pair. The error must be reported, but
            // the run still ends with exit code 0.
            var (output, exitCode) = Run("", "--noconfirm --autoclose", "not a product");

            Assert.Contains("MsiEnumRelatedProducts error: ERROR_BAD_CONFIGURATION", output);
            Assert.Contains("No Alnolix Gateway versions found.", output);
            Assert.Equal(0, exitCode);
        }
    }
}
