using System;
using System.Collections.Concurrent;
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

        /// <summary>
        /// A new folder per instance, so files plugged by one test never show up in another.
        /// </summary>
        public readonly String Folder = Path.Combine(Path.GetTempPath(), "zalnovik-" + Guid.NewGuid().ToString("N"));

        public readonly BlockingCollection<CaptureData> Previews = new BlockingCollection<CaptureData>();
        public readonly BlockingCollection<CaptureData> Completions = new BlockingCollection<CaptureData>();

        public DeviceFolder()
        {
            Directory.CreateDirectory(Folder);
            // The variable is process-wide, so it points at the folder of whichever instance was
            // built last.
            Environment.SetEnvironmentVariable("ZALNOVIK_DEVICES", Folder);
            Reader.OnPreview += Previews.Add;
            Reader.OnCaptureCompleted += Completions.Add;
        }

        /// <summary>A fingerprint-like frame: ridges over a coarse pattern of pressure that the seed chooses.</summary>
        public static Byte[] Finger(Int32 Seed, Int32 Width, Int32 Height)
        {
            Random Rnd = new Random(Seed);
            // 256 levels form a 16 by 16 grid of pressure cells. Each is 70 to 185, so adding the
            // ±60 ridge keeps every pixel within 10 to 245, inside a byte.
            Int32[] Levels = Enumerable.Range(0, 256).Select(i => Rnd.Next(70, 186)).ToArray();
            Byte[] Pixels = new Byte[Width * Height];
            for (Int32 y = 0; y < Height; y++)
                for (Int32 x = 0; x < Width; x++)
                    Pixels[y * Width + x] = (Byte)(Levels[y * 16 / Height * 16 + x * 16 / Width] + 60 * Math.Sin((x + y * (Seed % 3)) * Math.PI / 4));
            return Pixels;
        }

        public void Plug(String Model, Byte[] Pixels, Int32 Width, Int32 Height)
        {
            // Binary PGM with maxval 255 uses one byte per pixel, so Pixels must hold Width *
            // Height bytes.
            Byte[] Header = Encoding.ASCII.GetBytes("P5\n" + Width + " " + Height + "\n255\n");
            File.WriteAllBytes(Path.Combine(Folder, Model), Header.Concat(Pixels).ToArray());
        }

        public void Unplug(String Model)
        {
            File.Delete(Path.Combine(Folder, Model));
        }

        public void Dispose()
        {
            // Reader is shared, so handlers must come off here or later tests would feed these
            // collections.
            Reader.OnPreview -= Previews.Add;
            Reader.OnCaptureCompleted -= Completions.Add;
            Reader.Uninit();
            Directory.Delete(Folder, true);
        }
    }
}
