// Stand-in for Xilium.CefGlue (CEF), written for GaldaVex: not the real library. V8 with no script
// engine: in-memory values, contexts, and functions whose handler runs on the renderer thread.
// Scripts cannot run here; TryEval and ExecuteJavaScript keep them in the frame's ExecutedScripts.
using System;
using System.Collections.Generic;

namespace Xilium.CefGlue
{
    [Flags]
    public enum CefV8PropertyAttribute { None = 0, ReadOnly = 1, DontEnum = 2, DontDelete = 4 }

    [Flags]
    public enum CefV8AccessControl { Default = 0, AllCanRead = 1, AllCanWrite = 2, ProhibitsOverwriting = 4 }

    public abstract class CefV8Handler
    {
        // A non-null exception makes the call throw it.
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

        public string Message { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// In this stub the class has no members and cannot be created. CefGlue's CefV8StackTrace gives
    /// the current script stack through GetCurrent, with FrameCount and GetFrame.
    /// </summary>
    public sealed class CefV8StackTrace
    {
        private CefV8StackTrace()
        {
        }
    }

    // An in-memory value: undefined, null, bool, int, double, string, object or function.
    public sealed class CefV8Value
    {
        private enum Kind { Undefined, Null, Bool, Int, Double, String, Object, Function }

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

        public static CefV8Value CreateUndefined() => new CefV8Value(Kind.Undefined, null);

        public static CefV8Value CreateNull() => new CefV8Value(Kind.Null, null);

        public static CefV8Value CreateBool(bool value) => new CefV8Value(Kind.Bool, value);

        public static CefV8Value CreateInt(int value) => new CefV8Value(Kind.Int, value);

        public static CefV8Value CreateDouble(double value) => new CefV8Value(Kind.Double, value);

        public static CefV8Value CreateString(string value) => new CefV8Value(Kind.String, value ?? "");

        public static CefV8Value CreateObject(CefV8Accessor accessor) => new CefV8Value(Kind.Object, null, accessor);

        // Runs in the context current when it was made unless the call gives or enters another.
        public static CefV8Value CreateFunction(string name, CefV8Handler handler) => CreateFunction(name, handler, CefV8Context.GetCurrentContext());

        internal static CefV8Value CreateFunction(string name, CefV8Handler handler, CefV8Context context) => new CefV8Value(Kind.Function, name, null, handler, context);

        public bool IsUndefined => _kind == Kind.Undefined;
        public bool IsNull => _kind == Kind.Null;
        public bool IsBool => _kind == Kind.Bool;
        public bool IsInt => _kind == Kind.Int;
        public bool IsDouble => _kind == Kind.Int || _kind == Kind.Double;
        public bool IsString => _kind == Kind.String;
        public bool IsObject => _kind == Kind.Object || _kind == Kind.Function;
        public bool IsFunction => _kind == Kind.Function;

        public bool GetBoolValue() => _kind == Kind.Bool && (bool)_value;

        public int GetIntValue() => IsDouble ? Convert.ToInt32(_value) : 0;

        public double GetDoubleValue() => IsDouble ? Convert.ToDouble(_value) : 0;

        public string GetStringValue() => _kind == Kind.String ? (string)_value : "";

        public bool HasValue(string key)
        {
            lock (_properties)
                return _properties.ContainsKey(key);
        }

        // Undefined when missing; an accessor property is read through the object's accessor.
        public CefV8Value GetValue(string key)
        {
            CefV8Value value;
            lock (_properties)
            {
                if (!_properties.TryGetValue(key, out value))
                    return CreateUndefined();
            }
            string exception;
            if (value != null || _accessor == null || !_accessor.Get(key, this, out value, out exception))
                return value ?? CreateUndefined();
            _exception = exception == null ? null : new CefV8Exception(exception);
            return exception == null ? value ?? CreateUndefined() : null;
        }

        /// <summary>
        /// This stub ignores the attribute, so a ReadOnly property can still be overwritten by a
        /// later SetValue. In V8 a ReadOnly property keeps its first value.
        /// </summary>
        public bool SetValue(string key, CefV8Value value, CefV8PropertyAttribute attribute)
        {
            lock (_properties)
                _properties[key] = value;
            return IsObject;
        }

        // An accessor property, read and written through the object's CefV8Accessor.
        public bool SetValue(string key, CefV8AccessControl settings, CefV8PropertyAttribute attribute) => SetValue(key, null, attribute);

        public bool HasException => _exception != null;

        public CefV8Exception GetException() => _exception;

        // Runs the handler on the renderer thread (waiting for it); null when it gave an exception.
        public CefV8Value ExecuteFunction(CefV8Value obj, CefV8Value[] arguments) => ExecuteFunctionWithContext(null, obj, arguments);

        public CefV8Value ExecuteFunctionWithContext(CefV8Context context, CefV8Value obj, CefV8Value[] arguments)
        {
            var renderer = CefRuntime.Renderer;
            if (_handler == null)
                return null;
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
                CefV8Value returnValue;
                string exception;
                var handled = _handler.Execute((string)_value, obj ?? context?.GetGlobal(), arguments ?? new CefV8Value[0], out returnValue, out exception);
                _exception = exception == null ? null : new CefV8Exception(exception);
                return exception != null ? null : handled && returnValue != null ? returnValue : CreateUndefined();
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
        private readonly CefV8Value _global = CefV8Value.CreateObject(null);

        // Its global holds the browser's own open, alert, confirm, prompt and close.
        internal CefV8Context(CefBrowser browser, CefFrame frame)
        {
            _browser = browser;
            _frame = frame;
            var functions = new WindowFunctions(this);
            foreach (var name in new[] { "open", "alert", "confirm", "prompt", "close" })
                _global.SetValue(name, CefV8Value.CreateFunction(name, functions, this), CefV8PropertyAttribute.None);
            IsValid = true;
        }

        // False once released: its frame went on to another document or its browser closed.
        public bool IsValid { get; internal set; }

        public static bool InContext => _entered != null && _entered.Count > 0;

        public static CefV8Context GetCurrentContext() => InContext ? _entered.Peek() : null;

        public CefV8Value GetGlobal() => _global;

        public CefBrowser GetBrowser() => _browser;

        public CefFrame GetFrame() => _frame;

        public CefTaskRunner GetTaskRunner() => CefRuntime.Renderer == null ? null : new CefTaskRunner(CefRuntime.Renderer);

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

        // No script runs: the code goes to the frame's ExecutedScripts; true with undefined.
        public bool TryEval(string code, out CefV8Value retval, out CefV8Exception exception)
        {
            _frame.AddScript(code);
            retval = CefV8Value.CreateUndefined();
            exception = null;
            return true;
        }

        public IList<string> ExecutedScripts => _frame.ExecutedScripts;
    }

    // open(url, name, features): OnBeforePopup, then a popup browser unless cancelled. alert,
    // confirm, prompt: OnJSDialog, waiting for its callback when it returns true. close(): CloseBrowser.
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
            var first = arguments.Length > 0 ? arguments[0].GetStringValue() : "";
            var second = arguments.Length > 1 ? arguments[1].GetStringValue() : "";
            returnValue = CefV8Value.CreateUndefined();
            exception = null;
            if (name == "open")
            {
                Uri page, target;
                var url = Uri.TryCreate(frame.Url, UriKind.Absolute, out page) && Uri.TryCreate(page, first, out target) ? target.ToString() : first;
                var features = new CefPopupFeatures(arguments.Length > 2 ? arguments[2].GetStringValue() : "");
                CefRuntime.UI.Call(() => browser.GetHost().OpenPopup(url, second, features));
            }
            else if (name == "close")
            {
                browser.GetHost().CloseBrowser(false);
            }
            else
            {
                var type = name == "alert" ? CefJSDialogType.Alert : name == "confirm" ? CefJSDialogType.Confirm : CefJSDialogType.Prompt;
                var handler = browser.Client.GetJSDialogHandler();
                var callback = new CefJSDialogCallback();
                bool suppress;
                if (CefRuntime.UI.Call(() => handler != null && handler.OnJSDialog(browser, frame.Url, "", type, first, second, callback, out suppress)))
                    callback.Done.WaitOne();
                if (type == CefJSDialogType.Confirm)
                    returnValue = CefV8Value.CreateBool(callback.Success);
                else if (type == CefJSDialogType.Prompt)
                    returnValue = callback.Success ? CefV8Value.CreateString(callback.UserInput) : CefV8Value.CreateNull();
            }
            return true;
        }
    }
}
