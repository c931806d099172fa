/*
 * Asks CheckUpdate for a version of the product newer than the one given and prints its version,
 * file, release date and description, or says none was found.
 */
using System;
using Alnotor.Infrastructure;

namespace Examples
{
    /// <summary>
    /// update &lt;base url&gt; &lt;product&gt; &lt;current version&gt; [tags]: asks an update server for a newer version.
    /// </summary>
    static class UpdateExample
    {
        public static void Run(string[] args)
        {
            CheckUpdate.UpdatesBasePath = args[0];
            // The tags argument is optional and is passed as an empty string when absent. A null
            // result means no newer version.
            var found = CheckUpdate.IsUpdateAvailableFullInfo(args[1], new Version(args[2]), args[1], args.Length > 3 ? args[3] : "");
            if (found == null)
            {
                Console.WriteLine("No newer version than " + args[2]);
                return;
            }
            Console.WriteLine("Version: " + found.Version);
            Console.WriteLine("File: " + found.FilePath);
            Console.WriteLine("Date: " + found.ReleaseDate.ToString("dd.MM.yyyy HH:mm:ss"));
            Console.WriteLine("Description: " + found.Description);
        }
    }
}
