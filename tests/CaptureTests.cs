/*
 * xUnit tests of capture on a plugged ZL100. Each test writes a frame through the DeviceFolder
 * base, initializes the reader, then checks AutoCapture, StartCapture and StopCapture, GetImage,
 * GetTemplate and MatchTemplate. Failures are told apart by the text GetErrDescription gives for
 * each code. Fingerprint-like frames come from Finger with a seed, and a uniform frame of value
 * 200 stands for no finger. Previews and completions arrive in the base class queues and are
 * awaited with TryTake timeouts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalnoVik.Tests
{
    public class CaptureTests : DeviceFolder
    {
        /// <summary>
        /// Every frame here is 160x160 except the half-height one used to force a size mismatch.
        /// </summary>
        const Int32 Width = 160, Height = 160;

        /// <summary>
        /// The frame file must exist before Init, since Init of an unplugged model fails.
        /// </summary>
        void PlugAndInit(Byte[] Pixels)
        {
            ZENLELOR_DEVICE_INFO Info = new ZENLELOR_DEVICE_INFO();
            Plug("ZL100", Pixels, Width, Height);
            Assert.Equal(0, Reader.Init("ZL100", ref Info));
        }

        /// <summary>
        /// AutoCapture runs first so that GetTemplate has a capture to work from; either nonzero
        /// code fails the test.
        /// </summary>
        Byte[] CaptureTemplate(TEMPLATE_FORMAT Format)
        {
            Int32 Quality, Nfiq;
            Byte[] Template;
            Assert.Equal(0, Reader.AutoCapture(out Quality, out Nfiq));
            Assert.Equal(0, Reader.GetTemplate(out Template, Format, 0));
            return Template;
        }

        [Fact]
        public void AutoCaptureKeepsAFingerAndPreviewsIt()
        {
            PlugAndInit(Finger(1, Width, Height));
            Int32 Quality, Nfiq;
            CaptureData Preview;

            // Passed 5000 and 40, the capture must report a Quality of at least 40.
            Assert.Equal(0, Reader.AutoCapture(out Quality, out Nfiq, 5000, 40));

            Assert.InRange(Quality, 40, 100);
            Assert.InRange(Nfiq, 1, 5);
            // A preview is required to have arrived, and its bitmap must match the plugged frame's
            // size.
            Assert.True(Previews.TryTake(out Preview, 5000));
            Assert.Equal(new Size(Width, Height), Preview.AutoCaptureBitmap.Size);
        }

        [Fact]
        public void AutoCaptureOfAUniformFrameTimesOut()
        {
            // Every pixel is 200, so the frame has no ridges to accept and, with 300 passed, the
            // capture ends timed out.
            PlugAndInit(Enumerable.Repeat((Byte)200, Width * Height).ToArray());
            Int32 Quality, Nfiq;

            Int32 iRet = Reader.AutoCapture(out Quality, out Nfiq, 300, 40);

            Assert.Equal("Capture timed out", Reader.GetErrDescription(iRet));
        }

        [Fact]
        public void AutoCaptureFailsOnAResizedFrameAndAfterUninit()
        {
            PlugAndInit(Finger(1, Width, Height));
            Int32 Quality, Nfiq;

            // Swapping in a half-height frame after Init makes the next capture fail on size;
            // after Uninit the same call fails differently, so this order matters.
            Plug("ZL100", Finger(1, Width, Height / 2), Width, Height / 2);
            Assert.Equal("Frame unreadable or of another size than at init", Reader.GetErrDescription(Reader.AutoCapture(out Quality, out Nfiq)));
            Reader.Uninit();
            Assert.Equal("Device not initialized", Reader.GetErrDescription(Reader.AutoCapture(out Quality, out Nfiq)));
        }

        [Fact]
        public void StartCaptureRaisesOnCaptureCompleted()
        {
            PlugAndInit(Finger(2, Width, Height));
            CaptureData Completed;

            // StartCapture returns at once, and its result comes later through OnCaptureCompleted
            // into Completions.
            Assert.Equal(0, Reader.StartCapture(5000, 40));

            Assert.True(Completions.TryTake(out Completed, 5000));
            Assert.Equal(0, Completed.ErrorCode);
            Assert.InRange(Completed.Quality, 40, 100);
            Assert.InRange(Completed.Nfiq, 1, 5);
        }

        [Fact]
        public void StopCaptureEndsTheCaptureInProgressAndFailsWithNone()
        {
            // A uniform frame keeps the capture running, leaving time for the second StartCapture
            // and the StopCapture.
            PlugAndInit(Enumerable.Repeat((Byte)200, Width * Height).ToArray());
            CaptureData Completed;

            Assert.Equal("No capture in progress", Reader.GetErrDescription(Reader.StopCapture()));
            Assert.Equal(0, Reader.StartCapture(10000, 40));
            Assert.Equal("A capture is already in progress", Reader.GetErrDescription(Reader.StartCapture(10000, 40)));
            Assert.Equal(0, Reader.StopCapture());

            // A stopped capture still raises OnCaptureCompleted, carrying the stopped code in
            // ErrorCode.
            Assert.True(Completions.TryTake(out Completed, 5000));
            Assert.Equal("Capture stopped", Reader.GetErrDescription(Completed.ErrorCode));
        }

        [Fact]
        public void GetImageGivesBmpAndRawButNotWsq()
        {
            Byte[] Pixels = Finger(3, Width, Height), Image;
            PlugAndInit(Pixels);
            // Before any capture, GetImage has nothing to return.
            Assert.Equal("No image captured", Reader.GetErrDescription(Reader.GetImage(out Image, IMAGE_FORMAT.BMP, 0)));
            CaptureTemplate(TEMPLATE_FORMAT.ANSI_V378);

            Assert.Equal(0, Reader.GetImage(out Image, IMAGE_FORMAT.BMP, 0));
            using (Bitmap Bmp = new Bitmap(new MemoryStream(Image)))
            {
                Assert.Equal(new Size(Width, Height), Bmp.Size);
                // Pixels[Width + 2] is row 1, column 2 (1 * 160 + 2 = 162), so the BMP must keep
                // rows top-down and carry the gray level in the red channel.
                Assert.Equal(Pixels[Width + 2], Bmp.GetPixel(2, 1).R);
            }
            Assert.Equal(0, Reader.GetImage(out Image, IMAGE_FORMAT.RAW, 0));
            // RAW output must equal the plugged pixel bytes exactly, without the PGM header.
            Assert.Equal(Pixels, Image);
            Assert.Equal("Format not supported", Reader.GetErrDescription(Reader.GetImage(out Image, IMAGE_FORMAT.WSQ, 0)));
        }

        [Fact]
        public void TemplatesMatchTheSameFingerAndNotAnother()
        {
            PlugAndInit(Finger(4, Width, Height));
            Byte[] First = CaptureTemplate(TEMPLATE_FORMAT.FMR_V2005), Again = CaptureTemplate(TEMPLATE_FORMAT.FMR_V2005);
            // The frame is replaced under the same model at the same size, so no new Init is
            // needed before capturing another finger.
            Plug("ZL100", Finger(5, Width, Height), Width, Height);
            Byte[] Other = CaptureTemplate(TEMPLATE_FORMAT.FMR_V2005);
            Int32 Same, Different, Mismatch;

            Assert.Equal(0, Reader.MatchTemplate(First, First.Length, Again, Again.Length, out Same, TEMPLATE_FORMAT.FMR_V2005));
            Assert.Equal(0, Reader.MatchTemplate(First, First.Length, Other, Other.Length, out Different, TEMPLATE_FORMAT.FMR_V2005));
            // Templates of the same frame must score 100, while a different seed must stay at or
            // below 30.
            Assert.Equal(100, Same);
            Assert.InRange(Different, 0, 30);
            // FMR_V2005 templates matched under ANSI_V378 must be rejected.
            Int32 iRet = Reader.MatchTemplate(First, First.Length, Again, Again.Length, out Mismatch, TEMPLATE_FORMAT.ANSI_V378);
            Assert.Equal("Template malformed or not of the format asked for", Reader.GetErrDescription(iRet));
        }
    }
}
