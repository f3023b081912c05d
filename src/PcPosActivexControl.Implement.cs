/*
 * Implements the COM IObjectSafety interface on the control. Every interface id gets the same
 * fixed answer: the untrusted-caller and untrusted-data options are reported as both supported and
 * enabled, and requests to change them are accepted without effect.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32;
using PcPosActivex.Interfaces;

namespace PcPosActivex
{
    public partial class PcPosActivexControl : IObjectSafety
    {
        #region IObjectSafety Members
        /// <summary>
        /// Bit flags matching the IObjectSafety option values. Only the first two are ever combined
        /// in this file.
        /// </summary>
        [Serializable, Flags, ComVisible(true)]
        public enum ObjectSafetyOptions
        {
            InterfacesafeForUntrustedCaller = 0x00000001,
            InterfacesafeForUntrustedData = 0x00000002,
            InterfaceUsesDispex = 0x00000004,
            InterfaceUsesSecurityManager = 0x00000008,
        }

        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // 0x1 | 0x2 gives 3. The same value goes into both out parameters whatever riid is
            // passed.
            ObjectSafetyOptions flags = ObjectSafetyOptions.InterfacesafeForUntrustedCaller | ObjectSafetyOptions.InterfacesafeForUntrustedData;
            pdwSupportedOptions = (int)flags;
            pdwEnabledOptions = (int)flags;
            return 0;
        }


        public int SetInterfaceSafetyOptions(ref Guid riid,
            int dwOptionSetMask, int dwEnabledOptions)
        {
            // Returns 0 (S_OK) for any mask and option set without storing them, so
            // GetInterfaceSafetyOptions keeps reporting 3.
            return 0;
        }
        #endregion
    }
}
