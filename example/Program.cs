/*
 * Reads commands from standard input until it ends or a "quit" line arrives, skipping blank and
 * #-prefixed lines, and plays each through one Host built on the config folder given as the only
 * argument. Run maps the first word to a Host call and parses numbers with the invariant culture.
 * An exception from a command is printed as "error: " plus its message, and reading goes on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Example
{
    /// <summary>Reads one command a line from standard input and plays it through the host.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count prints the usage and exits with code 2 before any host
            // exists.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <config folder>");
                return 2;
            }
            Host host = new Host(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                if (words[0] == "quit") break;
                try { Run(host, words); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            host.Quit();
            return 0;
        }

        private static void Run(Host host, string[] w)
        {
            Func<int, string> arg = i => i < w.Length ? w[i] : throw new FormatException("missing argument to " + w[0]);
            Func<int, float> number = i => float.Parse(arg(i), CultureInfo.InvariantCulture);
            // For every command, on, open and write mean true, and off, close and read mean false,
            // so "map write" also opens the map; any other word throws.
            Func<int, bool> choice = i => arg(i) == "on" || arg(i) == "open" || arg(i) == "write" ? true
                : arg(i) == "off" || arg(i) == "close" || arg(i) == "read" ? false : throw new FormatException("unknown choice " + arg(i));
            switch (w[0])
            {
                case "world": host.World(long.Parse(arg(1), CultureInfo.InvariantCulture)); break;
                case "leave": host.Leave(); break;
                case "move": host.Move(number(1), number(2)); break;
                case "place": host.Place(arg(1), number(2), number(3)); break;
                case "wait": host.Wait(number(1)); break;
                case "map": host.OpenMap(choice(1)); break;
                case "draw": Console.WriteLine(host.Draw()); break;
                case "roads": Console.WriteLine(host.Roads()); break;
                case "layer": host.Layer(arg(1), choice(2)); break;
                case "radius": host.Radius(number(1)); break;
                case "click": host.Click(number(1), number(2)); break;
                case "undo": host.Undo(); break;
                // The text is the remaining words joined by single spaces, so runs of spaces
                // collapse and "set A.B" gives empty text.
                case "set": host.Set(arg(1), string.Join(" ", w, 2, Math.Max(0, w.Length - 2))); break;
                case "erase":
                    List<Vector2> points = new List<Vector2>();
                    // Reads x,z pairs: "erase 1 2 3 4" gives (1,2) and (3,4). The first pair is
                    // always read, so a bare "erase" throws for a missing argument, as does an odd
                    // count, before anything is erased.
                    for (int i = 1; i == 1 || i < w.Length; i += 2) points.Add(new Vector2(number(i), number(i + 1)));
                    host.Erase(points);
                    break;
                case "table":
                    // A position is used only when more than two words were given, and "table
                    // write 5" throws for the missing z.
                    Vector3? at = w.Length > 2 ? new Vector3(number(2), 0f, number(3)) : (Vector3?)null;
                    host.Table(choice(1), at);
                    break;
                default: throw new FormatException("unknown command " + w[0]);
            }
        }
    }
}
