// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. V8 without a
// script engine: in-memory values, contexts, and functions that run their handler on the renderer
// thread. Scripts cannot run here; they are kept in the frame's ExecutedScripts.
using System;
using System.Collections.Generic;

namespace Xilium.CefGlue
{
    [Flags]
    public enum CefV8PropertyAttribute
    {
        None = 0,
        ReadOnly = 1 << 0,
        DontEnum = 1 << 1,
        DontDelete = 1 << 2,
    }

    [Flags]
    public enum CefV8AccessControl
    {
        Default = 0,
        AllCanRead = 1 << 0,
        AllCanWrite = 1 << 1,
        ProhibitsOverwriting = 1 << 2,
    }

    public abstract class CefV8Handler
    {
        /// <summary>A non-null exception makes the call throw it.</summary>
        protected internal abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);
    }

    public abstract class CefV8Accessor
    {
        protected internal abstract bool Get(string name, CefV8Value obj, out CefV8Value returnValue, out string exception);

        protected internal abstract bool Set(string name, CefV8Value obj, CefV8Value value, out string exception);
    }

    public sealed class CefV8Exception : IDisposable
    {
        internal CefV8Exception(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public void Dispose()
        {
        }
    }

    public sealed class CefV8StackTrace
    {
        private CefV8StackTrace()
        {
        }
    }

    /// <summary>An in-memory value: undefined, null, bool, int, double, string, object or function.</summary>
    public sealed class CefV8Value
    {
        private enum Kind
        {
            Undefined,
            Null,
            Bool,
            Int,
            Double,
            String,
            Object,
            Function,
        }

        private readonly Kind _kind;
        private readonly object _value;
        private readonly Dictionary<string, CefV8Value> _properties = new Dictionary<string, CefV8Value>();
        private readonly CefV8Accessor _accessor;
        private readonly CefV8Handler _handler;
        private readonly CefV8Context _context;
        private CefV8Exception _exception;

        private CefV8Value(Kind kind, object value, CefV8Accessor accessor = null, CefV8Handler handler = null, CefV8Context context = null)
        {
            _kind = kind;
            _value = value;
            _accessor = accessor;
            _handler = handler;
            _context = context;
        }

        public static CefV8Value CreateUndefined()
        {
            return new CefV8Value(Kind.Undefined, null);
        }

        public static CefV8Value CreateNull()
        {
            return new CefV8Value(Kind.Null, null);
        }

        public static CefV8Value CreateBool(bool value)
        {
            return new CefV8Value(Kind.Bool, value);
        }

        public static CefV8Value CreateInt(int value)
        {
            return new CefV8Value(Kind.Int, value);
        }

        public static CefV8Value CreateDouble(double value)
        {
            return new CefV8Value(Kind.Double, value);
        }

        public static CefV8Value CreateString(string value)
        {
            return new CefV8Value(Kind.String, value ?? "");
        }

        public static CefV8Value CreateObject(CefV8Accessor accessor)
        {
            return new CefV8Value(Kind.Object, null, accessor, null, CefV8Context.GetCurrentContext());
        }

        public static CefV8Value CreateFunction(string name, CefV8Handler handler)
        {
            return CreateFunction(name, handler, CefV8Context.GetCurrentContext());
        }

        internal static CefV8Value CreateFunction(string name, CefV8Handler handler, CefV8Context context)
        {
            return new CefV8Value(Kind.Function, name, null, handler, context);
        }

        public bool IsUndefined
        {
            get { return _kind == Kind.Undefined; }
        }

        public bool IsNull
        {
            get { return _kind == Kind.Null; }
        }

        public bool IsBool
        {
            get { return _kind == Kind.Bool; }
        }

        public bool IsInt
        {
            get { return _kind == Kind.Int; }
        }

        public bool IsDouble
        {
            get { return _kind == Kind.Int || _kind == Kind.Double; }
        }

        public bool IsString
        {
            get { return _kind == Kind.String; }
        }

        public bool IsObject
        {
            get { return _kind == Kind.Object || _kind == Kind.Function; }
        }

        public bool IsFunction
        {
            get { return _kind == Kind.Function; }
        }

        public bool GetBoolValue()
        {
            return _kind == Kind.Bool && (bool)_value;
        }

        public int GetIntValue()
        {
            return IsDouble ? Convert.ToInt32(_value) : 0;
        }

        public double GetDoubleValue()
        {
            return IsDouble ? Convert.ToDouble(_value) : 0;
        }

        public string GetStringValue()
        {
            return _kind == Kind.String ? (string)_value : "";
        }

        public bool HasValue(string key)
        {
            lock (_properties)
                return _properties.ContainsKey(key);
        }

        /// <summary>The named value; an accessor property is read through the object's accessor.</summary>
        public CefV8Value GetValue(string key)
        {
            CefV8Value value;
            lock (_properties)
                _properties.TryGetValue(key, out value);
            if (value != null || !HasValue(key))
                return value ?? CreateUndefined();
            string exception;
            if (_accessor == null || !_accessor.Get(key, this, out value, out exception))
                return CreateUndefined();
            if (exception != null)
            {
                _exception = new CefV8Exception(exception);
                return null;
            }
            return value ?? CreateUndefined();
        }

        public bool SetValue(string key, CefV8Value value, CefV8PropertyAttribute attribute)
        {
            lock (_properties)
                _properties[key] = value;
            return IsObject;
        }

        /// <summary>An accessor property: read and written through the object's CefV8Accessor.</summary>
        public bool SetValue(string key, CefV8AccessControl settings, CefV8PropertyAttribute attribute)
        {
            lock (_properties)
                _properties[key] = null;
            return IsObject;
        }

        public bool HasException
        {
            get { return _exception != null; }
        }

        public CefV8Exception GetException()
        {
            return _exception;
        }

        /// <summary>Runs the handler on the renderer thread; null when it set an exception.</summary>
        public CefV8Value ExecuteFunction(CefV8Value obj, CefV8Value[] arguments)
        {
            return ExecuteFunctionWithContext(null, obj, arguments);
        }

        public CefV8Value ExecuteFunctionWithContext(CefV8Context context, CefV8Value obj, CefV8Value[] arguments)
        {
            if (_handler == null)
                return null;
            var renderer = CefRuntime.Renderer;
            if (renderer == null || renderer.IsCurrent)
                return Run(context, obj, arguments);
            return renderer.Call(() => Run(context, obj, arguments));
        }

        private CefV8Value Run(CefV8Context context, CefV8Value obj, CefV8Value[] arguments)
        {
            context = context ?? CefV8Context.GetCurrentContext() ?? _context;
            var entered = context != null && context.Enter();
            try
            {
                _exception = null;
                CefV8Value returnValue;
                string exception;
                var handled = _handler.Execute((string)_value, obj ?? (context == null ? null : context.GetGlobal()), arguments ?? new CefV8Value[0], out returnValue, out exception);
                if (exception != null)
                {
                    _exception = new CefV8Exception(exception);
                    return null;
                }
                return handled && returnValue != null ? returnValue : CreateUndefined();
            }
            finally
            {
                if (entered)
                    context.Exit();
            }
        }
    }

    public sealed class CefV8Context
    {
        [ThreadStatic]
        private static Stack<CefV8Context> _entered;
        private readonly CefBrowser _browser;
        private readonly CefFrame _frame;
        private readonly CefV8Value _global;

        internal CefV8Context(CefBrowser browser, CefFrame frame)
        {
            _browser = browser;
            _frame = frame;
            _global = CefV8Value.CreateObject(null);
            var functions = new WindowFunctions(this);
            foreach (var name in new[] { "open", "alert", "confirm", "prompt", "close" })
                _global.SetValue(name, CefV8Value.CreateFunction(name, functions, this), CefV8PropertyAttribute.None);
            IsValid = true;
        }

        /// <summary>False once the context has been released (its frame navigated or its browser closed).</summary>
        public bool IsValid { get; internal set; }

        public static bool InContext
        {
            get { return _entered != null && _entered.Count > 0; }
        }

        public static CefV8Context GetCurrentContext()
        {
            return InContext ? _entered.Peek() : null;
        }

        public CefV8Value GetGlobal()
        {
            return _global;
        }

        public CefBrowser GetBrowser()
        {
            return _browser;
        }

        public CefFrame GetFrame()
        {
            return _frame;
        }

        public CefTaskRunner GetTaskRunner()
        {
            var renderer = CefRuntime.Renderer;
            return renderer == null ? null : new CefTaskRunner(renderer);
        }

        public bool Enter()
        {
            if (!IsValid)
                return false;
            if (_entered == null)
                _entered = new Stack<CefV8Context>();
            _entered.Push(this);
            return true;
        }

        public bool Exit()
        {
            if (GetCurrentContext() != this)
                return false;
            _entered.Pop();
            return true;
        }

        /// <summary>No script runs: the code goes to the frame's ExecutedScripts; the result is undefined.</summary>
        public bool TryEval(string code, out CefV8Value retval, out CefV8Exception exception)
        {
            _frame.AddScript(code);
            retval = CefV8Value.CreateUndefined();
            exception = null;
            return true;
        }

        /// <summary>Stand-in only: the frame's list of scripts given to TryEval and ExecuteJavaScript, in order.</summary>
        public IList<string> ExecutedScripts
        {
            get { return _frame.ExecutedScripts; }
        }
    }

    /// <summary>The browser's own functions on a context's global: open, alert, confirm, prompt, close.</summary>
    internal sealed class WindowFunctions : CefV8Handler
    {
        private readonly CefV8Context _context;

        public WindowFunctions(CefV8Context context)
        {
            _context = context;
        }

        protected internal override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            var browser = _context.GetBrowser();
            var frame = _context.GetFrame();
            var text = arguments.Length > 0 ? arguments[0].GetStringValue() : "";
            var second = arguments.Length > 1 ? arguments[1].GetStringValue() : "";
            returnValue = CefV8Value.CreateUndefined();
            exception = null;
            switch (name)
            {
                case "open":
                    var url = text;
                    Uri page, target;
                    if (Uri.TryCreate(frame.Url, UriKind.Absolute, out page) && Uri.TryCreate(page, text, out target))
                        url = target.ToString();
                    var features = new CefPopupFeatures(arguments.Length > 2 ? arguments[2].GetStringValue() : "");
                    CefRuntime.UI.Call(() => browser.GetHost().OpenPopup(url, second, features));
                    break;
                case "close":
                    browser.GetHost().CloseBrowser(false);
                    break;
                default:
                    var type = name == "alert" ? CefJSDialogType.Alert : name == "confirm" ? CefJSDialogType.Confirm : CefJSDialogType.Prompt;
                    var handler = browser.Client.GetJSDialogHandler();
                    var callback = new CefJSDialogCallback();
                    var handled = CefRuntime.UI.Call(() =>
                    {
                        bool suppress;
                        return handler != null && handler.OnJSDialog(browser, frame.Url, "", type, text, second, callback, out suppress);
                    });
                    if (handled)
                        callback.Wait();
                    if (type == CefJSDialogType.Confirm)
                        returnValue = CefV8Value.CreateBool(callback.Success);
                    else if (type == CefJSDialogType.Prompt)
                        returnValue = callback.Success ? CefV8Value.CreateString(callback.UserInput) : CefV8Value.CreateNull();
                    break;
            }
            return true;
        }
    }
}
