using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RalraVik.Host
{
    /// <summary>
    /// The start: does the Unity player's part. It loads the first scene, runs frames in real time and,
    /// between frames, carries out the commands typed on standard input (see Help).
    /// </summary>
    public static class Program
    {
        private const string Help =
            "commands: scene NAME | tap NAME | hold NAME SECONDS | point NAME | leave | type NAME TEXT | key KEY | wait SECONDS | texts | text NAME | example aviator | quit";

        public static int Main(string[] args)
        {
            string firstScene = Setting(args, "--scene", "RALRAVIK_SCENE", "01_Login");
            // Installed before the first load, which needs the scene builder.
            Scenes.Install();
            Startup.Configure(Setting(args, "--server", "RALRAVIK_SERVER", "http://127.0.0.1:5080"), Setting(args, "--token", "RALRAVIK_TOKEN", "player-1"));
            var driver = new Driver { RealTime = true };
            SceneManager.Load(firstScene);
            Console.WriteLine("Scene " + SceneManager.GetActiveScene().name + ". " + Help);
            // Every later load is told once, whoever makes it: a command, the game's own exit or the session.
            SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("Scene " + scene.name);

            var lines = new BlockingCollection<string>();
            // Console.ReadLine blocks, so input is read on its own thread while the main loop
            // keeps stepping frames; as a background thread it does not hold the process open
            // after quit.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                // End of input completes the queue, which ends the loop once it is drained.
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (true)
            {
                if (lines.TryTake(out string line))
                {
                    if (!Run(driver, line.Trim())) break;
                }
                else if (lines.IsCompleted) break;
                else driver.Step();
            }
            return 0;
        }

        /// <summary>Carries out one command; false to quit.</summary>
        public static bool Run(Driver driver, string line)
        {
            if (line.Length == 0) return true;
            // At most three parts, so the text of "type NAME TEXT" keeps its spaces.
            string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string arg = parts.Length > 1 ? parts[1] : null;
            try
            {
                switch (parts[0])
                {
                    case "quit": return false;
                    case "scene": SceneManager.LoadScene(arg); driver.Wait(0.1f); break;
                    case "tap": driver.Tap(arg); break;
                    // A missing seconds part throws IndexOutOfRangeException, caught below.
                    case "hold": driver.Hold(arg, Seconds(parts[2])); break;
                    case "point": driver.Point(arg); break;
                    case "leave": driver.Leave(); break;
                    case "type": driver.Type(arg, parts.Length > 2 ? parts[2] : string.Empty); break;
                    case "key": driver.Key((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); break;
                    case "wait": driver.Wait(Seconds(arg)); break;
                    case "example" when arg == "aviator": AviatorExample.Run(driver); break;
                    case "text": Console.WriteLine(arg + ": " + Driver.TextOf(arg)); break;
                    case "texts":
                        foreach (var pair in Driver.Texts()) Console.WriteLine(pair.Key + ": " + pair.Value.Replace("\n", " / "));
                        break;
                    default: Console.WriteLine(Help); break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine(e.Message);
            }
            return true;
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same whatever the locale.
        /// </summary>
        private static float Seconds(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        /// <summary>A setting from the command line (--name value), else the environment, else the default.</summary>
        public static string Setting(string[] args, string flag, string variable, string fallback)
        {
            int i = Array.IndexOf(args, flag);
            // A flag given last, with no value, falls through to the environment; an empty
            // variable counts as unset.
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            string env = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(env) ? fallback : env;
        }
    }
}
