using System;
using System.Linq;
using System.Runtime.InteropServices;


namespace ZalnoVik
{
    /// <summary>
    /// Thin static wrapper over Dll. Each method forwards its arguments and returns the native
    /// status code unchanged, so callers must check the int result themselves. Nothing here throws
    /// on failure.
    /// </summary>
    internal static class ZalnoVikNative
        {

 #region Delegate 
        /// <summary>
        /// Device notifications use StdCall while the capture callbacks below use Cdecl. Each
        /// convention has to match how the native side invokes the pointer, or the stack is left
        /// unbalanced in 32-bit processes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DEVICE_DETECTION(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus);


        /// <summary>
        /// The preview frame arrives as a raw pointer plus a byte count, so managed code has to
        /// copy PreviewImageLen bytes out itself, for example with Marshal.Copy.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PREVIEW_CALLBACK(int ErrorCode, int Quality, IntPtr PreviewImage, int PreviewImageLen);

     
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CAPTURE_COMPLETE_CALLBACK(int ErrorCode, int Quality, int NFIQ);
 #endregion


 #region DLL FUNctions

         /// <summary>
         /// This function returns all the connected devices (supports only ZenleLor devices).
         /// </summary>
         /// <param name="DeviceList">  Structure to hold the listed devices </param>
         /// <param name="DeviceCnt">  Count of the ZenleLor devices) </param>
         /// <returns>Returns a value whether it is ZalnoVik_OK or any other reason for failure</returns>
            public static int GetConnectedDevices(DEVICE_LIST[] DeviceList, out int DeviceCnt)
            {
                // DeviceList is allocated by the caller and passed as is. DeviceCnt reports how
                // many devices the native call found.
                return Dll.ZalnoVik_GetDeviceList(DeviceList, out DeviceCnt);
            }

         /// <summary>
         /// This function returns supported ZenleLor devices
         /// </summary>
         /// <param name="DeviceList">  Structure to hold the listed devices </param>
         /// <param name="DeviceCnt">  Count of the ZenleLor devices) </param>
         /// <returns>  Returns a value whether it is ZalnoVik_OK or any other reason for failure</returns>
            public static int GetSupportedDevices(DEVICE_LIST[]DeviceList, out int DeviceCnt)
            {
                return Dll.ZalnoVik_GetSupportedDeviceList(DeviceList, out DeviceCnt);
            }

          /// <summary>
          /// This function gets the DLL version.
          /// </summary>
          /// <param name="ver"> Buffer to store the DLL version </param>
          /// <returns> Returns a value whether it is ZalnoVik_OK or any other reason for failure</returns>
            public static int GetVersion(byte[] ver)
            {
                return Dll.ZalnoVik_GetVersion(ver);
            }


         /// <summary>
         /// The IsDeviceConnected function identifies the type of the device connected to the system.
         /// </summary>
         /// <param name="pcProductName"> Buffer to store the name of the product</param>
         /// <param name="ProductNameLen">Length of the product name.</param>
         /// <returns> Returns a value whether it is ZalnoVik_OK or any other reason for failure </returns>
            public static int IsDeviceConnected(byte[] pcProductName, int ProductNameLen)
            {
                // The leading native argument is always 0 here, so this wrapper cannot pass any
                // other value.
                return Dll.ZalnoVik_IsDeviceConnected(0, pcProductName, ProductNameLen);
            }


          /// <summary>
         /// This function initializes the device.
         /// This function must be callled before ZalnoVik_StartCapture and ZalnoVik_AutoCapture functions.
         /// </summary>
         /// <param name="pcProductName"> Buffer to store the name of the product </param>
         /// <param name="ProductNameLen"> Length of the product name. </param>
         /// <param name="StDeviceInfo">Structure to hold the initialized device information </param>
         /// <returns> Returns a value whether it is ZalnoVik_OK or any other reason for failure </returns>
            public static int InitDevice(byte[] pcProductName, int ProductNameLen,ref ZENLELOR_DEVICE_INFO StDeviceInfo)
            {
                // Same fixed 0 as IsDeviceConnected. StDeviceInfo is passed by reference so the
                // native call fills it in place.
                return Dll.ZalnoVik_InitDevice(0, pcProductName, ProductNameLen, ref StDeviceInfo);
            }


          /// <summary>
          /// The UninitDevice function closes the device used.
          /// </summary>
          /// <returns> Returns a value whether it is ZalnoVik_OK or any other reason for failure </returns>
            public static int UninitDevice()
            {
                return Dll.ZalnoVik_UninitDevice();
            }

         /// <summary>
         /// This function captures the fingerprint image with preview callback and stopcapture applied.
         /// </summary>
         /// <param name="Quality"> Required quality of the image</param>
         /// <param name="TimeOut"> Timeout for the capture</param>
         /// <param name="p_CapturePreviewCallBack"> Preview for Capture image</param>
         /// <param name="p_CaptureCompleteCallBack"> To get Capture function complete event</param>
         /// <returns></returns>
            public static int StartCapture(int Quality, int TimeOut, [MarshalAs(UnmanagedType.FunctionPtr)] PREVIEW_CALLBACK p_CapturePreviewCallBack, [MarshalAs(UnmanagedType.FunctionPtr)] CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack)
            {
                // Both delegates are marshalled to function pointers. The caller must hold
                // references to them until capture completes or StopCapture returns, because the
                // garbage collector does not track the native copies and could collect a delegate
                // that native code still calls.
                return Dll.ZalnoVik_StartCapture(Quality, TimeOut, p_CapturePreviewCallBack, p_CaptureCompleteCallBack);
            }

