/*
 * Exercises SM_Backend end to end, each test from its own temporary folder. Each test writes a
 * station1.txt describing a result and runs create, registercallback, bringup, trigger, shutdown
 * and destroy in some order. It then checks the returned codes, the text the callback prints to
 * the console and the cs_image.jpg left behind. Helpers capture the console around one trigger of
 * station 1 and pull the defect values out of that text. The working directory is process-wide, so
 * the constructor and Dispose switch into and out of each test's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using OpenCvSharp;
using Xunit;

namespace RalsaNo.Tests
{
    // One class, so xunit runs these one at a time: the callback is static and prints to the console.
    public class SM_BackendTests : IDisposable
    {
        private readonly SM_Backend backend = new SM_Backend();
        /// <summary>
        /// Captured by the field initializer, which runs before the constructor body changes the
        /// directory.
        /// </summary>
        private readonly string old_folder = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new unique folder for each test instance, so files written by one test do not show up
        /// in another.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public SM_BackendTests()
        {
            // The stand-in reads station<N>.txt from the current folder, and cs_image.jpg lands there.
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            // Restores the old directory before deleting, so the process is not left inside a
            // folder that no longer exists.
            Directory.SetCurrentDirectory(old_folder);
            Directory.Delete(folder, true);
        }

        private static void write_ppm(string name, int width, int height, byte red, byte green, byte blue)
        {
            // Three bytes per pixel in red, green, blue order; a 4 by 3 image gives 36 bytes.
            byte[] pixels = new byte[width * height * 3];
            for (int i = 0; i < pixels.Length; i += 3)
            {
                pixels[i] = red;
                pixels[i + 1] = green;
                pixels[i + 2] = blue;
            }
            // Binary PPM: an ASCII header such as "P6 4 3 255" and a newline, followed directly by
            // the raw pixel bytes.
            File.WriteAllBytes(name, Encoding.ASCII.GetBytes("P6 " + width + " " + height + " 255\n").Concat(pixels).ToArray());
        }

        // Returns what the callback printed while station 1 was triggered, less what a finalizer
        // printed meanwhile.
        private string trigger(out int code)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                code = backend.cs_sm_backend_trigger(1);
            }
            finally
            {
                // Restored in finally, so a throwing trigger does not leave later test output
                // captured.
                Console.SetOut(console);
            }
            // Finalizer lines can appear whenever the garbage collector runs, so they are dropped
            // to keep the comparisons stable.
            return string.Join("\n", output.ToString().Split('\n').Where(line => !line.StartsWith("CSDefectItem deconst")));
        }

        private string run_station(string station_text)
        {
            File.WriteAllText("station1.txt", station_text);
            backend.cs_sm_backend_create();
            backend.cs_sm_backend_registercallback();
            backend.cs_sm_backend_bringup();
            string output = trigger(out int code);
            backend.cs_sm_backend_shutdown();
            backend.cs_sm_backend_destroy();
            // Checked only after shutdown and destroy, so a nonzero code still lets the backend be
            // taken down first.
            Assert.Equal(0, code);
            return output;
        }

        // The printed x, y, width, height and defect_id of every defect, in order.
        private static string defects(string output)
        {
            // Keeps the per-field lines but not the array line; the value is the text after the
            // first colon, so a line ending in ":7" gives "7".
            return string.Join(" ", output.Split('\n')
                .Where(line => line.StartsWith("cs_detail_info.array[i].") && !line.StartsWith("cs_detail_info.array[i].array:"))
                .Select(line => line.Substring(line.IndexOf(':') + 1)));
        }

        [Fact]
        public void BringsBackendUpAndDownHandingBackEachCode()
        {
            File.WriteAllText("station1.txt", "DM 0");
            Assert.Equal(0, backend.cs_sm_backend_create());
            Assert.Equal(0, backend.cs_sm_backend_registercallback());
            // Before bringup, the trigger returns nonzero and the callback prints nothing.
            Assert.Equal("", trigger(out int before_bringup));
            Assert.NotEqual(0, before_bringup);
            Assert.Equal(0, backend.cs_sm_backend_bringup());
            trigger(out int while_up);
            Assert.Equal(0, while_up);
            Assert.Equal(0, backend.cs_sm_backend_shutdown());
            // After shutdown, the trigger is again refused with a nonzero code.
            trigger(out int after_shutdown);
            Assert.NotEqual(0, after_shutdown);
            Assert.Equal(0, backend.cs_sm_backend_destroy());
        }

        [Fact]
        public void RegisteredCallbackGetsTheResult()
        {
            File.WriteAllText("station1.txt", "DM 0");
            backend.cs_sm_backend_create();
            backend.cs_sm_backend_bringup();
            // Without registercallback, the trigger returns nonzero and nothing is printed.
            Assert.Equal("", trigger(out int unregistered));
            Assert.NotEqual(0, unregistered);
            Assert.Equal(0, backend.cs_sm_backend_registercallback());
            Assert.Contains("SM_Backend::callback - ", trigger(out int registered));
            Assert.Equal(0, registered);
            backend.cs_sm_backend_shutdown();
            backend.cs_sm_backend_destroy();
        }

        [Fact]
        public void TriggerDecodesPrintsAndWritesTheResult()
        {
            write_ppm("a.ppm", 4, 3, 10, 20, 30);
            // One item with image a.ppm and one defect line of five numbers.
            string output = run_station("DM-123 1 a.ppm 1\n1 2 3 4 5\n");
            Assert.Contains("\n1\nDM-123\n", output);
            Assert.Equal("1 2 3 4 5", defects(output));
            Assert.True(File.Exists("cs_image.jpg"));
        }

        [Fact]
        public void DecodesSeveralItemsAndDefectsAndKeepsTheLastImage()
        {
            write_ppm("a.ppm", 2, 2, 0, 255, 0);
            write_ppm("b.ppm", 3, 1, 0, 0, 255);
            write_ppm("c.ppm", 5, 4, 255, 0, 0);
            // Three items with two, zero and one defect lines. 4294967301 is above the 32-bit
            // unsigned maximum of 4294967295, so the expected text checks that it comes through
            // whole.
            string output = run_station("DM 3 a.ppm 2\n1 2 3 4 5\n6 7 8 9 4294967301\nb.ppm 0\nc.ppm 1\n10 11 12 13 14\n");
            Assert.Contains("defect_info.count=3\ndefect_item.count=2\ndefect_item.count=0\ndefect_item.count=1\n", output);
            Assert.Equal("1 2 3 4 5 6 7 8 9 4294967301 10 11 12 13 14", defects(output));
            using Mat image = Cv2.ImRead("cs_image.jpg");
            Assert.Equal(new Size(5, 4), image.Size());
            Vec3b pixel = image.At<Vec3b>(2, 2);
            // c.ppm is pure red. OpenCV returns BGR, so red is Item2, and the margins allow for
            // JPEG compression.
            Assert.True(pixel.Item0 < 20 && pixel.Item1 < 20 && pixel.Item2 > 235, pixel.ToString());
        }

        [Fact]
        public void ResultWithNoItemsWritesNoImage()
        {
            string output = run_station("DM-EMPTY 0\n");
            Assert.Contains("defect_info.count=0\n1\nDM-EMPTY\nSM_Backend::callback - ", output);
            // With zero items, no image is written at all.
            Assert.False(File.Exists("cs_image.jpg"));
        }
    }
}
