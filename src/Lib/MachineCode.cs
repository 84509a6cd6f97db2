/*
 * Reads hardware identifiers through WMI classes: a processor id, a disk drive model and the MAC
 * address of an IP-enabled network adapter. Each method returns an empty string when no matching
 * instance is found.
 */
using System.Management;

namespace GaldaVex.Lib {
    public static class MachineCode
    {
        public static string GetCpuInfo()
        {
            string cpuInfo = "";
            using (ManagementClass cimobject = new ManagementClass("Win32_Processor"))
            {
                ManagementObjectCollection moc = cimobject.GetInstances();
                // Each instance overwrites cpuInfo, so with several processors the id of the last
                // one enumerated is returned.
                foreach (ManagementObject mo in moc)
                {
                    cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                    mo.Dispose();
                }
            }
            return cpuInfo;
        }

        /// <summary>
        /// 获取硬盘ID
        /// </summary>
        /// <returns></returns>
        public static string GetHardDiskID()
        {
            string HDid = "";
            using (ManagementClass cimobject = new ManagementClass("Win32_DiskDrive"))
            {
                ManagementObjectCollection moc = cimobject.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // Reads the Model property rather than a serial number, and as with the
                    // processor, the last drive enumerated wins.
                    HDid = (string)mo.Properties["Model"].Value;
                    mo.Dispose();
                }
            }
            return HDid.ToString();
        }

        public static string GetMacAddress()
        {
            string MacAddress = "";
            using (ManagementClass cimobject = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                ManagementObjectCollection moc = cimobject.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    try{
                        // The break stops at the first IP-enabled adapter, so its address is
                        // returned rather than the last one's.
                        if ((bool) (mo["IPEnabled"]))
                        {
                            MacAddress = mo["MacAddress"].ToString();
                            break;
                        }
                    }finally{
                        // The finally block disposes the current instance even when the loop exits
                        // through break.
                        mo.Dispose();
                    }
                    

                }
                
            }
            return MacAddress;
        }
    }
}
