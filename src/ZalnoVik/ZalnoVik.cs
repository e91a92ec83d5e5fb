#define LOG_ENABLE

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace ZalnoVik
{
    public class ZalnoVik
    {        
        public static String ModelName = "";

        ZENLELOR_DEVICE_INFO deviceInfo;
        CaptureData ObjCaptureData;
        String[] DeviceHwdId = null;

        public delegate void OnPreviewDataHandler(CaptureData ObjCaptureData);
        public event OnPreviewDataHandler OnPreview;

        public delegate void OnCaptureCompletedDataHandler(CaptureData ObjCaptureData);
        public event OnCaptureCompletedDataHandler OnCaptureCompleted;

        public delegate void OnDeviceDetectionHandler(String DeviceName, DEVICE_DETECTION_EVENT dvcStatus);
        public event OnDeviceDetectionHandler OnDeviceDetection;

        ZalnoVikNative.PREVIEW_CALLBACK m_CapturePreviewCallBack;
        ZalnoVikNative.CAPTURE_COMPLETE_CALLBACK m_CaptureCompleteCallBack;
        ZalnoVikNative.DEVICE_DETECTION m_DEVICE_DETECTION;

        Int32 intTemplateLen;
        Int32 intImageLen;
        String USBDeviceName = "";

        public ZalnoVik()
        {
            try
            {
                ExtractNativeLibs();
            }
            catch (Exception)
            {
            }
            deviceInfo = new ZENLELOR_DEVICE_INFO();
            m_CapturePreviewCallBack = new ZalnoVikNative.PREVIEW_CALLBACK(p_CapturePreviwCallback);
            m_CaptureCompleteCallBack = new ZalnoVikNative.CAPTURE_COMPLETE_CALLBACK(p_CaptureCompleteCallBack);
            m_DEVICE_DETECTION = new ZalnoVikNative.DEVICE_DETECTION(p_DEVICE_DETECTION);
            RegisterDetectionCallback();
        }

        void CheckDevice(Object state)
        {
        }

        /// <summary>
        /// This function is used to check if device is physically connected or not by product name.
        ///  - Checks if valid device is physically connected or not
        /// </summary>
        /// <param name="strProductName">Product name of the device</param>
        /// <returns>If success return
        ///         Success : 0 - Device detected
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 IsConnected(String strProductName)
        {
            int iRet = -1;
            try
            {
                iRet = ZalnoVikNative.IsDeviceConnected(Encoding.Default.GetBytes(strProductName.ToUpper()), strProductName.Length);
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.IsConnected: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        /// <summary>
        /// This function is used to get SDK version
        ///  - Get SDK version
        /// </summary>
        /// <param name="Ver">SDK version</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 GetSDKVersion(out string Ver)
        {
            int iRet = -1;
            byte[] pudVer = new byte[20];

            try
            {
                iRet = ZalnoVikNative.GetVersion(pudVer);

                if (iRet == (int)ErrorCode.ERROR_NONE)
                {
                    Ver = Encoding.Default.GetString(pudVer);
                }
                else {
                    Ver = "";
                }
                return iRet;
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik.GetSDKVersion: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// This function is used to Init Device
        /// - Init device with device configuration
        /// </summary>
        /// <param name="DeviceModelName">Model name of the device</param>
        /// <param name="StDeviceInf">Device information filled on success</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>        
        public Int32 Init(String DeviceModelName, ref ZENLELOR_DEVICE_INFO StDeviceInf)
        {

            return InitDevice(DeviceModelName.ToUpper(), ref StDeviceInf);
        }

        Int32 InitDevice(String pcProductName, ref ZENLELOR_DEVICE_INFO StDeviceInfo)
        {

            int iRet = -1;            
            try
            {
                iRet = ZalnoVikNative.InitDevice(Encoding.Default.GetBytes(pcProductName), pcProductName.Length, ref StDeviceInfo);
                if (iRet == (int)ErrorCode.ERROR_NONE ) {
                    intTemplateLen = (StDeviceInfo.Width * StDeviceInfo.Height) + 5000;
                    intImageLen = (StDeviceInfo.Width * StDeviceInfo.Height) + 20000;
                    deviceInfo = StDeviceInfo;
                }
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.InitDevice: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return iRet;
        }

        /// <summary>
        /// This function is used to get error description.
        ///  - Error Description 
        /// </summary>
        /// <param name="err">Error Code</param>
        /// <returns>If success return
        ///         error_description according to error code., else Empty string 
        /// </returns>
        public string GetErrDescription(int err)
        {
            string strError = "";
            try
            {
                strError=Marshal.PtrToStringAnsi(ZalnoVikNative.GetErrDescription(err));
                
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.GetErrDescription: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return strError;
        }

        /// <summary>
        /// This function is used to Set DeviceDetection CallBack
        ///  - Set callback function for REMOVED/REATTACHED events 
        /// </summary>        
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public int RegisterDetectionCallback()
        {
            int iRet = -1;
            try
            {
                iRet = ZalnoVikNative.RegisterDetectionCallback(m_DEVICE_DETECTION);
                if (iRet != (int)ErrorCode.ERROR_NONE)
                {
                    WriteLog(GetErrDescription(iRet));
                }
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.AutoCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }


        /// <summary>
        /// This function is used to Auto capture finger image
        /// - Auto Capture Valid Finger with Minimum quality
        /// </summary>
        /// <param name="Qlt">Image Quality</param>
        /// <param name="Nfiq">Image NFIQ Status</param>
        /// <param name="TimeOut">Time Out in Milli seconds</param>
        /// <param name="MinimumQuality">Minimum Quality</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 AutoCapture(out Int32 Qlt, out Int32 Nfiq, Int32 TimeOut = 10000, Int32 MinimumQuality = 40)
        {

            int iRet = -1;
            try
            {
                iRet = ZalnoVikNative.AutoCapture(MinimumQuality, TimeOut, out Qlt, out Nfiq, m_CapturePreviewCallBack);
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.AutoCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        /// <summary>
        /// This function is used to capture Template image
        /// </summary>
        /// <param name="bytesTemplate">Template image to be output</param>
        /// <param name="Format">Format of the image </param>
        /// <param name="CompressionRatio">Compression Ratio</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 GetTemplate(out Byte[] bytesTemplate, TEMPLATE_FORMAT Format, int CompressionRatio)
        {

            int iRet = -1;
            byte[] bTemplate = new byte[intTemplateLen];
            try
            {
                bytesTemplate = null;
                Int32 tempLen;

                iRet = ZalnoVikNative.GetTemplate(bTemplate, out tempLen, Format, CompressionRatio);
                if (iRet == (int)ErrorCode.ERROR_NONE)
                {
                    bytesTemplate = new Byte[tempLen];
                    Array.Copy(bTemplate, bytesTemplate, tempLen);
                }
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik.GetTemplate: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        /// <summary>
        /// This function is used to Matcher Templates
        /// </summary>
        /// <param name="probTemplate">Probe Template </param>
        /// <param name="probTemplateLen">Probe Template Length</param>
        /// <param name="galleryTemplate">Gallery Template</param>
        /// <param name="galleryTemplateLen">Gallery Template Length</param>
        /// <param name="MatchScore">Match Score</param>
        /// <param name="Format">Template Format</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public int MatchTemplate(Byte[] probTemplate,Int32 probTemplateLen,Byte[] galleryTemplate,Int32 galleryTemplateLen, out Int32 MatchScore,TEMPLATE_FORMAT Format)
        {
            int iRet = -1;
            try
            {
                
                iRet = ZalnoVikNative.MatchTemplate(probTemplate, probTemplateLen, galleryTemplate, galleryTemplateLen, out MatchScore, Format);
                
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik.GetTemplate: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        /// <summary>
        /// This function is used to capture Image image
        /// </summary>
        /// <param name="bytesTemplate">Image image to be output</param>
        /// <param name="Format">Format of the image </param>
        /// <param name="CompressionRatio">Compression Ratio</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 GetImage(out Byte[] bytesTemplate, IMAGE_FORMAT Format, int CompressionRatio)
        {

            int iRet = -1;
            try
            {
                bytesTemplate = null;
                byte[] ImageBytes = new byte[intImageLen];
                Int32 tempLen;
                iRet = ZalnoVikNative.GetImage(ImageBytes, out tempLen, Format, CompressionRatio);
                if (iRet == (int)ErrorCode.ERROR_NONE)
                {
                    bytesTemplate = new Byte[tempLen];
                    Array.Copy(ImageBytes, bytesTemplate, tempLen);
                }
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik.GetImage: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }


        /// <summary>
        /// This function is used to stop capturing finger image.
        /// </summary>        
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 StopCapture()
        {
            int iRet = -1;
            try
            {
                iRet = ZalnoVikNative.StopCapture();
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik.StopCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        
        /// <summary>
        /// This function is used to start capturing finger image.
        /// </summary>        
        /// <param name="Timeout">Number of milliseconds to wait for the finger</param>
        /// <param name="MinimumQuality">Image should be this quality or greater</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 StartCapture(Int32 Timeout=10000, Int32 MinimumQuality=40)
        {
            int iRet = -1;
            try
            {
                iRet = ZalnoVikNative.StartCapture(MinimumQuality, Timeout, m_CapturePreviewCallBack, m_CaptureCompleteCallBack);
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik.StartCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        /// <summary>
        /// This function is used to get connected device list
        ///  - Get device list 
        /// </summary>
        /// <param name="DeviceLst">connected device list</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 GetConnectedDevices(List<String> DeviceLst)
        {
            int iRet = -1;
            int DeviceCnt = 0;
            try
            {
                iRet = ZalnoVikNative.GetConnectedDevices(null,out DeviceCnt);
                if (iRet != (int)ErrorCode.ERROR_NONE)
                {
                    return iRet;
                }

                DEVICE_LIST[] DeviceList = new DEVICE_LIST[DeviceCnt];
                iRet = ZalnoVikNative.GetConnectedDevices(DeviceList, out DeviceCnt);
                if (iRet != (int)ErrorCode.ERROR_NONE)
                {
                    return iRet;
                }

                for (int i = 0; i < DeviceList.Length;i++ )
                {
                    DeviceLst.Add(DeviceList[i].Model);
                }
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik_Core.dll.GetConnectedDevices: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        /// <summary>
        /// This function is used to get supported device list
        /// - Get supported device list
        /// </summary>
        /// <param name="DeviceLst">supported device list</param>
        /// <returns>If success return
        ///         Success : 0
        ///         Error codes - From ZalnoVik_ErrorCode
        /// </returns>
        public Int32 GetSupportedDevices(List<String> DeviceLst)
        {
            int iRet = -1;
            int DeviceCnt = 0;
            try
            {
                iRet = ZalnoVikNative.GetSupportedDevices(null, out DeviceCnt);
                if (iRet != (int)ErrorCode.ERROR_NONE)
                {
                    return iRet;
                }

                DEVICE_LIST[] DeviceList = new DEVICE_LIST[DeviceCnt];
                iRet = ZalnoVikNative.GetSupportedDevices(DeviceList, out DeviceCnt);
                if (iRet != (int)ErrorCode.ERROR_NONE)
                {
                    return iRet;
                }

                for (int i = 0; i < DeviceList.Length; i++)
                {
                    DeviceLst.Add(DeviceList[i].Model);
                }
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik_Core.dll.GetSupportedDevices: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        /// <summary>
        /// This function is used to enable logging
        /// </summary>
        /// <returns></returns>
        public Int32 EnableLogs(ZALNOVIK_LOG_LEVEL eLogLevel, String pFilePath)
        {
            int iRet = -1;
            try
            {
                iRet = ZalnoVikNative.EnableLogs(eLogLevel, pFilePath);
            }
            catch (Exception ex)
            {
                iRet = -1;
                WriteLog("ZalnoVik.EnableLogs: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        void p_CapturePreviwCallback(int ErrorCode, int Quality, IntPtr PreviewImage, int PreviewImageLen)
        {
            try
            {
                byte[] bmpBytes_Resized = new byte[PreviewImageLen];
                Marshal.Copy(PreviewImage, bmpBytes_Resized, 0, PreviewImageLen);
                ParseArray(bmpBytes_Resized, ErrorCode, Quality);
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.p_CapturePreviwCallback: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
        }

        void p_CaptureCompleteCallBack(int ErrorCode, int Quality, int NFIQ)
        {
            try
            {
                ObjCaptureData = new CaptureData();
                ObjCaptureData._ErrorCode = ErrorCode;
                ObjCaptureData._Quality = Quality;
                ObjCaptureData._Nfiq = NFIQ;
                Thread DataThread = new Thread(() =>
                {
                    if (OnCaptureCompleted != null)
                        OnCaptureCompleted(ObjCaptureData);

                });
                DataThread.Priority = ThreadPriority.Normal;
                DataThread.IsBackground = true;
                DataThread.Start();
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.p_CaptureCompleteCallBack: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
        }

        void ParseArray(Byte[] bmpBytes, Int32 ErrorCode, Int32 Quality)
        {
            try
            {
                if (ErrorCode == 0)
                {
                    ObjCaptureData = new CaptureData();
                    ObjCaptureData._ErrorCode = ErrorCode;
                    ObjCaptureData._Quality = Quality;
                    try
                    {
                        using (var ms = new MemoryStream(bmpBytes))
                        {
                            ObjCaptureData._AutoCaptureBitmap = new Bitmap(ms);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("ZalnoVik.ParseArray: " + ex.ToString());
                        throw new Exception(ex.ToString());
                    }
                }
                else
                {
                    if (ObjCaptureData == null)
                        ObjCaptureData = new CaptureData();
                    ObjCaptureData._ErrorCode = ErrorCode;                    
                }
                Thread DataThread = new Thread(() =>
                {
                    if (OnPreview != null)
                        OnPreview(ObjCaptureData);

                });
                DataThread.Priority = ThreadPriority.Normal;
                DataThread.IsBackground = true;
                DataThread.Start();
            }
            catch (Exception)
            {
            }

        }

        void p_DEVICE_DETECTION(String DeviceName, DEVICE_DETECTION_EVENT dvcStatus)
        {
            Thread DeviceDetectionThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    if (OnDeviceDetection == null)
                        wait(500);
                    if (OnDeviceDetection != null)
                        OnDeviceDetection(DeviceName, dvcStatus);

                }
                catch
                {
                }
                finally
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            })){IsBackground = true};
            DeviceDetectionThread.Start();
        }

        private void wait(int MilliSecond)
        {
            try
            {
                while (MilliSecond > 0)
                {
                    if (OnDeviceDetection != null)
                    { break; }
                    MilliSecond--;
                    Thread.Sleep(1);
                    Application.DoEvents();
                    Application.DoEvents();

                }
            }
            catch
            {
            }            
        }

        public ZENLELOR_DEVICE_INFO GetDeviceInfo()
        {
            return deviceInfo;
        }

        public Int32 Uninit()
        {
            int iRet = -1;
            try
            {
                iRet = ZalnoVikNative.UninitDevice();
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.Uninit: " + ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return iRet;
        }

        String Intptr_to_String(IntPtr IntPtrarray, Int32 arraysize)
        {
            string strData = "";
            try
            {
                Byte[] bytesarray = new Byte[arraysize];
                Marshal.Copy(IntPtrarray, bytesarray, 0, arraysize);
                strData = Encoding.Default.GetString(bytesarray);
            }
            catch (Exception)
            {
            }
            return strData;
        }

        void WriteLog(string log)
        {
#if (LOG_ENABLE)
            try
            {
                //====####=== FILE PATH AND DATE AND TIME ====####===
                string Application_Path = Application.StartupPath + "\\ZalnoVik_CSharp_Log";
                string Filename = @"\" + System.DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                //====####=== CHECKING FOLDER EXISTS ====####===
                if (!Directory.Exists(Application_Path))
                {
                    Directory.CreateDirectory(Application_Path);
                }

                //====####=== WRITE LOG ====####===
                File.AppendAllText(Application_Path + Filename, Environment.NewLine + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch
            {
            }
            finally
            {
                GC.Collect();
            }
#endif
        }

        string GetApplicationDirPath()
        {
            string strApplicationPath = "";
            try
            {
                strApplicationPath = Application.StartupPath;
            }
            catch
            {
            }
            if ((strApplicationPath.Trim().Length > 0) && (!strApplicationPath.EndsWith("/")))
            {
                strApplicationPath = strApplicationPath + "/";
            }
            return strApplicationPath;
        }

        void ExtractNativeLibs()
        {
            Assembly objAssembly = null;
            ResourceManager objResourceManager = null;
            try
            {
                
                string strApplicationPath = GetApplicationDirPath();
                string strZalnoVikCoreLib = "ZalnoVik_Core";
                string strIsoLib = "iengine_ansi_iso";
                
                string strZalnoVikDllFileName = strApplicationPath + "ZalnoVik_Core.dll";
                string strIsoFileName = strApplicationPath + "iengine_ansi_iso.dll";
                
                objAssembly = System.Reflection.Assembly.GetCallingAssembly();
                objResourceManager = new ResourceManager("ZalnoVik.NativeResources", objAssembly);

                if (IntPtr.Size == 8)
                {
                    strZalnoVikCoreLib = "ZalnoVik_Core_64";                    
                    strIsoLib = "iengine_ansi_iso_64";
                   
                }

                try
                {
                    byte[] libBytes = (byte[])objResourceManager.GetObject(strZalnoVikCoreLib);
                    File.WriteAllBytes(strZalnoVikDllFileName, libBytes);
                }
                catch (Exception)
                {
                }

                try
                {
                    byte[] libBytes = (byte[])objResourceManager.GetObject(strIsoLib);
                    File.WriteAllBytes(strIsoFileName, libBytes);
                }
                catch (Exception ex)
                {
                    WriteLog("ZalnoVik.ExtractNativeLibs: " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                WriteLog("ZalnoVik.ExtractNativeLibs: " + ex.ToString());
            }
            finally
            {
                objResourceManager = null;
                objAssembly = null;
            }
        }

    }
}
