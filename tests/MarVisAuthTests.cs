/*
 * Drives one shared MarVisAuth end to end against a camera that is a BMP file in the program
 * folder: writing the file connects it and deleting it disconnects it. Create clears earlier
 * output, points MARVIS_STUB_IMAGE at that file and subscribes to device events before anything
 * else runs. Eye draws grey images whose pupil position and radius the captures are expected to
 * report back, Open writes one and calls Init, and StartCaptureAndWait turns the completion event
 * into a return value. Parallel runs are off because the tests share the camera file, the open
 * device, the event queue and the library's log folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarVis_Auth.Tests
{
    /// <summary>
    /// Drives MarVisAuth as a caller does, through the stand-in native library and camera of
    /// stubs/. The tests share the one camera and one MarVisAuth: each construction rewrites the
    /// loaded native library.
    /// </summary>
    public class MarVisAuthTests
    {
        /// <summary>
        /// Pixel size of every Eye image; Init is expected to report these as the device width and
        /// height.
        /// </summary>
        const int Width = 160, Height = 120;
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Camera = Path.Combine(Folder, "camera.bmp");
        static readonly string LibraryLog = Path.Combine(Folder, "MarVis_Auth_CSharp_Log");
        /// <summary>
        /// Create deletes these so LoadWritesTheNativeFilesBesideTheProgram can see construction
        /// write them again.
        /// </summary>
        static readonly string[] NativeFiles = { "Marvis_Auth_Core.dll", "mIRISEngine.dll", "Onnx_SSD.dll", "onnxruntime.dll" };
        /// <summary>
        /// Fed by OnDeviceDetection across all tests, so HotPlugIsReported drains it before
        /// reading.
        /// </summary>
        static readonly BlockingCollection<string> DeviceEvents = new BlockingCollection<string>();
        /// <summary>
        /// A static initialiser, so Create's deletions and environment variable take effect before
        /// the one construction.
        /// </summary>
        static readonly MarVisAuth Auth = Create();

        static MarVisAuth Create()
        {
            // File.Delete ignores a missing file, so this also works on a clean folder.
            foreach (string name in NativeFiles) File.Delete(Path.Combine(Folder, name));
            // The load test asserts construction does not create this folder, so any earlier one
            // is removed.
            if (Directory.Exists(LibraryLog)) Directory.Delete(LibraryLog, true);
            Environment.SetEnvironmentVariable("MARVIS_STUB_IMAGE", Camera);
            MarVisAuth auth = new MarVisAuth();
            // Handled from the start, as the host must: unhandled events keep a thread waiting.
            auth.OnDeviceDetection += (device, status) => DeviceEvents.Add(device + " " + status);
            return auth;
        }

        /// <summary>An 8-bit grey BMP of a field with a pupil disc of radius r at (x, y), y from the top.</summary>
        static byte[] Eye(int x, int y, int r, byte pupil = 10, byte field = 200)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            // Pixels begin after 14 header bytes, 40 info bytes and a 256-entry palette of 4
            // bytes: 14 + 40 + 1024 = 1078, making the file 1078 + 160 × 120 = 20278 bytes.
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(1078 + Width * Height); w.Write(0); w.Write(1078);
            // A positive height means rows are stored bottom-up, which is why the pixel loop
            // starts at Height - 1.
            w.Write(40); w.Write(Width); w.Write(Height); w.Write((short)1); w.Write((short)8);
            // No compression, pixel data size, zero resolution, 256 palette colours used, 0
            // important.
            w.Write(0); w.Write(Width * Height); w.Write(0); w.Write(0); w.Write(256); w.Write(0);
            // Entry i is i × 0x010101, written little-endian as equal blue, green and red bytes
            // plus a zero, so each pixel byte is its own grey level.
            for (int i = 0; i < 256; i++) w.Write(i * 0x010101);
            // Each 160-byte row is already a multiple of 4, so no row padding is written.
            for (int row = Height - 1; row >= 0; row--)
                for (int col = 0; col < Width; col++)
                    w.Write((col - x) * (col - x) + (row - y) * (row - y) < r * r ? pupil : field);
            return stream.ToArray();
        }

        static MARVIS_DEVICE_INFO Open(byte[] image)
        {
            // Writing the file also connects the camera, which Init then requires.
            File.WriteAllBytes(Camera, image);
            MARVIS_DEVICE_INFO info = new MARVIS_DEVICE_INFO();
            Assert.Equal(0, Auth.Init("IRIS_STUB", ref info));
            return info;
        }

        static CaptureData StartCaptureAndWait(int timeout, Action whileRunning = null)
        {
            BlockingCollection<CaptureData> completed = new BlockingCollection<CaptureData>();
            // Held in a variable so the same delegate can be removed in finally.
            MarVisAuth.OnCaptureCompletedDataHandler handler = completed.Add;
            Auth.OnCaptureCompleted += handler;
            try
            {
                Assert.Equal(0, Auth.StartCapture(timeout, 40));
                // Runs after StartCapture has returned 0 and before the wait, so it acts on a
                // capture that is under way.
                whileRunning?.Invoke();
                CaptureData data;
                // Allows 5 seconds beyond the capture timeout so even a timed-out completion
                // arrives before TryTake gives up.
                Assert.True(completed.TryTake(out data, timeout + 5000));
                return data;
            }
            finally
            {
                // Removed so later tests on the shared Auth do not keep adding to this collection.
                Auth.OnCaptureCompleted -= handler;
            }
        }

        [Fact]
        public void LoadWritesTheNativeFilesBesideTheProgram()
        {
            foreach (string name in NativeFiles) Assert.True(File.Exists(Path.Combine(Folder, name)), name);
            // Tests that make the library log delete the folder afterwards, so this holds in any
            // test order.
            Assert.False(Directory.Exists(LibraryLog));
        }

        [Fact]
        public void HotPlugIsReported()
        {
            File.WriteAllBytes(Camera, Eye(80, 60, 10));
            // Gives the library time to see the camera first, so draining leaves only events
            // caused by the deletion below.
            Thread.Sleep(300);
            while (DeviceEvents.TryTake(out _)) { }
            File.Delete(Camera);
            Assert.True(DeviceEvents.TryTake(out string disconnected, 3000, TestContext.Current.CancellationToken));
            Assert.Equal("IRIS_STUB EVENT_DISCONNECTED", disconnected);
            File.WriteAllBytes(Camera, Eye(80, 60, 10));
            Assert.True(DeviceEvents.TryTake(out string connected, 3000, TestContext.Current.CancellationToken));
            Assert.Equal("IRIS_STUB EVENT_CONNECTED", connected);
        }

        [Fact]
        public void GetSDKVersionReadsTheNativeVersion()
        {
            Assert.Equal(0, Auth.GetSDKVersion(out string version));
            Assert.Equal("1.0.0-stub", version);
        }

        [Fact]
        public void DeviceListsNameTheCamera()
        {
            File.WriteAllBytes(Camera, Eye(80, 60, 10));
            List<string> supported = new List<string>(), connected = new List<string>();
            Assert.Equal(0, Auth.GetSupportedDevices(supported));
            Assert.Equal(0, Auth.GetConnectedDevices(connected));
            Assert.Equal(new[] { "IRIS_STUB" }, supported);
            Assert.Equal(new[] { "IRIS_STUB" }, connected);
        }

        [Fact]
        public void IsConnectedFindsTheCameraByModel()
        {
            File.WriteAllBytes(Camera, Eye(80, 60, 10));
            Assert.Equal(0, Auth.IsConnected("iris_stub"));
        }

        [Fact]
        public void InitFillsTheDeviceInfoThatGetDeviceInfoKeeps()
        {
            MARVIS_DEVICE_INFO info = Open(Eye(80, 60, 10));
            Assert.Equal("IRIS_STUB", info.Model);
            Assert.Equal(Width, info.Width);
            Assert.Equal(Height, info.Height);
            MARVIS_DEVICE_INFO kept = Auth.GetDeviceInfo();
            // Compared as object arrays so one assertion covers both string and int fields.
            Assert.Equal(new object[] { info.Model, info.SerialNo, info.Width, info.Height }, new object[] { kept.Model, kept.SerialNo, kept.Width, kept.Height });
        }

        [Fact]
        public void GetErrDescriptionReadsTheNativeText()
        {
            Assert.Equal("Capture timed out", Auth.GetErrDescription(-1004));
        }

        [Fact]
        public void AutoCaptureReturnsTheEyeAndPreviewsIt()
        {
            byte[] eye = Eye(50, 30, 10);
            Open(eye);
            List<CaptureData> previews = new List<CaptureData>();
            MarVisAuth.OnPreviewDataHandler handler = previews.Add;
            Auth.OnPreview += handler;
            try
            {
                IrisData iris = new IrisData();
                Assert.Equal(0, Auth.AutoCapture(out int quality, ref iris, 2000));
                Assert.Equal(100, quality);
                // The captured image is byte-for-byte the BMP written to the camera file.
                Assert.Equal(eye, iris.BitmapImage);
                CaptureData preview = Assert.Single(previews);
                // Eye(50, 30, 10) should come back as quality 100, X 50, Y 30, R 10 in exactly one
                // preview before AutoCapture returns.
                Assert.Equal(new[] { 100, 50, 30, 10 }, new[] { preview.Quality, preview.X, preview.Y, preview.R });
                Assert.Equal(Width, preview.AutoCaptureBitmap.Width);
            }
            finally
            {
                Auth.OnPreview -= handler;
            }
        }

        [Fact]
        public void StartCaptureCompletesInTheBackground()
        {
            Open(Eye(80, 60, 12));
            CaptureData data = StartCaptureAndWait(3000);
            Assert.Equal(0, data.ErrorCode);
            Assert.Equal(new[] { 100, 80, 60, 12 }, new[] { data.Quality, data.X, data.Y, data.R });
            Assert.Equal(Height, data.AutoCaptureBitmap.Height);
        }

        [Fact]
        public void CaptureGoesOnPastAThrowingPreviewHandler()
        {
            Open(Eye(80, 60, 12));
            // Every preview throws, yet the capture must still complete with code 0.
            MarVisAuth.OnPreviewDataHandler handler = data => { throw new InvalidOperationException(); };
            Auth.OnPreview += handler;
            try
            {
                Assert.Equal(0, StartCaptureAndWait(3000).ErrorCode);
            }
            finally
            {
                Auth.OnPreview -= handler;
                // The library logs the handler's exceptions; the load test expects no log.
                Directory.Delete(LibraryLog, true);
            }
        }

        [Fact]
        public void StopCaptureEndsABackgroundCapture()
        {
            // Radius 0 leaves no pupil, so the 10-second capture cannot finish by itself;
            // StopCapture after 200 ms must end it with -1005.
            Open(Eye(80, 60, 0));
            CaptureData data = StartCaptureAndWait(10000, () =>
            {
                Thread.Sleep(200);
                Assert.Equal(0, Auth.StopCapture());
            });
            Assert.Equal(-1005, data.ErrorCode);
        }

        [Fact]
        public void GetImageGivesTheCaptureAsBmpAndRaw()
        {
            byte[] eye = Eye(40, 20, 8);
            Open(eye);
            IrisData iris = new IrisData();
            Assert.Equal(0, Auth.AutoCapture(out _, ref iris, 2000));
            Assert.Equal(0, Auth.GetImage(out byte[] bmp, IMAGE_FORMAT.BMP, 0));
            Assert.Equal(eye, bmp);
            Assert.Equal(0, Auth.GetImage(out byte[] raw, IMAGE_FORMAT.RAW, 0));
            Assert.Equal(Width * Height, raw.Length);
            // Raw rows run top-down: index 0 is the top-left field pixel (200), and row 20, column
            // 40 is the pupil centre (10).
            Assert.Equal(new byte[] { 200, 10 }, new[] { raw[0], raw[20 * Width + 40] });
        }

        [Fact]
        public void MatchIrisDataScoresTheSameImageFull()
        {
            byte[] eye = Eye(80, 60, 10);
            // Clone gives two distinct arrays with equal bytes, so the score does not rest on
            // reference equality.
            Assert.Equal(0, Auth.MatchIrisData(eye, (byte[])eye.Clone(), out int score));
            Assert.Equal(100, score);
        }

        [Fact]
        public void EnableLogsWritesFailedCallsToTheFolder()
        {
            string folder = Path.Combine(Folder, "logs");
            Directory.CreateDirectory(folder);
            // Without this, a line left by an earlier run could satisfy the assertion below.
            File.Delete(Path.Combine(folder, "MarVis_Auth_Core.log"));
            Assert.Equal(0, Auth.EnableLogs(MARVIS_AUTH_LOG_LEVEL.MARVIS_AUTH_LOG_LEVEL_ERROR, folder));
            // No capture is running, so StopCapture fails with -1010, giving the error-level log a
            // failed call to record.
            Assert.Equal(-1010, Auth.StopCapture());
            // Logging is switched off before the file is read.
            Assert.Equal(0, Auth.EnableLogs(MARVIS_AUTH_LOG_LEVEL.MARVIS_AUTH_LOG_LEVEL_OFF, folder));
            Assert.Contains("MARVIS_Auth_StopCapture\t-1010", File.ReadAllText(Path.Combine(folder, "MarVis_Auth_Core.log")));
        }

        [Fact]
        public void MSSDSetParamSendsTheBundledModel()
        {
            Assert.Equal(0, Auth.mSSDSetParam());
        }

        [Fact]
        public void UninitClosesTheDevice()
        {
            Open(Eye(80, 60, 10));
            Assert.Equal(0, Auth.Uninit());
            IrisData iris = new IrisData();
            // After Uninit the device is closed, so a capture fails with -1003.
            Assert.Equal(-1003, Auth.AutoCapture(out _, ref iris, 100));
        }

        [Fact]
        public void WithNoDeviceIsConnectedAndInitFail()
        {
            File.Delete(Camera);
            MARVIS_DEVICE_INFO info = new MARVIS_DEVICE_INFO();
            // Matched by description rather than number, so both calls only need a code that maps
            // to this text.
            Assert.Equal("Device not connected", Auth.GetErrDescription(Auth.IsConnected("IRIS_STUB")));
            Assert.Equal("Device not connected", Auth.GetErrDescription(Auth.Init("IRIS_STUB", ref info)));
        }

        [Fact]
        public void GetImageBeforeAnyCaptureFails()
        {
            Open(Eye(80, 60, 10));
            Assert.Equal(-1007, Auth.GetImage(out byte[] image, IMAGE_FORMAT.BMP, 0));
            Assert.Null(image);
        }

        [Fact]
        public void StartCaptureBelowMinimumQualityTimesOut()
        {
            // Pupil grey 60 on a field of 70; with a 500 ms timeout the capture must end with
            // -1004.
            Open(Eye(80, 60, 10, 60, 70));
            Assert.Equal(-1004, StartCaptureAndWait(500).ErrorCode);
        }

        [Fact]
        public void MatchIrisDataScoresDifferentImagesLower()
        {
            Assert.Equal(0, Auth.MatchIrisData(Eye(80, 60, 10), Eye(30, 30, 20), out int score));
            // The score is passed as the failure message so a failing run shows it.
            Assert.True(score < 100, score.ToString());
        }
    }
}
