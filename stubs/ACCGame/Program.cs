/*
 * A stand-in for the game, which is not rebuilt here: it plays a session file into the game's
 * three shared-memory pages so that the logger can be run through a whole session. Under Mono a
 * named memory map is shared only inside the process that made it, so this stand-in hosts the
 * logger: it loads the logger's exe and runs its entry point on the main thread.
 *
 * Usage: mono ACCGame.exe <the logger's IxriLio.exe> <session file>
 *
 * The session file holds one moment of the game a line, as name=value pairs separated by spaces,
 * an array element written name[i]. Each line is held 200 ms, a field keeps its value until a
 * later line changes it, and lines starting with # are skipped. packetId is in both the graphics
 * and the physics page and is written to both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ACCGame
{
    static class Program
    {
        static readonly string[] pageNames = { "Local\\acpmf_static", "Local\\acpmf_graphics", "Local\\acpmf_physics" };
        static readonly int[] pageSizes = { 688, 1688, 712 };

        /// <summary>
        /// Per page, each field as "name offset type count", from the game's page layout.
        /// </summary>
        static readonly string[][] layouts =
        {
            new[]
            {
                "smVersion 0 wchar 15", "acVersion 30 wchar 15", "numberOfSessions 60 int 1", "numCars 64 int 1",
                "carModel 68 wchar 33", "track 134 wchar 33", "playerName 200 wchar 33", "playerSurname 266 wchar 33",
                "playerNick 332 wchar 33", "sectorCount 400 int 1"
            },
            new[]
            {
                "packetId 0 int 1", "status 4 int 1", "session 8 int 1", "currentTime 12 wchar 15", "completedLaps 132 int 1",
                "position 136 int 1", "iCurrentTime 140 int 1", "iLastTime 144 int 1", "iBestTime 148 int 1",
                "sessionTimeLeft 152 float 1", "distanceTraveled 156 float 1", "isInPit 160 int 1", "currentSectorIndex 164 int 1",
                "lastSectorTime 168 int 1", "numberOfLaps 172 int 1", "replayTimeMultiplier 244 float 1",
                "normalizedCarPosition 248 float 1", "carCoordinates 256 float 180", "playerCarID 1216 int 1"
            },
            new[]
            {
                "packetId 0 int 1", "gas 4 float 1", "brake 8 float 1", "fuel 12 float 1", "gear 16 int 1", "rpms 20 int 1",
                "steerAngle 24 float 1", "speedKmh 28 float 1", "velocity 32 float 3", "accG 44 float 3", "wheelSlip 56 float 4",
                "wheelLoad 72 float 4", "wheelsPressure 88 float 4", "wheelAngularSpeed 104 float 4", "tyreWear 120 float 4",
                "tyreDirtyLevel 136 float 4", "tyreCoreTemperature 152 float 4", "camberRAD 168 float 4",
                "suspensionTravel 184 float 4", "drs 200 float 1", "tc 204 float 1", "heading 208 float 1", "pitch 212 float 1",
                "roll 216 float 1", "cgHeight 220 float 1", "carDamage 224 float 5", "numberOfTyresOut 244 int 1",
                "turboBoost 276 float 1", "clutch 364 float 1"
            }
        };

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: mono ACCGame.exe <IxriLio.exe> <session file>");
                return 2;
            }

            MemoryMappedViewAccessor[] pages = new MemoryMappedViewAccessor[3];
            for (int page = 0; page < 3; page++)
            {
                pages[page] = MemoryMappedFile.CreateOrOpen(pageNames[page], pageSizes[page]).CreateViewAccessor();
            }

            List<Action> moments = new List<Action>();
            string[] lines = File.ReadAllLines(args[1]);
            for (int line = 0; line < lines.Length; line++)
            {
                if (lines[line].StartsWith("#"))
                {
                    continue;
                }

                Action moment = () => { };
                foreach (string pair in lines[line].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Action write = writerFor(pair, pages);
                    if (write == null)
                    {
                        Console.Error.WriteLine(args[1] + " line " + (line + 1) + ": unknown field in " + pair);
                        return 1;
                    }
                    moment += write;
                }
                moments.Add(moment);
            }

            Thread player = new Thread(() =>
            {
                foreach (Action moment in moments)
                {
                    moment();
                    Thread.Sleep(200);
                }
                Console.WriteLine("Session played; press Enter to stop the logger.");
            });
            player.IsBackground = true;
            player.Start();

            Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, null);
            return 0;
        }

        /// <summary>
        /// Returns what writes one name=value pair into every page that has the field, or null when
        /// no page has a field of that name and index.
        /// </summary>
        static Action writerFor(string pair, MemoryMappedViewAccessor[] pages)
        {
            string[] nameValue = pair.Split(new[] { '=' }, 2);
            if (nameValue.Length != 2)
            {
                return null;
            }

            string name = nameValue[0];
            int index = 0;
            int bracket = name.IndexOf('[');
            if (bracket >= 0)
            {
                index = int.Parse(name.Substring(bracket + 1, name.Length - bracket - 2));
                name = name.Substring(0, bracket);
            }

            Action write = null;
            for (int page = 0; page < 3; page++)
            {
                foreach (string field in layouts[page])
                {
                    string[] parts = field.Split(' ');
                    int count = int.Parse(parts[3]);
                    if (parts[0] != name || index < 0 || index >= count || (bracket >= 0 && parts[2] == "wchar"))
                    {
                        continue;
                    }

                    MemoryMappedViewAccessor accessor = pages[page];
                    int offset = int.Parse(parts[1]) + 4 * index;
                    if (parts[2] == "wchar")
                    {
                        // NUL-padded UTF-16, cut to the field's size.
                        byte[] text = new byte[2 * count];
                        byte[] bytes = Encoding.Unicode.GetBytes(nameValue[1]);
                        Array.Copy(bytes, text, Math.Min(bytes.Length, text.Length));
                        write += () => accessor.WriteArray(offset, text, 0, text.Length);
                    }
                    else if (parts[2] == "int")
                    {
                        int value = int.Parse(nameValue[1], CultureInfo.InvariantCulture);
                        write += () => accessor.Write(offset, value);
                    }
                    else
                    {
                        float value = float.Parse(nameValue[1], CultureInfo.InvariantCulture);
                        write += () => accessor.Write(offset, value);
                    }
                }
            }
            return write;
        }
    }
}
