/*
 * Declares the COM contracts a caller uses to create and drive file-transfer jobs. A manager
 * creates a job, which returns its identifier and job interface, or enumerates existing jobs
 * through an enumerator's Next. A job takes remote-to-local file pairs and can be resumed,
 * cancelled, queried for state and display name, and given a no-progress timeout. A derived job
 * interface adds a program and parameters to register. The GUID struct and the two enums carry
 * values across the native boundary.
 */
using BackgroundCopyManager;
using BackgroundCopyManager1_5;
using Ixvevo.Bridge.Log;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace BackgroundCopyManager
{
    /// <summary>
    /// These COM interfaces are declared by GUID. Methods are called by vtable slot in declaration
    /// order, so reordering or inserting members changes which native method runs. Each
    /// _VtblGapN_1 holds the slot of one native method that is not called, and an interface lays
    /// out only its own members, so a derived one holds its base's slots again.
    /// </summary>
    [ComImport]
    [Guid("37668D37-507E-4160-9316-26306D150B12")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IBackgroundCopyJob
    {
        void _VtblGap1_1();

        /// <summary>
        /// LPWStr makes each string cross as a null-terminated UTF-16 pointer; the job receives the
        /// remote URL and the local file name to write it to.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddFile([In] [MarshalAs(UnmanagedType.LPWStr)] string RemoteUrl, [In] [MarshalAs(UnmanagedType.LPWStr)] string LocalName);

        void _VtblGap2_1();
        void _VtblGap3_1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void Resume();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void Cancel();

        void _VtblGap4_1();
        void _VtblGap5_1();
        void _VtblGap6_1();
        void _VtblGap7_1();
        void _VtblGap8_1();

        /// <summary>
        /// The native side writes a 32-bit number that is read as BG_JOB_STATE, so that enum's
        /// member order must keep the native numbering.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetState(out BG_JOB_STATE pVal);

        void _VtblGap9_1();
        void _VtblGap10_1();
        void _VtblGap11_1();

        /// <summary>
        /// For an out LPWStr string, the marshaler copies the native string into a managed string
        /// and frees the native buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string pVal);

        void _VtblGap12_1();
        void _VtblGap13_1();
        void _VtblGap14_1();
        void _VtblGap15_1();
        void _VtblGap16_1();
        void _VtblGap17_1();
        void _VtblGap18_1();
        void _VtblGap19_1();
        void _VtblGap20_1();
        void _VtblGap21_1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetNoProgressTimeout([In] uint Seconds);
    }

    [ComImport]
    [Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IBackgroundCopyManager
    {
        /// <summary>
        /// BG_JOB_TYPE declares only the download member, so Type is always 0 here.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CreateJob([In] [MarshalAs(UnmanagedType.LPWStr)] string DisplayName, [In] BG_JOB_TYPE Type, out GUID pJobId, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);

        void _VtblGap1_1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void EnumJobs([In] uint dwFlags, [MarshalAs(UnmanagedType.Interface)] out IEnumBackgroundCopyJobs ppenum);
    }

    [ComImport]
    [Guid("1AF4F612-3B71-466F-8F58-7B6F73AC57AD")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IEnumBackgroundCopyJobs
    {
        /// <summary>
        /// rgelt is a single interface, not an array, so a celt above 1 does not fit this
        /// declaration; pceltFetched is passed both ways so the caller can see how many jobs came
        /// back.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Next([In] uint celt, [MarshalAs(UnmanagedType.Interface)]out IBackgroundCopyJob rgelt, [In][Out]ref uint pceltFetched);
    }

    /// <summary>
    /// Matches the native 16-byte identifier: 4, 2 and 2 bytes, then 8 bytes stored inline because
    /// ByValArray with SizeConst 8 copies the array into the struct instead of passing a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [TypeIdentifier("1deeb74f-7915-4560-b558-918c83f176a6", "BackgroundCopyManager.GUID")]
    public struct GUID
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;
    }

    [TypeIdentifier("1deeb74f-7915-4560-b558-918c83f176a6", "BackgroundCopyManager.BG_JOB_TYPE")]
    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD,
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order, for example queued is 0, transferred is 6
    /// and cancelled is 8.
    /// </summary>
    [TypeIdentifier("1deeb74f-7915-4560-b558-918c83f176a6", "BackgroundCopyManager.BG_JOB_STATE")]
    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED,
        BG_JOB_STATE_CONNECTING,
        BG_JOB_STATE_TRANSFERRING,
        BG_JOB_STATE_SUSPENDED,
        BG_JOB_STATE_ERROR,
        BG_JOB_STATE_TRANSIENT_ERROR,
        BG_JOB_STATE_TRANSFERRED,
        BG_JOB_STATE_ACKNOWLEDGED,
        BG_JOB_STATE_CANCELLED,
    }
}

namespace BackgroundCopyManager1_5
{
    /// <summary>
    /// The base declares 27 members, gaps and named methods together, and this interface has 32
    /// gaps. The first 27 gaps repeat the base's slots, so SetNotifyCmdLine is this interface's
    /// 33rd method, after the three IUnknown slots.
    /// </summary>
    [ComImport]
    [Guid("54B50739-686F-45EB-9DFF-D6A9A0FAA9AF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IBackgroundCopyJob2 : BackgroundCopyManager.IBackgroundCopyJob
    {
        void _VtblGap22_1();
        void _VtblGap23_1();
        void _VtblGap24_1();
        void _VtblGap25_1();
        void _VtblGap26_1();
        void _VtblGap27_1();
        void _VtblGap28_1();
        void _VtblGap29_1();
        void _VtblGap30_1();
        void _VtblGap31_1();
        void _VtblGap32_1();
        void _VtblGap33_1();
        void _VtblGap34_1();
        void _VtblGap35_1();
        void _VtblGap36_1();
        void _VtblGap37_1();
        void _VtblGap38_1();
        void _VtblGap39_1();
        void _VtblGap40_1();
        void _VtblGap41_1();
        void _VtblGap42_1();
        void _VtblGap43_1();
        void _VtblGap44_1();
        void _VtblGap45_1();
        void _VtblGap46_1();
        void _VtblGap47_1();
        void _VtblGap48_1();
        void _VtblGap49_1();
        void _VtblGap50_1();
        void _VtblGap51_1();
        void _VtblGap52_1();
        void _VtblGap53_1();

        /// <summary>
        /// Program and Parameters are sent as two separate UTF-16 strings.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetNotifyCmdLine([In] [MarshalAs(UnmanagedType.LPWStr)] string Program, [In] [MarshalAs(UnmanagedType.LPWStr)] string Parameters);
    }
}