          /// <summary>
         /// This function captures the fingerprint image with preview callback.
         /// </summary>
         /// <param name="minQuality"> Min quality required in the image</param>
         /// <param name="TimeOut">Timeout for the capture</param>
         /// <param name="Quality">Output param for getting actual quality of the image</param>
         /// <param name="NFIQ">Output param to check NFIQ of the image</param>
         /// <param name="p_NATIVE_PREVIEW_CALLBACK"> Preview of capture image </param>
         /// <returns></returns>
            public static int AutoCapture(int minQuality, int TimeOut, out int Quality, out int NFIQ, [MarshalAs(UnmanagedType.FunctionPtr)] PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK)
            {
                // Unlike StartCapture there is no completion callback, and Quality and NFIQ come
                // back through out parameters. The preview delegate must stay referenced while the
                // call can still invoke it.
                return Dll.ZalnoVik_AutoCapture(minQuality, TimeOut, out Quality, out NFIQ, p_NATIVE_PREVIEW_CALLBACK);
            }

         /// <summary>
         /// This function stops the capture. This function can be used if a preveiw callback needs to be terminated
         /// in StartCapture function.
         /// This function can be called only when the 
         /// StartCapture (or) AutoCapture functions are in progress.
         /// This function results in an error if there are no capture functions in progress.
         /// </summary>
         /// <returns> Returns a value whether it is ZalnoVik_OK or any other reason for failure </returns>
            public static int StopCapture()
            {
                return Dll.ZalnoVik_StopCapture();
            }

         /// <summary>
         /// To get the template from the captured image for the matching purposes
         /// </summary>
         /// <param name="Format"> Format of the template </param>
         /// <param name="out_pTemplate"> Buffer to store the output template </param>
         /// <param name="TemplateLen"> Length of the output template </param>
         /// <returns></returns>
            public static int GetTemplate(byte[] out_pTemplate, out int TemplateLen, TEMPLATE_FORMAT Format, int CompressionRatio)
            {
                // out_pTemplate is allocated by the caller and must be large enough for the chosen
                // Format. TemplateLen reports how many of its bytes hold the template.
                return Dll.ZalnoVik_GetTemplate(out_pTemplate, out TemplateLen, Format, CompressionRatio);
            }

         /// <summary>
         /// To Match the 2 templates
         /// </summary>
         /// <param name="probTemplate">Probe Template</param>
         /// <param name="probTemplateLen"> Length of the probe template </param>
         /// <param name="galleryTemplate"> Gallery Template </param>
         /// <param name="galleryTemplateLen"> Length of the gallery template </param>
         /// <param name="MatchScore"> Score of the matching </param>
         /// <param name="Format">Format of the template to be matched </param>
         /// <returns> Returns a value whether it is ZalnoVik_OK or any other reason for failure </returns>
            public static int MatchTemplate(byte[] probTemplate, int probTemplateLen, byte[] galleryTemplate, int galleryTemplateLen, out int MatchScore, TEMPLATE_FORMAT Format)
            {
                return Dll.ZalnoVik_MatchTemplate(probTemplate, probTemplateLen, galleryTemplate, galleryTemplateLen, out MatchScore, Format);
            }


          /// <summary>
          /// To get the captured image of the fingerprint
          /// </summary>
          /// <param name="Format"> Format of the output image </param>
          /// <param name="out_pImage">Buffer to hold the output image </param>
          /// <param name="ImageLen">Length of the output image </param>
          /// <returns> Returns a value whether it is ZalnoVik_OK or any other reason for failure </returns>
            public static int GetImage(byte[] out_pImage, out int ImageLen, IMAGE_FORMAT Format, int CompressionRatio)
            {
                return Dll.ZalnoVik_GetImage(out_pImage, out ImageLen, Format, CompressionRatio);
            }

          /// <summary>
          /// To get the current capture speed , because it varies depending upon the frames that are captured for different fingers.
          /// </summary>
          /// <param name="out_pFPS"> Capture speed in terms of frames per second </param>
          /// <returns> Returns a value whether it is ZalnoVik_OK or any other reason for failure </returns>
            public static int GetFPS(out float out_pFPS)
            {
                return Dll.GetFPS(out out_pFPS);
            }

          /// <summary>
          /// The GetErrDescription function gets the error description for the given error number
          /// </summary>
          /// <param name="errorNo"> Error number for which the description is needed </param>
          /// <returns></returns>
            public static IntPtr GetErrDescription(int errorNo)
            {
                // The description is returned as a raw pointer rather than a string, so the caller
                // converts it with one of the Marshal.PtrToString methods.
                return Dll.ZalnoVik_GetErrDescription(errorNo);
            }


          /// <summary>
          /// This function Registers the DLL with the lower layers to received any notification
          /// related to device disconnect or reconnect
          /// </summary>
          /// <param name="p_DEVICE_DETECTION">callback function to receive the device notifications </param>
          /// <returns></returns>
            public static int RegisterDetectionCallback(DEVICE_DETECTION p_DEVICE_DETECTION)
            {
                // The delegate must stay referenced for as long as notifications can arrive, since
                // the native side keeps only the function pointer.
                return Dll.ZalnoVik_RegisterDetectionCallback(p_DEVICE_DETECTION);

            }

 #endregion
         /// <summary>
         /// This function enables logging
         /// </summary>
         /// <param name="eLogLevel">Log level</param>
         /// <param name="pFilePath">Unicode supported zero terminated file path</param>
         /// <returns>Returns a value whether it is ZalnoVik_OK or any other reason for failure</returns>
            public static int EnableLogs(ZALNOVIK_LOG_LEVEL eLogLevel, string pFilePath)
            {
                return Dll.ZalnoVik_EnableLogs(eLogLevel, pFilePath);
            }
        }

    }
