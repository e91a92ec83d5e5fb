using System.Runtime.InteropServices;

namespace ZalnoVik
{
 #region Enums 
  /// <summary>
  /// Members take implicit values from 0 and cross to native as integers, so the member order in
  /// these enums must not change.
  /// </summary>
  public enum ZALNOVIK_LOG_LEVEL
        {
            ZALNOVIK_LOG_LEVEL_OFF,
            ZALNOVIK_LOG_LEVEL_ERROR
        } 

        public enum TEMPLATE_FORMAT
        {
            FMR_V2005,
            FMR_V2011,
            ANSI_V378
        }

        public enum IMAGE_FORMAT
        {
            BMP,                /*Output image is of BMP format*/
            JPEG2000,           /*Output image is of JPEG2000 format*/
            WSQ,                /*Output image is of WSQ format*/
            RAW,                /*Output image is of RAW format*/
            FIR_V2005,          /*Output image is of FIR 2005 format*/
            FIR_V2011,          /*Output image is of FIR 2011 format*/
            FIR_WSQ_V2005,      /*Output image is of FIR 2005 format with WSQ compression*/
            FIR_WSQ_V2011,      /*Output image is of FIR 2011 format with WSQ compression*/
            FIR_JPEG2000_V2005, /*Output image is of FIR 2005 format with JPEG200 compression*/
            FIR_JPEG2000_V2011, /*Output image is of FIR 2011 format with JPEG2000 compression*/
        }

        public enum ErrorCode
        {
            ERROR_NONE = 0      /*Success*/
        }

         public enum DEVICE_DETECTION_EVENT
         {
              EVENT_DISCONNECTED,
              EVENT_CONNECTED
         }


#endregion
 /// <summary>
 /// SizeConst counts the terminating null, so Model holds at most 11 characters.
 /// </summary>
 public struct DEVICE_LIST
 {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
    public string Model;
 }

 /// <summary>
 /// Sequential layout must mirror the native struct: 13+13+7+12 = 45 character bytes, padded to 48,
 /// so Width sits at offset 48 and the struct is 60 bytes.
 /// </summary>
 public struct ZENLELOR_DEVICE_INFO
       {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string SerialNo;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string Firmware;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
            public string Make;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            public string Model;
            public int Width;
            public int Height;
            public int DPI;
       }
}
