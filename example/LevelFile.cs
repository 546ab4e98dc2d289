/*
 * Reads a level description into lists the host builds from: moon and interior names, walkable
 * areas, doors, DoorLocks and the ship position. Parse strips comments and blank lines, splits
 * each line into words and hands them to Read. Read matches the keyword and word count and appends
 * one item. Any mismatch or bad number becomes a FormatException with the 1-based line number.
 * Items keep file order, which the host uses for door lookups and lock numbering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace OneWayFacility.Example
{
    /// <summary>
    /// One item a line; `#` starts a comment. The first moon and interior are current until a
    /// command picks another.
    /// </summary>
    public sealed class LevelFile
    {
        public sealed class Door
        {
            public int Id;
            public bool Outside;
            public Vector3 Position;
        }

        /// <summary>
        /// The lock stays locked unless its line ends in 'open'.
        /// </summary>
        public sealed class Lock
        {
            public Vector3 Center;
            public Vector3 Size;
            public bool Open;
        }

        public readonly List<string> Moons = new List<string>();
        public readonly List<string> Interiors = new List<string>();
        /// <summary>
        /// Each area is exactly five numbers in file order.
        /// </summary>
        public readonly List<float[]> Areas = new List<float[]>();
        public readonly List<Door> Doors = new List<Door>();
        public readonly List<Lock> Locks = new List<Lock>();
        /// <summary>
        /// Stays at the origin if no ship line appears; a later ship line replaces an earlier one.
        /// </summary>
        public Vector3 Ship;

        public static LevelFile Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        /// <summary>
        /// A line that can't be read throws a FormatException naming its number.
        /// </summary>
        public static LevelFile Parse(string text)
        {
            LevelFile level = new LevelFile();
            // Splitting on '\n' alone also works for '\r\n' files, because the Trim below removes
            // the trailing '\r'.
            string[] lines = text.Split('\n');

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // A '#' anywhere cuts off the rest of the line, so a comment may follow an item.
                int comment = line.IndexOf('#');

                if (comment >= 0)
                {
                    line = line.Substring(0, comment);
                }

                line = line.Trim();

                if (line.Length == 0)
                {
                    continue;
                }

                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // rest is the text after the keyword, so moon and interior names may contain
                // spaces.
                string rest = line.Substring(words[0].Length).Trim();

                try
                {
                    level.Read(words, rest);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                {
                    // The message counts lines from 1 and quotes the line without its comment;
                    // other exceptions pass through unchanged.
                    throw new FormatException("line " + (i + 1) + ": can't read '" + line + "'");
                }
            }

            return level;
        }

        private void Read(string[] words, string rest)
        {
            // Each keyword needs an exact word count: 'door 3 outside 12 0 -4' has six words,
            // which are keyword, ID, side, then x y z.
            if (words[0] == "moon" && rest.Length > 0)
            {
                Moons.Add(rest);
            }
            else if (words[0] == "interior" && rest.Length > 0)
            {
                Interiors.Add(rest);
            }
            else if (words[0] == "area" && words.Length == 6)
            {
                Areas.Add(new float[] { Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4]), Number(words[5]) });
            }
            else if (words[0] == "door" && words.Length == 6 && (words[2] == "inside" || words[2] == "outside"))
            {
                Door door = new Door();
                door.Id = int.Parse(words[1], CultureInfo.InvariantCulture);
                door.Outside = words[2] == "outside";
                door.Position = Point(words, 3);
                Doors.Add(door);
            }
            else if (words[0] == "lock" && (words.Length == 7 || (words.Length == 8 && words[7] == "open")))
            {
                // Example: 'lock 0 1 0 2 3 2' gives a locked box centred at (0, 1, 0) of size (2,
                // 3, 2); an eighth word must be 'open'.
                Lock doorLock = new Lock();
                doorLock.Center = Point(words, 1);
                doorLock.Size = Point(words, 4);
                doorLock.Open = words.Length == 8;
                Locks.Add(doorLock);
            }
            else if (words[0] == "ship" && words.Length == 4)
            {
                Ship = Point(words, 1);
            }
            else
            {
                throw new FormatException();
            }
        }

        internal static float Number(string word)
        {
            // NumberStyles.Float with the invariant culture accepts a sign, a '.' decimal point
            // and an exponent such as 1e3, whatever the machine's locale, but no thousands
            // separators.
            return float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static Vector3 Point(string[] words, int first)
        {
            return new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));
        }
    }
}
