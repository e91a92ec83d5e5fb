using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalnoVik.Tests
{
    /// <summary>
    /// A device folder of the stand-in's own for one test: ZALNOVIK_DEVICES points at it, and each file
    /// written in it under a model's name is a plugged reader showing that PGM frame.
    /// </summary>
    public class DeviceFolder : IDisposable
    {
        // One instance for the process, as a program holds it: the stand-in keeps the callbacks it was handed.
        public static readonly ZalnoVik Reader = new ZalnoVik();

        public readonly String Folder = Path.Combine(Path.GetTempPath(), "zalnovik-" + Guid.NewGuid().ToString("N"));

        public DeviceFolder()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("ZALNOVIK_DEVICES", Folder);
        }

        public void Plug(String Model, Byte[] Pixels, Int32 Width, Int32 Height)
        {
            Byte[] Header = Encoding.ASCII.GetBytes("P5\n" + Width + " " + Height + "\n255\n");
            File.WriteAllBytes(Path.Combine(Folder, Model), Header.Concat(Pixels).ToArray());
        }

        public void Unplug(String Model)
        {
            File.Delete(Path.Combine(Folder, Model));
        }

        public void Dispose()
        {
            Reader.Uninit();
            Directory.Delete(Folder, true);
        }
    }
}
