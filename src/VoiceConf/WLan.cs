/*
 * Wraps the native Windows WLAN API (wlanapi.dll) to read and set two per-interface options,
 * background scanning and media streaming mode, on the first wireless interface it finds. initWLan
 * opens a client handle and stores it in clientHandle; the set and get methods and closeWLan use
 * that stored handle. Each set or get method enumerates the interfaces, copies the native list
 * into WLAN_INTERFACE_INFO_LIST by reading raw bytes at fixed offsets, and frees the native list.
 * It then sets or queries the first interface by its GUID. Results come back as ints: 1 or the
 * read value on success, 0 on failure, with exceptions swallowed.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace VoiceConf
{
    /// <summary>
    /// An instance holds one native client handle, so the expected order is initWLan, then any set
    /// or get calls, then closeWLan.
    /// </summary>
    public class WLan
    {
        /// <summary>
        /// A managed copy of the native interface list. Its constructor fills it by reading the
        /// buffer byte by byte instead of by marshalling, so the declared SizeConst = 1 array does
        /// not limit how many entries it holds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.None)]
        public struct WLAN_INTERFACE_INFO_LIST
        {
            public Int32 dwNumberOfItems;    // This is NOT the DWORD described in the Microsoft Windows API Docs.
            public Int32 dwIndex;    // The address of this element should point to one 32 bit unsigned integer describing the # of interfaces on this device.

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public WLAN_INTERFACE_INFO[] InterfaceInfo;

            /// <summary>
            /// pList must be a list returned by WlanEnumInterfaces that is still allocated, which
            /// is why callers build this before calling WlanFreeMemory. For example, with two
            /// interfaces, entry 1 starts 284 bytes in, its GUID is read from offset 292 and its
            /// description from offset 308.
            /// </summary>
            public WLAN_INTERFACE_INFO_LIST(IntPtr pList)
            {
                dwNumberOfItems = Marshal.ReadInt32(pList, 0);  // Since it is not, we have to read it to get the actual value.
                dwIndex = Marshal.ReadInt32(pList, 4);
                // A count of zero gives an empty array and skips the loop. Callers detect that
                // case through dwNumberOfItems before indexing element 0.
                InterfaceInfo = new WLAN_INTERFACE_INFO[dwNumberOfItems];

                for (int i = 0; i < dwNumberOfItems; i++)
                {
                    // Each element is 284 bytes: a 16-byte GUID, 256 bytes of description (128
                    // UTF-16 chars) and a 4-byte state, starting after the 8-byte header.
                    IntPtr pItemList = IntPtr.Add(pList, i * (284));    // We're going to copy 284 byte chunks to this struct, but we have to copy each element so that the struct's pointer points to the right place.
                    WLAN_INTERFACE_INFO wii = new WLAN_INTERFACE_INFO();
                    byte[] byGuid = new byte[16];

                    for (int j = 0; j < 16; j++)
                    {
                        byGuid[j] = Marshal.ReadByte(pItemList, 8 + j);   // read the struct, not the actual memory, in order to save the correct value.
                    }

                    // Guid(byte[]) reads the first three fields little-endian, which matches the
                    // in-memory GUID layout on Windows, so the value can be passed back by ref to
                    // WlanSetInterface and WlanQueryInterface.
                    wii.InterfaceGuid = new Guid(byGuid);
                    wii.InterfacePtr = IntPtr.Add(pItemList, 8);
                    // PtrToStringUni with an explicit length reads the full fixed width, including
                    // the zero padding after the name, and Replace strips those NUL characters
                    // from the result.
                    wii.strInterfaceDescription = Marshal.PtrToStringUni(IntPtr.Add(pItemList, 24), 256).Replace("\0", "");   // unicode converts hex "00" muncho to "hex 3F3F". For some reason, we need to strip this back into a utf "0" String.
                    InterfaceInfo[i] = wii;
                }   //End For Loop 
            }   // End Constructor  
        };

        /// <summary>
        /// Size = 284 fixes the marshalled size of this struct to the same per-entry stride that
        /// the list constructor uses when it walks the native buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.None, Size = 284)]
        public struct WLAN_INTERFACE_INFO
        {
            public Guid InterfaceGuid;  // type is _GUID which is a WIN32 SDK Structure. 
            public IntPtr InterfacePtr; // we cannot marshall pointers. 
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String strInterfaceDescription;     // Size of 256 is from WIN32 SDK Docs.
            public WLAN_INTERFACE_STATE isState;    // SIZE is 4 bytes.
        };

        /// <summary>
        /// Holds only named constants for the interface states, numbered 0 to 7.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.None)]
        public struct WLAN_INTERFACE_STATE
        {
            public const int wlan_interface_state_not_ready = 0;
            public const int wlan_interface_state_connected = 1;
            public const int wlan_interface_state_ad_hoc_network_formed = 2;
            public const int wlan_interface_state_disconnecting = 3;
            public const int wlan_interface_state_disconnected = 4;
            public const int wlan_interface_state_associating = 5;
            public const int wlan_interface_state_discovering = 6;
            public const int wlan_interface_state_authenticating = 7;
        }

        /// <summary>
        /// The kind of value that WlanQueryInterface reports through its last out parameter.
        /// </summary>
        public enum WLAN_OPCODE_VALUE_TYPE
        {
            wlan_opcode_value_type_query_only = 0,
            wlan_opcode_value_type_set_by_group_policy = 1,
            wlan_opcode_value_type_set_by_user = 2,
            wlan_opcode_value_type_invalid = 3
        }

        public enum WLAN_INTF_OPCODE
        {
            /// <summary>
            /// Members without an explicit value count up from the one before. So
            /// background_scan_enabled is 2, media_streaming_mode is 3, and statistics and rssi are
            /// 0x10000101 and 0x10000102.
            /// </summary>
            wlan_intf_opcode_autoconf_start = 0,
            wlan_intf_opcode_autoconf_enabled,
            wlan_intf_opcode_background_scan_enabled,
            wlan_intf_opcode_media_streaming_mode,
            wlan_intf_opcode_radio_state,
            wlan_intf_opcode_bss_type,
            wlan_intf_opcode_interface_state,
            wlan_intf_opcode_current_connection,
            wlan_intf_opcode_channel_number,
            wlan_intf_opcode_supported_infrastructure_auth_cipher_pairs,
            wlan_intf_opcode_supported_adhoc_auth_cipher_pairs,
            wlan_intf_opcode_supported_country_or_region_string_list,
            wlan_intf_opcode_current_operation_mode,
            wlan_intf_opcode_autoconf_end = 0x0fffffff,
            wlan_intf_opcode_msm_start = 0x10000100,
            wlan_intf_opcode_statistics,
            wlan_intf_opcode_rssi,
            wlan_intf_opcode_msm_end = 0x1fffffff,
            wlan_intf_opcode_security_start = 0x20010000,
            wlan_intf_opcode_security_end = 0x2fffffff,
            wlan_intf_opcode_ihv_start = 0x30000000,
            wlan_intf_opcode_ihv_end = 0x3fffffff
        }

        //wlanapi.dll:WlanOpenHandle
        //Microsoft Windows XP SP2 and later: 
        //DWORD WINAPI WlanOpenHandle(
        //  __in        DWORD dwClientVersion,
        //  __reserved  PVOID pReserved,
        //  __out       PDWORD pdwNegotiatedVersion,
        //  __out       PHANDLE phClientHandle
        //);

        [DllImport("wlanapi.dll", SetLastError = true)]
        private static extern int WlanOpenHandle
        (
            [In] uint dwClientVersion,
            [In, Out] IntPtr pReserved,
            out uint pdwNegotiatedVersion,
            out IntPtr phClientHandle
        );

        // wlanapi.dll:WlanCloseHandle
        // Microsoft Windows XP SP2 and later: 
        // DWORD WINAPI WlanCloseHandle(
        //  __in        HANDLE hClientHandle,
        //  __reserved  PVOID pReserved
        //);

        [DllImport("wlanapi.dll")]
        public static extern int WlanCloseHandle
        (
            [In] IntPtr clientHandle,
            [In, Out] IntPtr pReserved
        );

        /// <summary>
        /// On success, ppInterfaceList receives a list allocated by the native library, which must
        /// be released with WlanFreeMemory. Each caller here does so right after copying it.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        private static extern int WlanEnumInterfaces
        (
            [In] IntPtr hClientHandle,
            [In, Out] IntPtr pReserved,
            out IntPtr ppInterfaceList
        );

        /// <summary>
        /// On success, ppData points to a natively allocated buffer of pdwDataSize bytes, which the
        /// caller releases with WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        private static extern int WlanQueryInterface
        (
            [In] IntPtr hClientHandle,
            [In] ref Guid pInterfaceGuid,
            [In] WLAN_INTF_OPCODE opCode,
            [In, Out] IntPtr pReserved,
            out uint pdwDataSize,
            out IntPtr ppData,
            out WLAN_OPCODE_VALUE_TYPE pWlanOpcodeValueType
        );

        /// <summary>
        /// pData must point to dataSize readable bytes. The callers here always pass a 4-byte int.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern int WlanSetInterface
        (
            [In] IntPtr clientHandle,
            [In] ref Guid pInterfaceGuid,
            [In] WLAN_INTF_OPCODE opCode,
            [In] uint dataSize,
            [In] IntPtr pData,
            [In, Out] IntPtr pReserved
        );

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Zero until initWLan succeeds. The set and get methods pass it unchanged to the native
        /// calls, so they depend on initWLan having run first.
        /// </summary>
        private IntPtr clientHandle = IntPtr.Zero;

        public WLan()
        {
        }

        /// <summary>
        /// This returns 1 when the handle is opened, and 0 when the native call fails or throws.
        /// </summary>
        public int initWLan()
        {
            uint clientVersion = 1; //XP, should be 2 for Vista
            uint negotiatedVersion = 0;

            try
            {
                // WlanOpenHandle returns a Win32 error code, with 0 meaning success. On success
                // the handle is written straight into clientHandle through the out parameter.
                int result = WlanOpenHandle
                (
                    clientVersion,
                    IntPtr.Zero,
                    out negotiatedVersion,
                    out clientHandle
                );
                if (result != 0) return 0;
            }
            catch(Exception e)
            {
                // Any exception, such as the DLL being absent on the machine, yields 0 in the same
                // way as a native error code.
                return 0;
            }
            return 1;
        }

        public void closeWLan()
        {
            // The native handle is released here, so later set or get calls need a fresh initWLan.
            WlanCloseHandle(clientHandle, IntPtr.Zero);
        }

        /// <summary>
        /// Sets background scanning on the first enumerated interface only. It returns 1 on success
        /// and 0 on any failure or when no interface exists. The interface list from
        /// WlanEnumInterfaces is freed once it is copied.
        /// </summary>
        public int setBackgroundScanEnabled(bool scanEnabled)
        {
            Guid guid;
            IntPtr dataPtr = new IntPtr();

            try
            {

                IntPtr pIfaceList;

                // Enumerating on every call picks up adapters that were added or removed since the
                // last call.
                int result = WlanEnumInterfaces(clientHandle, IntPtr.Zero, out pIfaceList);

                if (result == 0)
                {
                    // The native list is copied before it is freed, because the constructor reads
                    // raw memory that is no longer valid after WlanFreeMemory.
                    WLAN_INTERFACE_INFO_LIST wilist = new WLAN_INTERFACE_INFO_LIST(pIfaceList);
                    WlanFreeMemory(pIfaceList);

                    // With no wireless interface, control falls through to the final return of 0.
                    if (wilist.dwNumberOfItems > 0)
                    {
                        // Only the first enumerated interface is changed, even when several exist.
                        guid = wilist.InterfaceInfo[0].InterfaceGuid;

                        int radioState = 0;

                        if (scanEnabled)
                        {
                            radioState = 1;
                        }

                        int returned = 1;

                        try
                        {
                            // This buffer comes from AllocHGlobal, so FreeHGlobal releases it.
                            dataPtr = Marshal.AllocHGlobal(4);
                            Marshal.WriteInt32(dataPtr, radioState);
                            // The value goes as a 4-byte int, which matches the dataSize of 4
                            // passed with it. A true argument writes 1 and a false one writes 0.
                            returned = WlanSetInterface(clientHandle,
                                                      ref guid,
                                                      WLAN_INTF_OPCODE.wlan_intf_opcode_background_scan_enabled,
                                                      4,
                                                      dataPtr,
                                                      IntPtr.Zero);
                        }
                        finally
                        {
                            // Runs even if WlanSetInterface throws, so the 4-byte buffer is
                            // released on every path once it has been allocated.
                            Marshal.FreeHGlobal(dataPtr);
                        }
                        // The native call returns 0 on success, which becomes 1 here. Any Win32
                        // error code becomes 0.
                        if (returned == 0)
                            return 1;
                        return 0;
                    }
                }
            }
            catch(Exception e)
            {
            }
            // Reached when enumeration fails, when no interface exists, or when any exception was
            // caught above.
            return 0;
        }

        /// <summary>
        /// Same as setBackgroundScanEnabled but for media streaming mode: true writes 1.
        /// </summary>
        public int setStreamingMediaModeEnabled(bool enabled)
        {
            Guid guid;
            IntPtr dataPtr = IntPtr.Zero;

            try
            {

                IntPtr pIfaceList;

                int result = WlanEnumInterfaces(clientHandle, IntPtr.Zero, out pIfaceList);

                if (result == 0)
                {
                    // As in setBackgroundScanEnabled, the list is copied out before the native
                    // buffer is freed.
                    WLAN_INTERFACE_INFO_LIST wilist = new WLAN_INTERFACE_INFO_LIST(pIfaceList);
                    WlanFreeMemory(pIfaceList);

                    if (wilist.dwNumberOfItems > 0)
                    {
                        guid = wilist.InterfaceInfo[0].InterfaceGuid;

                        int radioState = 0;

                        if (enabled)
                        {
                            radioState = 1;
                        }

                        int returned = 1;

                        try
                        {
                            dataPtr = Marshal.AllocHGlobal(4);
                            Marshal.WriteInt32(dataPtr, radioState);
                            // Same flow as the background-scan setter, but with the media
                            // streaming opcode, whose value is 3.
                            returned = WlanSetInterface(clientHandle,
                                                      ref guid,
                                                      WLAN_INTF_OPCODE.wlan_intf_opcode_media_streaming_mode,
                                                      4,
                                                      dataPtr,
                                                      IntPtr.Zero);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(dataPtr);
                        }
                        if (returned == 0)
                            return 1;
                        return 0;
                    }
                }
            }
            catch (Exception e)
            {
            }
            return 0;
        }

        /// <summary>
        /// Queries the background scan setting of the first interface and returns the 32-bit value
        /// that the native call reports. Any failure gives 0.
        /// </summary>
        public int GetBackgroundScanEnabled()
        {
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                uint dataSize;
                WLAN_OPCODE_VALUE_TYPE opType;

                IntPtr pIfaceList;

                int result = WlanEnumInterfaces(clientHandle, IntPtr.Zero, out pIfaceList);

                if (result == 0)
                {
                    WLAN_INTERFACE_INFO_LIST wilist = new WLAN_INTERFACE_INFO_LIST(pIfaceList);
                    WlanFreeMemory(pIfaceList);

                    if (wilist.dwNumberOfItems > 0)
                    {
                        Guid guid = wilist.InterfaceInfo[0].InterfaceGuid;

                        // On success, dataPtr refers to a native buffer that is read as one 32-bit
                        // value. dataSize and opType are received but not examined.
                        result = WlanQueryInterface(clientHandle,
                                                   ref guid,
                                                   WLAN_INTF_OPCODE.wlan_intf_opcode_background_scan_enabled,
                                                   IntPtr.Zero,
                                                   out dataSize,
                                                   out dataPtr,
                                                   out opType);

                        if (result == 0)
                        {
                            try
                            {
                                // The value is read before the finally block frees the buffer, so
                                // the returned int is already copied out when WlanFreeMemory runs.
                                return Marshal.ReadInt32(dataPtr);
                            }
                            finally
                            {
                                WlanFreeMemory(dataPtr);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            // 0 is returned both when the setting is reported as off and on any failure, so
            // callers cannot tell these two cases apart from this value alone.
            return 0;
        }

        /// <summary>
        /// Mirrors GetBackgroundScanEnabled, but queries media streaming mode of the first
        /// interface instead.
        /// </summary>
        public int GetStreamingModeEnabled()
        {
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                uint dataSize;
                WLAN_OPCODE_VALUE_TYPE opType;

                IntPtr pIfaceList;

                int result = WlanEnumInterfaces(clientHandle, IntPtr.Zero, out pIfaceList);

                if (result == 0)
                {
                    WLAN_INTERFACE_INFO_LIST wilist = new WLAN_INTERFACE_INFO_LIST(pIfaceList);
                    WlanFreeMemory(pIfaceList);

                    if (wilist.dwNumberOfItems > 0)
                    {
                        Guid guid = wilist.InterfaceInfo[0].InterfaceGuid;

                        // Uses the same opcode that setStreamingMediaModeEnabled writes, so this
                        // reads back the value that method set on the first interface.
                        result = WlanQueryInterface(clientHandle,
                                                   ref guid,
                                                   WLAN_INTF_OPCODE.wlan_intf_opcode_media_streaming_mode,
                                                   IntPtr.Zero,
                                                   out dataSize,
                                                   out dataPtr,
                                                   out opType);

                        if (result == 0)
                        {
                            try
                            {
                                return Marshal.ReadInt32(dataPtr);
                            }
                            finally
                            {
                                // Frees the query buffer whether or not ReadInt32 throws, after
                                // the value has been taken.
                                WlanFreeMemory(dataPtr);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            // As with the background-scan getter, 0 here covers both a reported value of 0 and any
            // failure.
            return 0;
        }
    }
}
