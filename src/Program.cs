/*
 * Finds the installed products related to a fixed set of MSI upgrade codes and removes each one
 * silently through msiexec. Main reads two command-line flags, lists the products for each upgrade
 * code through the msi.dll export, gathers them into one list, asks for confirmation unless told
 * not to, then uninstalls them in order. Every exit in Main goes through ExitWithCode, which reads
 * the auto-close flag, so the flags are parsed before any exit path can run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace TordaRix
{
    /// <summary>
    /// The values match Windows error codes returned by the MSI call and by msiexec. Codes not
    /// named here print as plain numbers when cast to this enum.
    /// </summary>
    internal enum WinReturnCodes
    {
        ERROR_SUCCESS = 0,
        ERROR_NOT_ENOUGH_MEMORY = 8,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_NO_MORE_ITEMS = 259,
        ERROR_BAD_CONFIGURATION = 1610,
        ERROR_SUCCESS_REBOOT_REQUIRED = 3010
    }

    internal class Program
    {
        /// <summary>
        /// Products are found by upgrade code rather than by product code, so every installed
        /// version that shares one of these codes is matched.
        /// </summary>
        private static readonly string[] GatewayUpgradeCodes =
        {
            "{E5276F50-E055-451D-9665-49B740851388}",
            "{9C7319B1-1A63-4254-9D1D-4FE1FA3FF605}"
        };
        private static bool _autoClose = false;
        private static bool _noConfirm = false;

        [DllImport("msi.dll")]
        static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int lProductIndex, StringBuilder lpProductBuf);

        public static IEnumerable<string> EnumRelatedProducts(string upgradeCode)
        {
            var index = 0;
            WinReturnCodes returnCode;
            do
            {
                // A capacity of 39 fits a 38-character braced GUID plus the terminating null that
                // the MSI call writes.
                var productCode = new StringBuilder(39);
                // The index goes up by one per call. The loop ends on the first result that is not
                // success, so an unexpected error is printed and cuts the list short.
                returnCode = (WinReturnCodes)MsiEnumRelatedProducts(upgradeCode, 0, index++, productCode);
                if (returnCode == WinReturnCodes.ERROR_SUCCESS)
                {
                    yield return productCode.ToString();
                }
                else if (returnCode != WinReturnCodes.ERROR_NO_MORE_ITEMS)
                {
                    Console.WriteLine(string.Format("MsiEnumRelatedProducts error: {0}", returnCode));                    
                }
            } while (returnCode == WinReturnCodes.ERROR_SUCCESS);
        }

        private static void Main(string[] args)
        {
            try {
                Console.WriteLine("ALNOLIX GATEWAY UNINSTALL TOOL");
                Console.WriteLine("This tool will try to uninstall all versions of the Alnolix Gateway from your system.");                
                Console.WriteLine("Make sure you're running it as Administrator.");
                Console.WriteLine("-------------------------------");

                 // Trimming and lowercasing let "--AutoClose" or a padded " --autoclose " match as
                 // well.
                 _autoClose = args is null ? false : args.Any(a => a.Trim().ToLower() == "--autoclose");
                _noConfirm = args is null ? false : args.Any(a => a.Trim().ToLower() == "--noconfirm");

                var foundProducts = new List<string>();
                foreach (var code in GatewayUpgradeCodes)
                {
                    Console.WriteLine("Searching for installed versions with upgrade code: " + code);
                    var products = EnumRelatedProducts(code);
                    // Count() walks the lazy sequence once and the foreach below walks it again,
                    // so MsiEnumRelatedProducts runs for each pass.
                    Console.WriteLine(string.Format("Found {0} versions:", products.Count()));
                    foreach (var p in products)
                    {
                        Console.WriteLine(p);
                        foundProducts.Add(p);
                    }
                }
                Console.WriteLine("-------------------------------");

                if (!foundProducts.Any())
                {
                    Console.WriteLine("No Alnolix Gateway versions found.");
                }
                else
                {
                    Console.WriteLine(string.Format("{0} Alnolix Gateway versions will be uninstalled.", foundProducts.Count()));
                
                    if (!_noConfirm)
                    {    
                        Console.Write("Press 'Y' to confirm and proceed... ");
                        var key = Console.ReadKey();
                        Console.WriteLine();
                        // Only 'y' or 'Y' goes on. ExitWithCode ends the process, so no uninstall
                        // starts after any other key.
                        if (key.KeyChar.ToString().ToLower() != "y")
                        {
                            Console.WriteLine("Aborting...");
                            ExitWithCode(1);
                        }
                    }

                    foreach (var p in foundProducts)
                    {
                        Console.WriteLine("Uninstalling " + p);
                        // /x with a product code removes that product, and /q hides its user
                        // interface.
                        var process = Process.Start("msiexec", "/q /x " + p);
                        // Each uninstall is waited for until msiexec ends. A failure stops the
                        // whole run, leaving later products installed while earlier ones are
                        // already removed.
                        process.WaitForExit();                    

                        if (!process.HasExited)
                        {
                            Console.WriteLine("ERROR: msiexec timeout");
                            ExitWithCode(1);
                        }
                        else if (process.ExitCode != (int)WinReturnCodes.ERROR_SUCCESS && process.ExitCode != (int)WinReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED)
                        {
                            Console.WriteLine(string.Format("ERROR: msiexec exit code: {0}", process.ExitCode));
                            ExitWithCode(1);
                        }
                    }
                }
                // Reached both when no products were found and after every uninstall succeeded.
                ExitWithCode(0);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("ERROR: {0}", ex.Message));
                ExitWithCode(1);
            }            
        }

        /// <summary>
        /// Never returns, because Environment.Exit ends the process. Unless --autoclose was given,
        /// it first waits for a key press.
        /// </summary>
        private static void ExitWithCode(int returnCode)
        {
            if (!_autoClose)
            {
                Console.WriteLine("-------------------------------");
                Console.WriteLine("Press any key to close...");
                Console.ReadKey();
            }
            System.Environment.Exit(returnCode);
        }
    }
}
