/*
 * Walks through the reader API from start to end. It prints the library version and the supported
 * and connected models, then initializes one model. A blocking AutoCapture follows, whose image is
 * saved as finger.bmp and whose template is kept. An event-driven StartCapture comes next, and its
 * template is matched against the first. Every return code goes through Check, where zero means
 * success, and after Init each exit goes through Finish so that Uninit runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZalnoVik.Example
{
    /// <summary>
    /// Runs each job of the ZalnoVik library once, on the model given as the first argument,
    /// else on the first connected reader.
    /// </summary>
    static class Program
    {
        static ZalnoVik Reader;

        /// <summary>
        /// Prints the step, the code and, for a nonzero code, its description, and returns true
        /// only for zero, so callers chain calls with || and stop at the first failure; Check("Init
        /// ZL100", 0) prints "Init ZL100: 0".
        /// </summary>
        static Boolean Check(String Step, Int32 iRet)
        {
            Console.WriteLine(Step + ": " + iRet + (iRet == 0 ? "" : " (" + Reader.GetErrDescription(iRet) + ")"));
            return iRet == 0;
        }

        /// <summary>
        /// Uninit's own result is printed but never changes the exit code handed back.
        /// </summary>
        static Int32 Finish(Int32 ExitCode)
        {
            Check("Uninit", Reader.Uninit());
            return ExitCode;
        }

        static Int32 Main(String[] args)
        {
            // Reader must be set before any Check call, since Check reads it for error
            // descriptions.
            Reader = new ZalnoVik();
            String Ver;
            if (!Check("GetSDKVersion", Reader.GetSDKVersion(out Ver)))
                return 1;
            // TrimEnd removes any trailing NUL characters from the version before printing.
            Console.WriteLine("  version " + Ver.TrimEnd('\0'));

            List<String> Supported = new List<String>(), Connected = new List<String>();
            // Short-circuiting means GetConnectedDevices runs only when GetSupportedDevices
            // returned zero.
            if (!Check("GetSupportedDevices", Reader.GetSupportedDevices(Supported))
                || !Check("GetConnectedDevices", Reader.GetConnectedDevices(Connected)))
                return 1;
            Console.WriteLine("  supported: " + String.Join(", ", Supported) + "; connected: " + String.Join(", ", Connected));
            // A model given as an argument skips this check, so Init is tried even with nothing
            // connected and Check reports its failure.
            if (args.Length == 0 && Connected.Count == 0)
            {
                Console.WriteLine("No reader is connected.");
                return 2;
            }

            String Model = args.Length > 0 ? args[0] : Connected[0];
            ZENLELOR_DEVICE_INFO Info = new ZENLELOR_DEVICE_INFO();
            if (!Check("Init " + Model, Reader.Init(Model, ref Info)))
                return 1;
            // Info is read again from GetDeviceInfo rather than kept from what Init wrote through
            // ref.
            Info = Reader.GetDeviceInfo();
            Console.WriteLine("  GetDeviceInfo: " + Info.Make + " " + Info.Model + ", serial " + Info.SerialNo + ", firmware "
                + Info.Firmware + ", " + Info.Width + "x" + Info.Height + " at " + Info.DPI + " dpi");

            Int32 Previews = 0, Quality, Nfiq, Score;
            Byte[] Image, First, Second;
            // Interlocked keeps the count exact if previews arrive on another thread; it is read
            // only after AutoCapture returns.
            Reader.OnPreview += Data => Interlocked.Increment(ref Previews);
            // The device is initialized from here on, so each failure returns through Finish.
            if (!Check("AutoCapture", Reader.AutoCapture(out Quality, out Nfiq)))
                return Finish(1);
            Console.WriteLine("  quality " + Quality + ", NFIQ " + Nfiq + ", previews " + Previews);
            if (!Check("GetImage BMP", Reader.GetImage(out Image, IMAGE_FORMAT.BMP, 0)))
                return Finish(1);
            File.WriteAllBytes("finger.bmp", Image);
            Console.WriteLine("  " + Image.Length + " bytes written to finger.bmp");
            // This first template is held for the match after the second capture.
            if (!Check("GetTemplate", Reader.GetTemplate(out First, TEMPLATE_FORMAT.ANSI_V378, 0)))
                return Finish(1);

            CaptureData Completed = null;
            ManualResetEvent Done = new ManualResetEvent(false);
            // The handler stores the data before setting the event, so Completed is filled once
            // WaitOne returns.
            Reader.OnCaptureCompleted += Data => { Completed = Data; Done.Set(); };
            if (!Check("StartCapture", Reader.StartCapture()))
                return Finish(1);
            // Waits with no timeout, so the program stays here until OnCaptureCompleted is raised.
            Done.WaitOne();
            if (!Check("OnCaptureCompleted", Completed.ErrorCode))
                return Finish(1);
            Console.WriteLine("  quality " + Completed.Quality + ", NFIQ " + Completed.Nfiq);
            // Both templates are in ANSI_V378, and MatchTemplate is told that format along with
            // each byte length.
            if (!Check("GetTemplate", Reader.GetTemplate(out Second, TEMPLATE_FORMAT.ANSI_V378, 0))
                || !Check("MatchTemplate", Reader.MatchTemplate(First, First.Length, Second, Second.Length, out Score, TEMPLATE_FORMAT.ANSI_V378)))
                return Finish(1);
            Console.WriteLine("  score " + Score);
            return Finish(0);
        }
    }
}
