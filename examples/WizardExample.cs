/*
 * Drives the installer's statistics calls without a window. It prints the configured minimum
 * platform version, initialises statistics and sends the computer-info event, and records a page
 * path that includes one step back. It then sets the product choice, sends the events and prints
 * the statistics file path.
 */
using System;
using System.IO;
using System.Threading;
using MobileSmartsShop15.InstallWizard;
using MobileSmartsShop15.InstallWizard.Statistics;

namespace Examples
{
    /// <summary>
    /// wizard: plays the installer window's part for its configuration and statistics.
    /// </summary>
    static class WizardExample
    {
        public static void Run(string[] args)
        {
            Console.WriteLine("Minimum platform version: " + InstallerConfiguration.Load().MinPlatformVersion);

            RetailStatistics.InitStatistics();
            ComputerInfoEvent.Send();

            string[] path = { "Welcome", "License", "SelectGroupConfType", "SelectProductConfType" };
            foreach (string page in path)
            {
                Step(page, true);
            }
            // After the four forward pages the path goes back to SelectGroupConfType, then forward
            // again to SelectProductConfType and Finish.
            Step("SelectGroupConfType", false);
            Step("SelectProductConfType", true);
            Step("Finish", true);

            RetailStatistics.ProductGroup = "Retail";
            RetailStatistics.ProductConfiguration = "Shop15";
            RetailStatistics.ProductLevel = "Shop15Standard";
            RetailStatistics.PlatformUpdateChoice = RetailStatistics.PlatformUpdate.FIRST_INSTALL;
            RetailStatistics.SendEvents(1);

            Console.WriteLine("Statistics file: " + Path.Combine(Path.GetTempPath(), RetailStatistics.SQLITE_FILENAME));
        }

        static void Step(string page, bool forward)
        {
            Console.WriteLine((forward ? "Next: " : "Back: ") + page);
            RetailStatistics.AddPage(page, forward);
            // Pauses 300 ms after each recorded page, so successive pages are spaced apart in
            // time.
            Thread.Sleep(300);
        }
    }
}
