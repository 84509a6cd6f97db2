// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. Process messages
// between the browser side and the renderer side, which here live in the same process.
using System.Collections.Generic;

namespace Xilium.CefGlue
{
    public enum CefProcessId
    {
        Browser,
        Renderer,
    }

    public sealed class CefProcessMessage
    {
        private CefProcessMessage(string name)
        {
            Name = name;
            Arguments = new CefListValue();
        }

        public static CefProcessMessage Create(string name) => new CefProcessMessage(name);

        public string Name { get; private set; }

        public bool IsValid => true;

        public CefListValue Arguments { get; private set; }
    }

    // A list of values; setting an index past the end grows it with nulls.
    public sealed class CefListValue
    {
        private readonly List<object> _values = new List<object>();

        internal CefListValue()
        {
        }

        public int Count => _values.Count;

        public string GetString(int index) => index < _values.Count ? _values[index] as string : null;

        public int GetInt(int index) => index < _values.Count && _values[index] is int ? (int)_values[index] : 0;

        public bool SetString(int index, string value) => Set(index, value);

        public bool SetInt(int index, int value) => Set(index, value);

        private bool Set(int index, object value)
        {
            while (_values.Count <= index)
                _values.Add(null);
            _values[index] = value;
            return true;
        }
    }
}
