/*
 * Carries one capture result to event handlers. Its fields are internal, so only code in this
 * assembly fills them, and callers read them through the public properties.
 */
using System.Drawing;

namespace ZalnoVik
{
    public class CaptureData
    {        
        internal Bitmap _AutoCaptureBitmap;

        public Bitmap AutoCaptureBitmap
        {
            get{return _AutoCaptureBitmap;}
        }
        
        internal int _ErrorCode;

        public int ErrorCode
        {
            get{return _ErrorCode;}
        }

        internal int _Quality;

        public int Quality
        {
            get{return _Quality;}
        }

        internal int _Nfiq;

        public int Nfiq
        {
            get{return _Nfiq;}
        }

        
    }
}
