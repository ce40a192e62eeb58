// The start: `dotnet run --project host -- [scene] [seconds]`.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = args.Length > 0 ? args[0] : "AntiqueField";
            // Parsed with the invariant culture, so "2.5" means two and a half seconds on any
            // locale; a second argument that is not a number throws before anything boots.
            float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 10f;
            // The BepInEx tree is laid out under the working directory, so configs written by the
            // run land beside where it was started.
            Game.Boot(Path.Combine(Environment.CurrentDirectory, "BepInEx"));
            Game.LoadMainMenu();
            Game.EnterGameplay(scene);
            Engine.Tick(seconds);
            Console.WriteLine("[Host] ran " + scene + " for " + seconds.ToString(CultureInfo.InvariantCulture) + " s");
            return 0;
        }
    }
}
