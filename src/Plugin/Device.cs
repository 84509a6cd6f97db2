/*
 * Builds a device description for the page as an asynchronous plugin action. It reads OS platform
 * and version from Environment, adds fixed name and cordova strings, takes a uuid from the first
 * physical disk's serial number read via WMI, and passes the object with status OK to
 * window.cordova.callbackSuccess under the caller's callback id.
 */
using System;
using Xilium.CefGlue;
using System.Management;

namespace GaldaVex.Plugin
{
    public class Device : PluginBase
    {
        [Async(true)]
        public void getDeviceInfo(PluginTaskInfo info)
        {
            // The context may be gone by the time the posted task runs; then no callback is made.
            // Enter must come before creating V8 values, and Exit closes it at the end.
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }

            info.Context.Enter();

            CefV8Value message = CefV8Value.CreateObject(null);
            CefV8Value phonegap = CefV8Value.CreateObject(null);
            phonegap.SetValue("platform", CefV8Value.CreateString(Environment.OSVersion.Platform.ToString()), CefV8PropertyAttribute.None);
            phonegap.SetValue("version", CefV8Value.CreateString(Environment.OSVersion.Version.ToString()), CefV8PropertyAttribute.None);
            phonegap.SetValue("name", CefV8Value.CreateString("Windows 7"), CefV8PropertyAttribute.None);
            phonegap.SetValue("cordova", CefV8Value.CreateString("1.8"), CefV8PropertyAttribute.None);
            phonegap.SetValue("uuid", CefV8Value.CreateString(GetHardDiskID()), CefV8PropertyAttribute.None);
            message.SetValue("message", phonegap, CefV8PropertyAttribute.None);
            message.SetValue("status", CefV8Value.CreateInt((int)PluginResult.Status.OK), CefV8PropertyAttribute.None);

            CefV8Value window = info.Context.GetGlobal();
            CefV8Value cordova = window.GetValue("cordova");
            CefV8Value callbackSuccess = cordova.GetValue("callbackSuccess");
            callbackSuccess.ExecuteFunctionWithContext(info.Context, info.Context.GetGlobal(),
                new CefV8Value[] { CefV8Value.CreateString(info.CallbackID), message });
            info.Context.Exit();
        }

        private string GetHardDiskID()
        {
            try
            {
                using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia"))
                using (ManagementObjectCollection media = objectSearcher.Get())
                {
                    // Only the first Win32_PhysicalMedia instance is read. The result is null when
                    // there are none, and "" when the query or a null SerialNumber throws.
                    string result = null;
                    foreach (ManagementObject mo in media)
                    {
                        result = mo["SerialNumber"].ToString().Trim();
                        mo.Dispose();
                        break;
                    }
                    return result;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

    }
}
