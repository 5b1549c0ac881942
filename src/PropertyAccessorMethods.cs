using System;
using System.Collections.Generic;

namespace RocketLeagueReplayManager
{
    /// <summary>
    /// Null-tolerant accessors over a decoded property dictionary. A null dictionary or a missing
    /// name gives a default value instead of throwing.
    /// </summary>
    public static class PropertyAccessorMethods
    {
        public static bool ContainsProperty(this Dictionary<string, RocketLeagueReplay.Property> source, string name)
        {
            if(source == null)
                return false;
            return source.ContainsKey(name);
        }

        public static bool SetProperty<T>(this Dictionary<string, RocketLeagueReplay.Property> source, string name, T data)
        {
            return SetProperty<T>(source, name, data, false);
        }

        // The type name DecodeProperty gives each kind of value.
        private static readonly Dictionary<Type, string> propertyTypes = new Dictionary<Type, string>
        {
            { typeof(int), "IntProperty" },
            { typeof(string), "StrProperty" },
            { typeof(float), "FloatProperty" },
            { typeof(long), "QWordProperty" },
            { typeof(byte), "BoolProperty" },
            { typeof(Tuple<string, string>), "ByteProperty" },
            { typeof(Dictionary<string, RocketLeagueReplay.Property>[]), "ArrayProperty" },
        };

        /// <summary>
        /// Only the data field of an existing property is replaced. The name, type and data_size
        /// stay as they were decoded. With create set, an absent name is added as a new property
        /// holding the data, with the type name DecodeProperty gives that kind of value (a string
        /// is a StrProperty) and data_size and unknown0 0, so SaveModifications can write it; another
        /// kind throws KeyNotFoundException. A null source gives false.
        /// </summary>
        public static bool SetProperty<T>(this Dictionary<string, RocketLeagueReplay.Property> source, string name, T data, bool create)
        {
            if (source != null && (create || source.ContainsKey(name)))
            {
                if (source.ContainsKey(name) == false)
                    source.Add(name, new RocketLeagueReplay.Property { name = name, type = propertyTypes[typeof(T)] });
                source[name].data = data;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// NUL characters are trimmed from both ends. An absent property reads as an empty string.
        /// </summary>
        public static string GetStringProperty(this Dictionary<string, RocketLeagueReplay.Property> source, string name)
        {
            if (source == null || source.ContainsKey(name) == false)
                return String.Empty;
            else
                return ((string)(source[name].data)).Trim(new char[] { '\0' });
        }

        public static int GetIntProperty(this Dictionary<string, RocketLeagueReplay.Property> source, string name)
        {
            if (source == null || source.ContainsKey(name) == false)
                return 0;
            else
                return (int)source[name].data;
        }

        public static float GetFloatProperty(this Dictionary<string, RocketLeagueReplay.Property> source, string name)
        {
            if (source == null || source.ContainsKey(name) == false)
                return 0.0f;
            else
                return (float)source[name].data;
        }

        /// <summary>
        /// Bool properties are stored as one raw byte. Any nonzero byte reads as true, e.g. 1 or
        /// 255.
        /// </summary>
        public static bool GetBoolProperty(this Dictionary<string, RocketLeagueReplay.Property> source, string name)
        {
            if (source == null || source.ContainsKey(name) == false)
                return false;
            else
                return ((byte)source[name].data == 0) == false;
        }

        /// <summary>
        /// Returns null, not an empty array, when the property is absent, so callers must check for
        /// null.
        /// </summary>
        public static Dictionary<string, RocketLeagueReplay.Property>[] GetArrayProperty(this Dictionary<string, RocketLeagueReplay.Property> source, string name)
        {
            if (source == null || source.ContainsKey(name) == false)
                return null;
            else
                return (Dictionary<string, RocketLeagueReplay.Property>[])source[name].data;
        }
    }
}
