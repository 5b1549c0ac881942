/*
 * Reads and rewrites the header of a Rocket League replay file. Decode parses a header that is
 * prefixed by its length and CRC into version numbers, a leading string and a dictionary of typed
 * properties, with each property list ending at a property named "None". Callers change entries in
 * properties, then SaveModifications calls Encode. Encode serializes the header again with a fresh
 * length and CRC, and copies every byte after the original header unchanged from the source file.
 * DecodeProperty and EncodeProperty must stay mirror images, since any field read but not written
 * back shifts everything that follows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace RocketLeagueReplayManager
{
    /// <summary>
    /// One decoded replay header; the data after the header stays in the file and is never held
    /// here.
    /// </summary>
    public class RocketLeagueReplay
    {
        /// <summary>
        /// One named entry of a property list. data holds the decoded value, and its CLR type
        /// follows type: int, string, float, a Tuple of two strings, an array of property
        /// dictionaries, long, byte, or raw bytes for types the decoder does not know.
        /// </summary>
        public class Property
        {
            /// <summary>
            /// A property with this name ends a property list and carries no type, size or data.
            /// </summary>
            public const string name_none = "None";

            public string name;
            public string type;
            public object data;
            /// <summary>
            /// data_size and unknown0 are kept as read and written back as they are; Encode never
            /// recomputes them from data.
            /// </summary>
            public uint data_size;
            public uint unknown0;
        }

        /// <summary>
        /// Byte count of the header after the 8 bytes of this field and header_crc; Encode writes
        /// the length of the rebuilt header in its place.
        /// </summary>
        public uint header_size;
        public uint header_crc;

        public uint version_major;
        public uint version_minor;

        public string replay_soccer_ta;

        public Dictionary<string, Property> properties;

        /// <summary>
        /// Returns null when the file is missing or when decoding throws. In the second case the
        /// exception message is shown in a message box first, so callers only need a null check.
        /// </summary>
        public static RocketLeagueReplay Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            RocketLeagueReplay replay = null;

            try
            {
                using (var reader = new BinaryReader(new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read), Encoding.UTF8))
                {
                    replay = Decode(reader);
                }                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Failed to load replay");
            }

            return replay;
        }

        /// <summary>
        /// Encode reads the whole original into memory, and its reader is closed before the output
        /// is opened, so modifiedPath may equal originalPath; FileMode.Create truncates an existing
        /// file. Write failures are reported by message box, not thrown.
        /// </summary>
        public void SaveModifications(string originalPath, string modifiedPath)
        {
            if (File.Exists(originalPath) == false)
            {
                MessageBox.Show("SaveModifications:  Original replay file is missing, unable to apply changes.");
                return;
            }
            byte[] data = null;

            using (BinaryReader reader = new BinaryReader(new System.IO.FileStream(originalPath, System.IO.FileMode.Open, System.IO.FileAccess.Read), Encoding.UTF8))
            {
                data = Encode(reader);
            }

            if (data == null)
            {
                MessageBox.Show("SaveModifications: Failed to encode replay data.");
                return;
            }
            try
            {
                using (BinaryWriter writer = new BinaryWriter(new System.IO.FileStream(modifiedPath, System.IO.FileMode.Create), Encoding.UTF8))
                {
                    writer.Write(data);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("SaveModifications: Unable to write changes to file. ");
            }
        }

        /// <summary>
        /// Expects the reader at the start of the file. The size check rejects a header that claims
        /// more bytes than follow the 8-byte prefix; a 1000-byte file allows at most 992. After
        /// parsing, the position moves back to 8 so the raw header bytes can be read for a CRC.
        /// </summary>
        public static RocketLeagueReplay Decode(System.IO.BinaryReader reader)
        {
            RocketLeagueReplay replay = new RocketLeagueReplay();

            replay.header_size = reader.ReadUInt32();
            if (replay.header_size > reader.BaseStream.Length - 8)
                throw new InvalidDataException("Replay header size exceeds file length.");
            replay.header_crc = reader.ReadUInt32();

            replay.version_major = reader.ReadUInt32();
            replay.version_minor = reader.ReadUInt32();

            replay.replay_soccer_ta = ReadString(reader);
            replay.properties = DecodeProperties(reader);

            reader.BaseStream.Position = 8;
            byte[] headerChunk = new byte[replay.header_size];
            reader.Read(headerChunk, 0, (int)replay.header_size);
            uint crc = CRC32.CalculateCrc(headerChunk, 0, (int)replay.header_size);

            return replay;
        }

        /// <summary>
        /// Builds the new file in memory. The header body is assembled first so that its length and
        /// CRC are known before the 8-byte prefix is written. originalReader must be at position 0
        /// of the original file.
        /// </summary>
        public byte[] Encode(System.IO.BinaryReader originalReader)
        {
            var data = new List<byte>();
            var header = new List<byte>();

            header.AddRange(BitConverter.GetBytes(version_major));
            header.AddRange(BitConverter.GetBytes(version_minor));

            header.AddRange(WriteString(replay_soccer_ta));
            header.AddRange(EncodeProperties(properties));

            uint header_crc = CRC32.CalculateCrc(header.ToArray(), 0, header.Count);

            data.AddRange(BitConverter.GetBytes((uint)header.Count));
            data.AddRange(BitConverter.GetBytes(header_crc));
            data.AddRange(header);

            // Skip original headers
            uint header_size = originalReader.ReadUInt32();
            // Discards the original CRC; the one computed above is written instead.
            originalReader.ReadUInt32();
            // header_size excludes its own 8-byte prefix, so jumping by it from here lands on the
            // first byte after the header.
            originalReader.BaseStream.Position += header_size;

            // Write remainder of original replay data...
            data.AddRange(originalReader.ReadBytes((int)(originalReader.BaseStream.Length - originalReader.BaseStream.Position)));
            return data.ToArray();
        }

        /// <summary>
        /// Reads properties until a "None" name or a null result. Any exception, including the
        /// ArgumentException from a repeated name, is shown in a message box and ends the list
        /// early. The caller then gets the properties read so far, and the stream is left wherever
        /// the failure stopped it.
        /// </summary>
        private static Dictionary<string, Property> DecodeProperties(System.IO.BinaryReader reader)
        {
            Dictionary<string, Property> properties = new Dictionary<string, Property>();

            while (true)
            {
                try
                {
                    Property property = DecodeProperty(reader);
                    if (property == null)
                        break;
                    if (property.name == Property.name_none)
                        break;
                    properties.Add(property.name, property);
                }
                catch(Exception ex)
                {
                    MessageBox.Show("PropertyDecoding error: " + ex.Message + "\nTrace: " + ex.StackTrace);
                    break;
                }
            }

            return properties;
        }

        /// <summary>
        /// Writes each property in the order the dictionary enumerates them, then the "None"
        /// terminator that DecodeProperties stops on.
        /// </summary>
        private static List<byte> EncodeProperties(Dictionary<string, Property> properties)
        {
            var data = new List<byte>();

            foreach (var property in properties.Values)
            {
                data.AddRange(EncodeProperty(property));
            }

            data.AddRange(WriteString(Property.name_none));

            return data;
        }

        /// <summary>
        /// An array is a 32-bit element count followed by that many property lists. With the count
        /// check, at most 25 elements are accepted when 100 bytes remain.
        /// </summary>
        private static Dictionary<string, Property>[] DecodeArray(System.IO.BinaryReader reader)
        {
            uint count = reader.ReadUInt32();
            // Every element holds at least one length-prefixed string.
            if (count > RemainingBytes(reader) / 4)
                throw new InvalidDataException("Array element count exceeds remaining replay data.");
            Dictionary<string, Property>[] array = new Dictionary<string, Property>[count];

            for (int i = 0; i < count; ++i)
            {
                array[i] = DecodeProperties(reader);                
            }

            return array;
        }

        /// <summary>
        /// Mirrors DecodeArray: the element count, then each element's property list with its own
        /// terminator.
        /// </summary>
        private static List<byte> EncodeArray(Dictionary<string, Property>[] array)
        {
            var data = new List<byte>();
            data.AddRange(BitConverter.GetBytes((uint)array.Length));
            foreach(var p in array)
            {
                data.AddRange(EncodeProperties(p));
            }
            return data;
        }

        /// <summary>
        /// The layout is name, type, data_size, unknown0, then a value whose shape depends on type.
        /// A "None" name returns at once with type and data left null, and DecodeProperties treats
        /// it as the end of the list.
        /// </summary>
        private static Property DecodeProperty(System.IO.BinaryReader reader)
        {
            Property property = new Property();

            property.name = ReadString(reader);
            if (property.name == Property.name_none)
            {
                return property;
            }

            property.type = ReadString(reader);
            property.data_size = reader.ReadUInt32();
            property.unknown0 = reader.ReadUInt32();

            // Known types read their value directly and do not use data_size. NameProperty is read
            // the same way as StrProperty, and ByteProperty holds two strings.
            switch (property.type)
            {
                case "IntProperty":
                    property.data = reader.ReadInt32();
                    break;
                case "StrProperty":
                    property.data = ReadString(reader);
                    break;
                case "FloatProperty":
                    property.data = reader.ReadSingle();
                    break;
                case "NameProperty":
                    property.data = ReadString(reader);
                    break;
                case "ArrayProperty":
                    property.data = DecodeArray(reader); 
                    break;
                case "ByteProperty":
                    string str0 = ReadString(reader);
                    string str1 = ReadString(reader);
                    property.data = new Tuple<string, string>(str0, str1);
                    break;
                case "QWordProperty":
                    property.data = reader.ReadInt64();
                    break;
                case "BoolProperty":
                    property.data = reader.ReadByte();
                    break;
                default:
                    // Unknown types are kept as data_size raw bytes so they can be written back
                    // unchanged.
                    if (property.data_size > RemainingBytes(reader))
                        throw new InvalidDataException("Property size exceeds remaining replay data.");
                    property.data = reader.ReadBytes((int)property.data_size);
                    break;
            }

            return property;
        }

        /// <summary>
        /// Must write exactly the fields DecodeProperty reads, in the same order, or the properties
        /// that follow would be misread.
        /// </summary>
        private static List<byte> EncodeProperty(Property property)
        {
            var data = new List<byte>();

            data.AddRange(WriteString(property.name));
            if (property.name == Property.name_none)
            {
                return data;
            }

            data.AddRange(WriteString(property.type));

            data.AddRange(BitConverter.GetBytes(property.data_size));
            data.AddRange(BitConverter.GetBytes(property.unknown0));

            switch (property.type)
            {
                case "IntProperty":
                    data.AddRange(BitConverter.GetBytes((int)property.data));
                    break;
                case "StrProperty":
                    data.AddRange(WriteString((string)property.data));
                    break;
                case "FloatProperty":
                    data.AddRange(BitConverter.GetBytes((float)property.data));
                    break;
                case "NameProperty":
                    data.AddRange(WriteString((string)property.data));
                    break;
                case "ArrayProperty":
                    data.AddRange(EncodeArray((Dictionary<string, Property>[])property.data));
                    break;
                case "ByteProperty":
                    data.AddRange(WriteString(((Tuple<string, string>)property.data).Item1));
                    data.AddRange(WriteString(((Tuple<string, string>)property.data).Item2));
                    break;
                case "QWordProperty":
                    data.AddRange(BitConverter.GetBytes((long)property.data));
                    break;
                case "BoolProperty":
                    data.Add((byte)property.data);
                    break;
                default:
                    // Raw bytes from DecodeProperty's default case are written back as they were.
                    // Any other value of an unknown type falls back to the four bytes of
                    // data_size.
                    if (property.data is byte[])
                        data.AddRange((byte[])property.data);
                    else
                        data.AddRange(BitConverter.GetBytes(property.data_size));
                    break;
            }

            return data;
        }

        /// <summary>
        /// The 32-bit length prefix counts the terminating null. A positive length means that many
        /// code page 1252 bytes, so 5 means "Test" plus its null. A negative length means that many
        /// UTF-16 code units, so -5 means 10 bytes decoded as 4 characters. Zero is an empty string
        /// with no bytes after it.
        /// </summary>
        private static string ReadString(System.IO.BinaryReader reader)
        {
            try
            {
                int len = reader.ReadInt32();

                // The negative length is widened to long before doubling so the product cannot
                // overflow during the check.
                if ((len > 0 && len > RemainingBytes(reader)) || (len < 0 && (long)len * -2 > RemainingBytes(reader)))
                    throw new InvalidDataException("String length exceeds remaining replay data.");

                if (len > 0)
                {
                    byte[] data = reader.ReadBytes(len);
                    // len - 1 drops the null terminator from the decoded text.
                    return Encoding.GetEncoding(1252).GetString(data, 0, len - 1);
                }
                else if (len < 0)
                {
                    byte[] data = reader.ReadBytes(len * -2);
                    // -2 * len - 2 drops the two-byte UTF-16 null.
                    return Encoding.Unicode.GetString(data, 0, -2 * len - 2);
                }
                else
                    return String.Empty;
            }
            catch(Exception ex)
            {
                // Any failure is shown and turned into an empty string, so callers such as
                // DecodeProperty go on reading from wherever the stream stopped.
                MessageBox.Show(ex.Message);
                return String.Empty;
            }
        }

        /// <summary>
        /// Bytes between the current position and the end of the stream, used to reject lengths
        /// that would read past it.
        /// </summary>
        private static long RemainingBytes(System.IO.BinaryReader reader)
        {
            return reader.BaseStream.Length - reader.BaseStream.Position;
        }

        /// <summary>
        /// Produces the layout ReadString expects. Text with any character above 255 is written as
        /// UTF-16 with a negated length, and other text as code page 1252. "Test" becomes the
        /// length 5, four bytes and a null. A 3-character string with one character above 255 gets
        /// the length -4 and 8 bytes.
        /// </summary>
        private static List<byte> WriteString(string s)
        {
            List<byte> data = new List<byte>();

            // An empty string is a length of 0 with nothing after it, as ReadString reads it.
            int header = s.Length > 0 ? s.Length + 1 : 0;
            bool encode_as_unicode = s.Any(c => c > 255);

            if (encode_as_unicode)
                header = -header;
            data.AddRange(BitConverter.GetBytes(header));

            if (s.Length > 0)
            {
                if (encode_as_unicode)
                {
                    data.AddRange(Encoding.Unicode.GetBytes(s));
                    data.Add(0x00);
                    data.Add(0x00);
                }
                else
                {
                    data.AddRange(Encoding.GetEncoding(1252).GetBytes(s));
                    data.Add(0x00);
                }
            }

            return data;
        }
    }
}
