/*
 * Declares the native entry points of the core fingerprint library and the callback signatures it
 * invokes. The ZalnoVik wrapper calls these to detect, initialise, capture, extract templates or
 * images, and match. Results come back as integer error codes, with data returned through
 * caller-sized byte buffers, out parameters or callbacks.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalnoVik
{
    class Dll
    {
        /// <summary>
        /// The library is loaded on the first call to any import, so the ZalnoVik constructor
        /// writes it into the application folder before that. It chooses the 32- or 64-bit embedded
        /// resource by pointer size.
        /// </summary>
        const string DllName = "ZalnoVik_Core.dll";

        /// <summary>
        /// Callbacks use StdCall, while each import here uses Cdecl.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void NATIVE_PREVIEW_CALLBACK(int ErrorCode, int Quality, IntPtr PreviewImage, int PreviewImageLen);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void NATIVE_CAPTURE_COMPLETE_CALLBACK(int ErrorCode, int Quality, int NFIQ);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ZalnoVik_GetVersion(Byte[] ver);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_IsDeviceConnected(Int32 fd,Byte[] pcProductName, Int32 ProductNameLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ZalnoVik_InitDevice(int fd, Byte[] pcProductName, int ProductNameLen, ref ZENLELOR_DEVICE_INFO StDeviceInfo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ZalnoVik_UninitDevice();

        /// <summary>
        /// Native code does not keep function-pointer delegates alive, so the wrapper holds them in
        /// fields for as long as preview or completion callbacks may fire.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_StartCapture(int Quality, int TimeOut, [MarshalAs(UnmanagedType.FunctionPtr)]ZalnoVikNative.PREVIEW_CALLBACK p_CapturePreviewCallBack,[MarshalAs(UnmanagedType.FunctionPtr)]ZalnoVikNative.CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_AutoCapture(int minQuality, int TimeOut, out int Quality,out int NFIQ, [MarshalAs(UnmanagedType.FunctionPtr)]ZalnoVikNative.PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_StopCapture();

        /// <summary>
        /// The caller allocates the output buffer: the wrapper sizes it as width times height plus
        /// 5000 bytes from the device info and copies out only the returned length.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_GetTemplate(Byte[] out_pTemplate, out Int32 TemplateLen, TEMPLATE_FORMAT Format, int CompressionRatio);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_GetImage(Byte[] out_pImage, out int ImageLen, IMAGE_FORMAT Format, int CompressionRatio);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_MatchTemplate(Byte[] probTemplate, Int32 probTemplateLen, Byte[] galleryTemplate, Int32 galleryTemplateLen, out Int32 MatchScore, TEMPLATE_FORMAT Format);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetFPS(out float out_pFPS);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ZalnoVik_GetErrDescription(int errorNo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_EnableLogs(ZALNOVIK_LOG_LEVEL eLogLevel, string pFilePath);

        /// <summary>
        /// Called twice: first with null to read the count, then with an array of that size, which
        /// [In, Out] copies back with the filled entries.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_GetDeviceList([In, Out]DEVICE_LIST[] DeviceList, out int DeviceCnt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_GetSupportedDeviceList([In, Out]DEVICE_LIST[] DeviceList, out int DeviceCnt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ZalnoVik_RegisterDetectionCallback(ZalnoVikNative.DEVICE_DETECTION p_DEVICE_DETECTION);
    }
}
