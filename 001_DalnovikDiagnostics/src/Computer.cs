/*
 * Reports the local machine's name in a chosen ExtendedNameFormat, through secur32, and its
 * processor address width, through a WMI query on Win32_Processor. Each call is traced with
 * Tracer.LogEntrance and LogExit. The name lookup throws on failure, while the architecture lookup
 * falls back to Any.
 */
using System;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Dalnovik.Diagnostics
{
    public static class Computer
    {
        [DllImport("Secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Int32 GetComputerObjectName(ExtendedNameFormat nameFormat, StringBuilder lpNameBuffer,
                                                             ref Int32 lpnSize);

        public static String GetComputerName(ExtendedNameFormat format)
        {
            Tracer.LogEntrance(format);

            Int32 bufferSize = 0;
            // This call passes no buffer only so that the needed length is written into
            // bufferSize; its status is ignored, and the second call uses that length.
            GetComputerObjectName(format, null, ref bufferSize);

            var nameBuilder = new StringBuilder(bufferSize);
            Int32 status = GetComputerObjectName(format, nameBuilder, ref bufferSize);

            // Zero means failure; a Win32Exception built without arguments picks up the last Win32
            // error that SetLastError keeps, and it is traced before the throw.
            if (status == 0)
            {
                var ex = new Win32Exception();
                Tracer.LogExit(ex);
                throw ex;
            }

            string computerName = nameBuilder.ToString();
            Tracer.LogExit(computerName);
            return computerName;
        }

        public static ProcessorArchitecture GetProcessorArchitecture()
        {
            Tracer.LogEntrance();
            ProcessorArchitecture arch;
            try
            {
                var query = new ObjectQuery("SELECT * FROM Win32_Processor");
                var scope = new ManagementScope(@"root\cimv2");
                var searcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection results = searcher.Get();
                string addressWidth = null;

                foreach (ManagementObject item in results)
                {
                    // Only the first processor instance is read; with no instances, addressWidth
                    // stays null.
                    PropertyData resourceAllocated = item.Properties["AddressWidth"];
                    addressWidth = resourceAllocated.Value.ToString();
                    break;
                }

                // Any width other than "32", null included, counts as x64; a null property value
                // throws instead and lands in the catch, giving Any.
                if (addressWidth == "32")
                {
                    arch = ProcessorArchitecture.x86;
                }
                else
                {
                    arch = ProcessorArchitecture.x64;
                }
            }
            catch
            {
                arch = ProcessorArchitecture.Any;
            }

            Tracer.LogExit(arch);
            return arch;
        }
    }
}
