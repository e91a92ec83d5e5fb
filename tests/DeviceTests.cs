/*
 * xUnit tests of device discovery, version, Init and Uninit, plug and unplug events, and logging.
 * Each test runs in its own DeviceFolder, where a file named after a model is a plugged reader.
 * The shared static Reader carries handlers across tests, so any handler a test adds is removed in
 * finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZalnoVik.Tests
{
    public class DeviceTests : DeviceFolder
    {
        [Fact]
        public void ListsSupportedAndConnectedReaders()
        {
            // A 4x4 frame of zero bytes is enough to count as connected.
            Plug("ZL100", new Byte[16], 4, 4);
            // A file not named after a supported model is left out, so Connected holds ZL100
            // alone.
            File.WriteAllText(Path.Combine(Folder, "notes.txt"), "not a reader");
            List<String> Supported = new List<String>(), Connected = new List<String>();

            Assert.Equal(0, Reader.GetSupportedDevices(Supported));
            Assert.Equal(0, Reader.GetConnectedDevices(Connected));

            // Supported lists both models whether plugged or not.
            Assert.Equal(new[] { "ZL100", "ZL200" }, Supported);
            Assert.Equal(new[] { "ZL100" }, Connected);
        }

        [Fact]
        public void IsConnectedTellsPluggedFromUnpluggedAndUnknown()
        {
            Plug("ZL100", new Byte[16], 4, 4);

            // A lower-case name still finds the plugged ZL100.
            Assert.Equal(0, Reader.IsConnected("zl100"));
            Int32 Unplugged = Reader.IsConnected("ZL200");
            Assert.NotEqual(0, Unplugged);
            Assert.Equal("Device not connected", Reader.GetErrDescription(Unplugged));
            // An unknown model gives a different code than a known but unplugged one.
            Assert.Equal("Device model not supported", Reader.GetErrDescription(Reader.IsConnected("ZL10")));
        }

        [Fact]
        public void GetsSDKVersion()
        {
            String Ver;
            Assert.Equal(0, Reader.GetSDKVersion(out Ver));
            Assert.StartsWith("1.0.0-stand-in", Ver);
        }

        [Fact]
        public void InitFillsDeviceInfoFromTheFrameAndUninitCloses()
        {
            Plug("ZL200", new Byte[40 * 30], 40, 30);
            ZENLELOR_DEVICE_INFO Info = new ZENLELOR_DEVICE_INFO();

            // Only ZL200 is plugged, so Init of ZL100 fails first.
            Assert.NotEqual(0, Reader.Init("ZL100", ref Info));
            Assert.Equal(0, Reader.Init("ZL200", ref Info));

            ZENLELOR_DEVICE_INFO Kept = Reader.GetDeviceInfo();
            Assert.Equal("ZL200", Kept.Model);
            // Width and height come from the 40x30 frame header, while DPI 500 is not in the frame
            // at all.
            Assert.Equal(40, Kept.Width);
            Assert.Equal(30, Kept.Height);
            Assert.Equal(500, Kept.DPI);
            Assert.Equal(0, Reader.Uninit());
            // A second Uninit fails, since nothing is initialized any more.
            Assert.NotEqual(0, Reader.Uninit());
        }

        [Fact]
        public void OnDeviceDetectionHearsAReaderComeAndGo()
        {
            BlockingCollection<DEVICE_DETECTION_EVENT> Events = new BlockingCollection<DEVICE_DETECTION_EVENT>();
            // Only ZL200 events are queued, so events for other names cannot disturb the waits.
            ZalnoVik.OnDeviceDetectionHandler Handler = (Name, Status) => { if (Name == "ZL200") Events.Add(Status); };
            Reader.OnDeviceDetection += Handler;
            try
            {
                DEVICE_DETECTION_EVENT Status;
                Plug("ZL200", new Byte[16], 4, 4);
                // Other ZL200 events are skipped until EVENT_CONNECTED arrives, with each wait
                // allowed up to 5 s.
                do Assert.True(Events.TryTake(out Status, 5000)); while (Status != DEVICE_DETECTION_EVENT.EVENT_CONNECTED);

                Unplug("ZL200");
                Assert.True(Events.TryTake(out Status, 5000));
                Assert.Equal(DEVICE_DETECTION_EVENT.EVENT_DISCONNECTED, Status);
            }
            finally
            {
                // Removed in finally because Reader is static and would keep raising into this
                // queue after the test.
                Reader.OnDeviceDetection -= Handler;
            }
        }

        [Fact]
        public void EnableLogsWritesFailedCallsUntilTurnedOff()
        {
            String LogFile = Path.Combine(Folder, "sdk.log");

            // A path inside a directory that does not exist makes EnableLogs fail.
            Assert.NotEqual(0, Reader.EnableLogs(ZALNOVIK_LOG_LEVEL.ZALNOVIK_LOG_LEVEL_ERROR, Path.Combine(Folder, "no", "sdk.log")));
            Assert.Equal(0, Reader.EnableLogs(ZALNOVIK_LOG_LEVEL.ZALNOVIK_LOG_LEVEL_ERROR, LogFile));
            // ZL200 is unplugged, so this failure is logged at error level; the unsupported-model
            // failure after OFF must not appear.
            Reader.IsConnected("ZL200");
            Assert.Equal(0, Reader.EnableLogs(ZALNOVIK_LOG_LEVEL.ZALNOVIK_LOG_LEVEL_OFF, LogFile));
            Reader.IsConnected("ZL10");

            String Log = File.ReadAllText(LogFile);
            Assert.Contains("Device not connected", Log);
            Assert.DoesNotContain("Device model not supported", Log);
        }
    }
}
