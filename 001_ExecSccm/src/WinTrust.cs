/*
 * Checks whether a file carries a valid Authenticode signature by calling WinVerifyTrust in
 * wintrust.dll. The public method fills a WINTRUST_FILE_INFO with the path, copies it into
 * unmanaged memory, points a WINTRUST_DATA at that copy and calls the native function with the
 * generic verify action and no UI. The unmanaged copy is released in a finally block, so it is
 * freed whether the call returns or throws.
 */
using System;
using System.Runtime.InteropServices;

namespace DigitalCheck
{
    public static class WinTrust
    {
        #region wintrust.dll declarations

        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        const UInt32 WTD_UI_NONE = 2;
        /// <summary>
        /// No revocation checking beyond the provider's default is requested.
        /// </summary>
        const UInt32 WTD_REVOKE_NONE = 0;
        const UInt32 WTD_CHOICE_FILE = 1;
        /// <summary>
        /// No state handle is kept, so no second call is needed to close one.
        /// </summary>
        const UInt32 WTD_STATEACTION_IGNORE = 0;

        /// <summary>
        /// Field order matches the native structure; the Unicode char set marshals the path as the
        /// wide string the native field expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WINTRUST_FILE_INFO
        {
            public UInt32 cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// pFile stands for the native union, read as a file-info pointer because dwUnionChoice is
        /// set to the file choice.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class WINTRUST_DATA
        {
            public UInt32 cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public UInt32 dwUIChoice;
            public UInt32 fdwRevocationChecks;
            public UInt32 dwUnionChoice;
            public IntPtr pFile;
            public UInt32 dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public UInt32 dwProvFlags;
            public UInt32 dwUIContext;
        }

        /// <summary>
        /// LPStruct passes the Guid by pointer, and WINTRUST_DATA, being a class, is passed as a
        /// pointer too.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern Int32 WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WINTRUST_DATA pWVTData);

        #endregion

        /// <summary>
        /// Verifies the Authenticode signature of fileName with the generic verify action and no UI.
        /// True only when WinVerifyTrust answers 0.
        /// </summary>
        public static bool WinVerifyTrust(string fileName)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
            fileInfo.cbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fileInfo.pcwszFilePath = fileName;
            // The file info goes in its own block because WINTRUST_DATA holds a raw pointer to it,
            // not a nested copy.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = pFile;
                data.dwStateAction = WTD_STATEACTION_IGNORE;
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, data) == 0;
            }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr allocated, before the
                // block itself is freed.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
