/*
 * Passes bytes, UTF-8 text or serialized objects between windows of different processes using the
 * Win32 WM_COPYDATA message. The sender copies the payload into unmanaged memory, tags it with a
 * DataType in dwData and sends it synchronously. The receiver's message handler reads the tag with
 * GetDataType and then calls the matching getter on the same Message while handling it. Object
 * payloads are read back only if they are strings; every other type comes back as null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows.Forms;


namespace GaldaVex.Lib
{
    public static class CrossProcess
    {
        public const int WM_COPYDATA = 0x4a;

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }


        /// <summary>
        /// The numeric values 0 to 3 travel in dwData, so sender and receiver must agree on this
        /// order.
        /// </summary>
        public enum DataType : uint
        {
            UNKNOW = 0,
            BYTE,
            TEXT,
            OBJECT
        };

        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam,ref COPYDATASTRUCT lParam);

        /// <summary>
        /// SendMessage blocks until the receiving window has processed the message, which is why
        /// the unmanaged buffer can be freed straight after it returns.
        /// </summary>
        private static void SendData(IntPtr window_handle, byte[] data, DataType type)
        {
            COPYDATASTRUCT copydata_struct;
            copydata_struct.dwData = (IntPtr)type;
            copydata_struct.cbData = data.Length;
            // Allocated with the payload's exact length, which cbData also reports to the
            // receiver.
            copydata_struct.lpData = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, copydata_struct.lpData, data.Length);
                SendMessage(window_handle, WM_COPYDATA, 0, ref copydata_struct);
            }
            finally
            {
                Marshal.FreeHGlobal(copydata_struct.lpData);
            }
        }

        public static void SendData(IntPtr window_handle, byte[] data)
        {
           SendData(window_handle, data, DataType.BYTE);
        }

        public static void SendData(IntPtr window_handle, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            SendData(window_handle, data, DataType.TEXT);
        }

        /// <summary>
        /// Chosen only when the argument's static type is neither string nor byte[], since those
        /// pick the more specific overloads.
        /// </summary>
        public static void SendData(IntPtr window_handle, object obj)
        {
            //序列化对象
            MemoryStream mem = new MemoryStream();
            BinaryFormatter f = new BinaryFormatter();
            f.Serialize(mem, obj);
            byte[] data = mem.GetBuffer();
            mem.Close();
            mem.Dispose();
         
            SendData(window_handle, data, DataType.OBJECT);
        }


        public static DataType GetDataType(Message m)
        {
            DataType type = DataType.UNKNOW;

            try
            {
                //取得由其它进程传来的数据。
                COPYDATASTRUCT copystruct = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
                // The cast does not check the range, so an unlisted tag such as 7 comes back as
                // (DataType)7 rather than UNKNOW.
                uint typevalue = (uint)(int)copystruct.dwData;
                type = (DataType)typevalue;
                return type;
            }
            catch
            {
                return DataType.UNKNOW;
            }
           
        }

        public static byte[] GetBytes(Message m)
        {
            //从消息体的LParam参数中取得  COPYDATASTRUCT 数据
            COPYDATASTRUCT copystruct = (COPYDATASTRUCT)(m.GetLParam(typeof(COPYDATASTRUCT)));
            // cbData gives the length; zero yields an empty array.
            byte[] bytes = new byte[copystruct.cbData];
            Marshal.Copy(copystruct.lpData, bytes, 0, bytes.Length);
            return bytes;
        }
        public static string GetString(Message m)
        {
            byte[] bytes = GetBytes(m);
            try
            {
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return "";
            }
         
        }
/// <summary>
/// 本函数设计者没有考虑安全性问题，无法防止伪造攻击，不推者跨进程情况使用。
/// </summary>
/// <param name="m"></param>
/// <returns></returns>
        public static object GetObject(Message m)
        {
            byte[] bytes = GetBytes(m);
            try
            {
                MemoryStream mem = new MemoryStream(bytes);
                BinaryFormatter f = new BinaryFormatter();
                f.Binder = new StringBinder();
                return f.Deserialize(mem);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 只接受发送方传来的字符串，其它类型一律拒绝。
        /// </summary>
        private sealed class StringBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Any type other than System.String throws, so GetObject's catch turns, for
                // example, a serialized int into null.
                if (typeName == typeof(string).FullName)
                {
                    return typeof(string);
                }
                throw new SerializationException(typeName);
            }
        }
    }
}
