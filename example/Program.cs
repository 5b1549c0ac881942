/*
 * Reads the replay named on the command line and prints the saved settings, the header fields and
 * every property, descending into arrays. Given three more arguments, it then sets one property to
 * a string and writes the result to a new file. The change is applied only after printing, so the
 * printout shows the values as loaded. Exit code 0 means success, 1 a replay that could not be
 * loaded, and 2 a wrong argument count.
 */
using System;
using System.Collections.Generic;

namespace RocketLeagueReplayManager.Example
{
    /// <summary>
    /// Prints a replay's header and properties; given NAME VALUE OUTPUT, sets that property to the
    /// string VALUE and saves the replay to OUTPUT.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // One argument only prints, and four add NAME VALUE OUTPUT; two or three arguments are
            // refused before anything is read.
            if (args.Length != 1 && args.Length != 4)
            {
                Console.WriteLine("Usage: Example.exe REPLAY [NAME VALUE OUTPUT]");
                return 2;
            }

            Settings settings = new Settings();
            settings.LoadSettings();
            Console.WriteLine("Replay storage directory: " + settings.replayStorageDirectory);
            Console.WriteLine("Game replay directory: " + settings.replayGameDirectory);
            Console.WriteLine("Metadata file: " + settings.metaDataFilename);

            RocketLeagueReplay replay = RocketLeagueReplay.Load(args[0]);
            if (replay == null)
            {
                Console.WriteLine("Could not load " + args[0]);
                return 1;
            }

            Console.WriteLine("Header size: " + replay.header_size);
            // X8 gives eight upper-case hex digits, so 0x1A prints as 0000001A.
            Console.WriteLine("Header CRC: " + replay.header_crc.ToString("X8"));
            Console.WriteLine("Version: " + replay.version_major + "." + replay.version_minor);
            Console.WriteLine(replay.replay_soccer_ta);
            PrintProperties(replay.properties, "");

            if (args.Length == 4)
            {
                // The true argument lets SetProperty add NAME when the replay lacks it, as the
                // tests show for a new string property.
                replay.properties.SetProperty(args[1], args[2], true);
                // The input path is passed as well as the output, since the body after the header
                // is copied unchanged from the input.
                replay.SaveModifications(args[0], args[3]);
                Console.WriteLine("Saved " + args[3]);
            }
            return 0;
        }

        private static void PrintProperties(Dictionary<string, RocketLeagueReplay.Property> properties, string indent)
        {
            foreach (RocketLeagueReplay.Property property in properties.Values)
            {
                Console.Write(indent + property.name + " (" + property.type + "): ");
                switch (property.type)
                {
                    case "StrProperty":
                    case "NameProperty":
                        Console.WriteLine(properties.GetStringProperty(property.name));
                        break;
                    case "IntProperty":
                        Console.WriteLine(properties.GetIntProperty(property.name));
                        break;
                    case "FloatProperty":
                        Console.WriteLine(properties.GetFloatProperty(property.name));
                        break;
                    case "BoolProperty":
                        Console.WriteLine(properties.GetBoolProperty(property.name));
                        break;
                    case "ArrayProperty":
                        // Each element is its own property dictionary, printed under an [i] line
                        // with four more spaces of indent per nesting level.
                        Dictionary<string, RocketLeagueReplay.Property>[] array = properties.GetArrayProperty(property.name);
                        Console.WriteLine(array.Length + " elements");
                        for (int i = 0; i < array.Length; ++i)
                        {
                            Console.WriteLine(indent + "  [" + i + "]");
                            PrintProperties(array[i], indent + "    ");
                        }
                        break;
                    default:
                        byte[] bytes = property.data as byte[];
                        // Raw bytes print as dash-separated hex pairs, for example 01-02-03-04,
                        // and other values such as a 64-bit number or a pair of names fall back to
                        // their ToString.
                        Console.WriteLine(bytes != null ? BitConverter.ToString(bytes) : property.data);
                        break;
                }
            }
        }
    }
}
