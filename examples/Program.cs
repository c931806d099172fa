/*
 * Runs the example named by the first argument, looked up in a table keyed by name. A missing or
 * unknown name prints a usage line that lists every key and returns exit code 1. Otherwise the
 * example gets the remaining arguments and Main returns 0.
 */
using System;
using System.Collections.Generic;

namespace Examples
{
    /// <summary>
    /// Runs one example, named by the first argument; the rest are that example's own.
    /// </summary>
    public static class Program
    {
        static readonly Dictionary<string, Action<string[]>> Examples = new Dictionary<string, Action<string[]>>
        {
            { "update", UpdateExample.Run },
            { "statistics", StatisticsExample.Run },
            { "wizard", WizardExample.Run },
            { "designer", ConnectorExample.RunDesigner },
            { "connector", ConnectorExample.Run },
        };

        public static int Main(string[] args)
        {
            Action<string[]> example;
            if (args.Length == 0 || !Examples.TryGetValue(args[0], out example))
            {
                Console.Error.WriteLine("usage: Examples.exe <" + string.Join("|", Examples.Keys) + "> [arguments]");
                return 1;
            }
            // For example, "statistics data.db" gives rest = ["data.db"], and a single argument
            // gives an empty array.
            var rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            example(rest);
            return 0;
        }
    }
}
