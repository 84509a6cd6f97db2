/*
 * Adds named-property overloads to LitJson's JsonWriter, each writing a property name and then its
 * value in one call. Also adds a Contains alias on JsonData that forwards to ContainsKey.
 */
using LitJson;

namespace GaldaVex
{
    /// <summary>
    /// The forms of JsonWriter and JsonData that the program calls and LitJson lacks.
    /// </summary>
    public static class LitJsonExtensions
    {
        /// <summary>
        /// The name is written before the value, so each call makes one name/value pair in the
        /// object the writer currently has open. The other overloads differ only in the value's
        /// type.
        /// </summary>
        public static void Write(this JsonWriter writer, string value, string name)
        {
            writer.WritePropertyName(name);
            writer.Write(value);
        }

        public static void Write(this JsonWriter writer, int value, string name)
        {
            writer.WritePropertyName(name);
            writer.Write(value);
        }

        public static void Write(this JsonWriter writer, long value, string name)
        {
            writer.WritePropertyName(name);
            writer.Write(value);
        }

        public static void Write(this JsonWriter writer, bool value, string name)
        {
            writer.WritePropertyName(name);
            writer.Write(value);
        }

        public static void Write(this JsonWriter writer, double value, string name)
        {
            writer.WritePropertyName(name);
            writer.Write(value);
        }

        public static bool Contains(this JsonData data, string key)
        {
            return data.ContainsKey(key);
        }
    }
}
