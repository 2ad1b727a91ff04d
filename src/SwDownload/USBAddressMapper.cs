/*
 * Maps Windows COM port numbers to the USB hub and port a device sits on, and back. It walks
 * device instance keys under HKLM\SYSTEM\CurrentControlSet\Enum\USB, plus one WMI query.
 * PhysicalUSBAddress and VirtualUSBAddress are value-like keys whose equality uses upper-cased
 * text and exact numbers. GetPhysicalUSBAddress finds the instance whose Device Parameters
 * PortName holds the COM number and parses hub and port from its '&'-separated key name. For
 * interface (MI_xx) keys it follows ParentIDPrefix back to the parent instance. GetNewVirtualPort
 * scans the current serial ports for a different COM number at the same physical address.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO.Ports;
using System.Management;
using QC.QTMDotNetKernelInterface;

namespace SwDownload
{
    //interface to provide the comparator of the object to the Hashtable
    internal class PhysicalUSBAddress : IEqualityComparer<PhysicalUSBAddress>
    {
        /// <summary>
        /// The hub text is upper-cased in both constructors, so hub matching ignores case, while
        /// the port number must match exactly.
        /// </summary>
        private int portNumber;
        public int PortNumber
        {
            get { return portNumber; }
            set { portNumber = value; }
        }

        private string physicalHub = "";
        public string PhysicalHub
        {
            get { return physicalHub; }
            set { physicalHub = value; }
        }

        /// <summary>
        /// The port text is parsed with Convert.ToInt32, so "3" gives 3 and non-numeric text throws
        /// FormatException. A null hub throws on ToUpper.
        /// </summary>
        public PhysicalUSBAddress(string hub, string port)
        {
            physicalHub = hub.ToUpper();
            portNumber = Convert.ToInt32(port);
        }

        public PhysicalUSBAddress(string hub, int port)
        {
            physicalHub = hub.ToUpper();
            portNumber = port;
        }

        #region IEqualityComparer<PhysicalUSBAddress> Members


        //For equality compare.

        public override int GetHashCode()
        {
            return GetHashCode(this);
        }

        /// <summary>
        /// XORs the two field hashes. Equal addresses have identical fields, so they always hash
        /// alike, as Dictionary and HashSet need.
        /// </summary>
        public int GetHashCode(PhysicalUSBAddress obj)
        {
            return (obj.physicalHub.GetHashCode() ^
                    obj.portNumber.GetHashCode()
                ).GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            PhysicalUSBAddress p = obj as PhysicalUSBAddress;
            if (p == null)
                return false;

            return Equals(p);
        }

        /// <summary>
        /// Null yields false rather than an exception, so a lookup result that found nothing can be
        /// compared directly.
        /// </summary>
        public bool Equals(PhysicalUSBAddress usb)
        {
            if (usb == null)
                return false;

            return Equals(this, usb);
        }

        /// <summary>
        /// Both arguments are dereferenced, so neither may be null.
        /// </summary>
        public bool Equals(PhysicalUSBAddress obj1, PhysicalUSBAddress obj2)
        {
            return obj1.physicalHub.Equals(obj2.physicalHub) &&
                    obj1.portNumber.Equals(obj2.portNumber);
        }
        #endregion
    }

    /// <summary>
    /// Follows the same pattern for a VID, PID and COM number. VID and PID are upper-cased, so
    /// "abcd" equals "ABCD", and all three parts must match.
    /// </summary>
    internal class VirtualUSBAddress : IEqualityComparer<VirtualUSBAddress>
    {
        private string vendorID = "";
        public string Vid
        {
            get { return vendorID; }
        }
        private string productID = "";
        public string Pid
        {
            get { return productID; }
        }

        private int comPort;
        public int Comport
        {
            get { return comPort; }
        }
        public VirtualUSBAddress(string vid, string pid, int port)
        {
            vendorID = vid.ToUpper();
            productID = pid.ToUpper();
            comPort = port;
        }

        public override int GetHashCode()
        {
            return GetHashCode(this);
        }

        public int GetHashCode(VirtualUSBAddress obj)
        {
            return (obj.vendorID.GetHashCode() ^
                    obj.productID.GetHashCode() ^
                    obj.comPort.GetHashCode()
                ).GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            VirtualUSBAddress p = obj as VirtualUSBAddress;
            if (p == null)
                return false;

            return Equals(p);
        }

        public bool Equals(VirtualUSBAddress usb)
        {
            if (usb == null)
                return false;

            return Equals(this, usb);
        }

        /// <summary>
        /// Pid and Vid are checked first, and Comport decides only when both match.
        /// </summary>
        public bool Equals(VirtualUSBAddress obj1, VirtualUSBAddress obj2)
        {
            bool result = false;
            if (obj1.Pid.Equals(obj2.Pid) &&
                obj1.Vid.Equals(obj2.Vid))
                result = obj1.Comport.Equals(obj2.Comport);

            return result;
        }
    }

    class USBAddressMapper
    {
        private const String DEVICE_PARAM = "Device Parameters";
        private const String PORT_NAME = "PortName";
        private const String PARENT_ID_PREFIX = "ParentIDPrefix";

        public static PhysicalUSBAddress GetPhysicalUSBAddress(String vid, String pid, int port)
        {
            return GetPhysicalUSBAddress(new VirtualUSBAddress(vid, pid, port));
        }

        public static PhysicalUSBAddress GetPhysicalUSBAddress(VirtualUSBAddress usbInfo)
        {
            // When the &MI_00 key exists it is searched instead of the plain VID/PID key. The
            // plain key is then used only to find the parent instance.
            RegistryKey usbRoot = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\"
                                                        + "VID_" + usbInfo.Vid
                                                        + "&PID_" + usbInfo.Pid);

            RegistryKey interfaceRoot = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\"
                                                        + "VID_" + usbInfo.Vid
                                                        + "&PID_" + usbInfo.Pid + "&MI_00");

            RegistryKey root = interfaceRoot == null ? usbRoot : interfaceRoot;

            if (root == null)
                return null;

            foreach (String keyname in root.GetSubKeyNames())
            {
                RegistryKey key = root.OpenSubKey(keyname + '\\' + DEVICE_PARAM + '\\');

                if (key != null)
                {
                    String portName = (String)key.GetValue(PORT_NAME);
                    // PortName is compared as text after its first three characters: "COM7"
                    // becomes "7" and matches Comport 7. The length test skips values with nothing
                    // after the prefix.
                    if ((portName != null) && (portName.Length > 3))
                    {
                        portName = portName.Substring(3, portName.Length - 3);
                        if (portName.CompareTo(usbInfo.Comport.ToString()) == 0)
                        {
                            if (interfaceRoot == null)
                            {
                                //XP
                                String[] strings = keyname.Split('&');
                                // Pieces 1 and 3 of the '&'-split instance name become hub and
                                // port. For example, "6&1A2B3C4D&0&2" gives hub 1A2B3C4D and port
                                // 2. Names with fewer than four pieces are passed over.
                                if (strings.Length >= 4)
                                    return new PhysicalUSBAddress(strings[1], strings[3]);
                            }
                            else
                            {
                                foreach (String parentKeyName in usbRoot.GetSubKeyNames())
                                {
                                    RegistryKey parentKey = usbRoot.OpenSubKey(parentKeyName);
                                    // The last five characters are cut from the interface instance
                                    // name, e.g. "7&2F3E&0&0000" becomes "7&2F3E&0". The result
                                    // must equal a parent instance's ParentIDPrefix value. A name
                                    // shorter than five characters throws
                                    // ArgumentOutOfRangeException.
                                    string strValueName = keyname.Substring(0, keyname.Length - 5);
                                    if (strValueName.Equals(parentKey.GetValue(PARENT_ID_PREFIX)))
                                    {
                                        String[] parentKeyParts = parentKeyName.Split('&');
                                        if (parentKeyParts.Length >= 4)
                                            return new PhysicalUSBAddress(parentKeyParts[1], parentKeyParts[3]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Null when no instance holds the COM port or none of the matching names parse.
            return null;
        }

        public static PhysicalUSBAddress GetPhysicalUSBAddress(int virtualPort)
        {
            RegistryKey usbRoot = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB");

            if (usbRoot == null)
                return null;

            foreach (String rootKeyname in usbRoot.GetSubKeyNames())
            {
                // Interface keys other than MI_00 are skipped, so a composite device is matched
                // only through its first interface or its non-interface key.
                if (rootKeyname.Contains("&MI_") && !rootKeyname.Contains("&MI_00"))
                    continue;

                RegistryKey vidpidRoot = usbRoot.OpenSubKey(rootKeyname);

                foreach (String keyname in vidpidRoot.GetSubKeyNames())
                {
                    RegistryKey key = vidpidRoot.OpenSubKey(keyname + '\\' + DEVICE_PARAM);

                    if (key != null)
                    {
                        String portName = (String)key.GetValue(PORT_NAME);
                        if ((portName != null) && (portName.Length > 3))
                        {
                            // This parse is unguarded, so a PortName such as "COMX" throws
                            // FormatException out of the method.
                            int portNum = Convert.ToInt32(portName.Substring(3));
                            if (portNum == virtualPort)
                            {
                                UpdateDebugWindow(String.Format("portNum: {0}\t vidPidKeyName: {1, -23}\t addressKeyName: {2}",
                                    virtualPort, rootKeyname, keyname));

                                // The first instance with the matching COM number decides the
                                // result. A name with too few '&' pieces returns null rather than
                                // searching on.
                                if (rootKeyname.EndsWith("MI_00"))   //XP or Win's diag port.
                                {
                                    // Example: instance "7&2F3E&0&0000" under
                                    // "VID_1234&PID_5678&MI_00" looks for ParentIDPrefix
                                    // "7&2F3E&0" among the instances of "VID_1234&PID_5678".
                                    string strValueName = keyname.Replace("&0000", "");
                                    string strKeyName = rootKeyname.Replace("&MI_00", "");
                                    RegistryKey parentRoot = usbRoot.OpenSubKey(strKeyName);

                                    if (parentRoot != null)
                                    {
                                        foreach (String parentKeyName in parentRoot.GetSubKeyNames())
                                        {
                                            object parentIdPrefix = parentRoot.OpenSubKey(parentKeyName).GetValue(PARENT_ID_PREFIX);
                                            // Instances without a ParentIDPrefix value are
                                            // skipped. Those with one are logged before comparing.
                                            if (parentIdPrefix != null)
                                            {
                                                UpdateDebugWindow(String.Format("{0} subKey: {1}\t parentIdPrefix: {2}\t ",
                                                     strKeyName, parentKeyName, parentIdPrefix.ToString()));
                                                if (strValueName.Equals(parentIdPrefix))
                                                {
                                                    String[] parentKeyParts = parentKeyName.Split('&');
                                                    if (parentKeyParts.Length < 4)
                                                        return null;

                                                    return new PhysicalUSBAddress(parentKeyParts[1], parentKeyParts[3]);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    String[] strings = keyname.Split('&');
                                    if (strings.Length < 4)
                                        return null;

                                    return new PhysicalUSBAddress(strings[1], strings[3]);
                                }
                            }
                        }

                    }
                }
            }
            return null;
        }

        public static PhysicalUSBAddress GetPhysicalUSBAddress(int virtualPort,string strMI)
        {
            // Repeats the one-argument search with strMI in place of "&MI_00", e.g. "&MI_02".
            // strMI feeds Contains, EndsWith and Replace, so without its leading '&' the parent
            // key would come out as "VID_1234&PID_5678&" and not be found.
            RegistryKey usbRoot = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB");

            if (usbRoot == null)
                return null;

            foreach (String rootKeyname in usbRoot.GetSubKeyNames())
            {
                if (rootKeyname.Contains("&MI_") && !rootKeyname.Contains(strMI))
                    continue;

                RegistryKey vidpidRoot = usbRoot.OpenSubKey(rootKeyname);

                foreach (String keyname in vidpidRoot.GetSubKeyNames())
                {
                    RegistryKey key = vidpidRoot.OpenSubKey(keyname + '\\' + DEVICE_PARAM);

                    if (key != null)
                    {
                        String portName = (String)key.GetValue(PORT_NAME);
                        if ((portName != null) && (portName.Length > 3))
                        {
                            int portNum = Convert.ToInt32(portName.Substring(3));
                            if (portNum == virtualPort)
                            {
                                if (rootKeyname.EndsWith(strMI))   //XP or Win's diag port.
                                {
                                    // Here the instance name loses its last five characters rather
                                    // than a literal "&0000".
                                    string strValueName = keyname.Substring(0, keyname.Length - 5);
                                    string strKeyName = rootKeyname.Replace(strMI, "");
                                    RegistryKey parentRoot = usbRoot.OpenSubKey(strKeyName);

                                    if (parentRoot != null)
                                    {
                                        foreach (String parentKeyName in parentRoot.GetSubKeyNames())
                                        {
                                            if (strValueName.Equals(parentRoot.OpenSubKey(parentKeyName).GetValue(PARENT_ID_PREFIX)))
                                            {
                                                String[] parentKeyParts = parentKeyName.Split('&');
                                                if (parentKeyParts.Length < 4)
                                                    return null;

                                                return new PhysicalUSBAddress(parentKeyParts[1], parentKeyParts[3]);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    String[] strings = keyname.Split('&');
                                    if (strings.Length < 4)
                                        return null;

                                    return new PhysicalUSBAddress(strings[1], strings[3]);
                                }
                            }
                        }

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the VID and PID of the first MI_00 or non-interface key holding the COM port, or
        /// null if none does.
        /// </summary>
        public static VirtualUSBAddress GetVidPidFromRegistry(int virtualPort)
        {
            RegistryKey usbRoot = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB");

            if (usbRoot == null)
                return null;

            foreach (String rootKeyname in usbRoot.GetSubKeyNames())
            {
                if (rootKeyname.Contains("&MI_") && !rootKeyname.Contains("&MI_00"))
                    continue;
                RegistryKey vidpidRoot = usbRoot.OpenSubKey(rootKeyname);

                foreach (String keyname in vidpidRoot.GetSubKeyNames())
                {
                    RegistryKey key = vidpidRoot.OpenSubKey(keyname);
                    RegistryKey interfaceRoot = key.OpenSubKey(DEVICE_PARAM);

                    if (interfaceRoot != null)
                    {
                        String portName = (String)interfaceRoot.GetValue(PORT_NAME);
                        if ((portName != null) && (portName.Length > 3))
                        {
                            int portNum = Convert.ToInt32(portName.Substring(3));
                            if (portNum == virtualPort)
                            {
                                // remove the initial 4 characters
                                String[] parts = rootKeyname.Split('&');
                                // Remove(0, 4) drops the "VID_" and "PID_" prefixes, so
                                // "VID_1234&PID_5678" yields 1234 and 5678. A matching key name
                                // without '&' would make parts[1] throw IndexOutOfRangeException.
                                return new VirtualUSBAddress(parts[0].Remove(0, 4), parts[1].Remove(0, 4), virtualPort);
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Device names end in "(COMn)", so LIKE "%(COM5)%" finds COM5 and not COM50; only entries
        /// naming QDLoader or Diagnostics are accepted.
        /// </summary>
        public static VirtualUSBAddress GetVidPidFromWMI(int virtualPort)
        {
            // First query the WMI information for the COM port information
            String query = "SELECT * FROM Win32_PnPEntity WHERE Name LIKE " + "\"%(COM" + virtualPort.ToString() + ")%\"";
            // Both the searcher and the result collection are disposed when the loop ends or
            // returns.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query))
            using (ManagementObjectCollection results = searcher.Get())
            foreach (ManagementObject mgmtObj in results)
            {
                String name = (String)mgmtObj["Name"];
                // Found the right entry, If name is not QDLoader or Diagnostics, continue
                if (name.Contains("QDLoader") || name.Contains("Diagnostics"))
                {
                    // Example: DeviceID USB\VID_1234&PID_5678&MI_00\7&2F3E&0&0000 splits into
                    // three parts. The second part yields VID 1234 and PID 5678 once Substring(4)
                    // strips the prefixes. Only the first accepted entry is used.
                    String devID = (String)mgmtObj["DeviceID"];
                    // split string using backslash '\'
                    String[] parts = devID.Split(new Char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    // The part that we want is the 2nd part of the array
                    String vidPid = parts[1];
                    // Now split it using ampersand, the first part will be VID_xxxx, while the 2nd will be PID_xxxx
                    String[] vidPidParts = vidPid.Split(new Char[] { '&' });
                    // Create a new VirtualUSBAddress with the information needed
                    return new VirtualUSBAddress(vidPidParts[0].Substring(4), vidPidParts[1].Substring(4), virtualPort);
                }
            }
            // No vid pid is found, return null
            return null;
        }

        private static bool SetupRegistryEntry(String vid, String pid)
        {
            /* If we get an exception, then the Registry key for disabling serial number will be missing,
             * Default to the old situation of using the first available port.
             * Create the registry key here as this will only appear on an OS reboot
             * After first boot, the SubKeys will resolve correctly.
             */
            try
            {
                // Opening HKLM for writing usually needs administrator rights. Any exception here,
                // including the access failure, ends in false.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\UsbFlags\", true);
                if (registryKey != null)
                {
                    // The value is named IgnoreHWSerNum followed by VID and PID, and is written as
                    // a one-byte binary 1 only when absent. True means the key exists, whether or
                    // not a value was written.
                    if (registryKey.GetValue(@"IgnoreHWSerNum" + vid + pid) == null)
                    {
                        registryKey.SetValue(@"IgnoreHWSerNum" + vid + pid, new Byte[] { 1 }, RegistryValueKind.Binary);
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /*
         * Methods to get new virtual port to use after a virtual port change.
         * The first one assumes DIAG-QDLoader and does validation using that knowledge
         * The second is more generic and can accept a MI_XX parameter
         * Without the MI_XX parameter, this method uses the physical address of the first port 
         * that it encounters. This will be the 00 MI port for Win 7, so this should not
         * cause any issues in functionality. 
         * The MI_XX prototyped is used for USB modem downloads.
         */
        public static int GetNewVirtualPort(int oldPort)
        {
            // oldPort is passed along so the scan skips it even though it maps to the same
            // physical address.
            return GetNewVirtualPort(GetPhysicalUSBAddress(oldPort), oldPort);
        }

        public static int GetNewVirtualPort(PhysicalUSBAddress physicalAddress, int oldPort = -1)
        {
            // Ports are tried in the order GetPortNames returns them, and the first other port at
            // the same hub and port wins. Example: a device moved from COM5 to COM7 on the same
            // hub port gives 7, and 0 means none was found. Each candidate costs a full registry
            // walk.
            String[] portNames = SerialPort.GetPortNames();
            foreach (String portName in portNames)
            {
                int port = 0;
                try
                {
                    // Skips the first three characters, as in "COM12" to 12. A name whose rest is
                    // not a number is skipped by the catch.
                    port = Convert.ToInt32(portName.Substring(3));
                }
                catch (Exception)
                {
                    //not com port, continue with the for loop.
                    continue;
                }
                PhysicalUSBAddress addr = GetPhysicalUSBAddress(port);
                // addr may be null; Equals returns false then, so unmapped ports are passed over. An
                // old port with no physical address finds none.
                if (physicalAddress != null && physicalAddress.Equals(addr) && (oldPort != port))
                {
                    return port;
                }
            }
            return 0;
        }

        public static int GetNewVirtualPort(PhysicalUSBAddress physicalAddress, string strMI, int oldPort = -1)
        {
            String[] portNames = SerialPort.GetPortNames();
            foreach (String portName in portNames)
            {
                // Unlike the overload above, a port name whose rest does not parse throws
                // FormatException here.
                int port = Convert.ToInt32(portName.Substring(3));
                PhysicalUSBAddress addr = GetPhysicalUSBAddress(port, strMI);
                if (physicalAddress != null && physicalAddress.Equals(addr) && (oldPort != port))
                {
                    return port;
                }
            }
            return 0;
        }

        
        static void UpdateDebugWindow(String information)
        {
            // Sends the text to DebugMessage.Write with the tag "Debug".
            DebugMessage.Write("Debug", information);
        }
    }
}
