/*
 * Walks a caller through MarVisAuth in the order its calls depend on. Event handlers are attached
 * first, then the version and device lists are read, the first connected device is initialised and
 * described, and one blocking capture is taken. A background capture is then started and awaited,
 * and its image is matched against the first one before Uninit. Every return code goes through
 * Report, and a ManualResetEvent set by the completion handler hands the end of the background
 * capture to the main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MarVis_Auth.Example
{
    /// <summary>
    /// What a caller of MarVisAuth does, in order, printing each return code.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Read by Report for error text, so it is assigned at the top of Main before the first
        /// Report call.
        /// </summary>
        static MarVisAuth auth;

        static int Report(string call, int errorCode)
        {
            // Zero prints alone; any other code gets GetErrDescription's text appended, e.g.
            // "Init: -1003 " followed by that text.
            Console.WriteLine(call + ": " + errorCode + (errorCode == 0 ? "" : " " + auth.GetErrDescription(errorCode)));
            // Returns the code unchanged so a caller can branch on it, as the StartCapture check
            // does.
            return errorCode;
        }

        static void Main()
        {
            auth = new MarVisAuth();
            // Starts unsignalled; only the completion handler sets it, and the main thread waits
            // on it after StartCapture.
            ManualResetEvent completed = new ManualResetEvent(false);
            // Attached before any other call, so events raised while devices are listed or opened
            // are printed too.
            auth.OnDeviceDetection += (device, status) => Console.WriteLine("OnDeviceDetection: " + device + " " + status);
            auth.OnPreview += data => Console.WriteLine("OnPreview: quality " + data.Quality + ", X " + data.X + ", Y " + data.Y + ", R " + data.R);
            auth.OnCaptureCompleted += data =>
            {
                Console.WriteLine("OnCaptureCompleted: " + data.ErrorCode + ", quality " + data.Quality + ", X " + data.X + ", Y " + data.Y + ", R " + data.R);
                completed.Set();
            };

            string version;
            Report("GetSDKVersion", auth.GetSDKVersion(out version));
            Console.WriteLine("Version: " + version);
            List<string> supported = new List<string>();
            Report("GetSupportedDevices", auth.GetSupportedDevices(supported));
            Console.WriteLine("Supported: " + string.Join(", ", supported));
            List<string> connected = new List<string>();
            Report("GetConnectedDevices", auth.GetConnectedDevices(connected));
            // Everything from IsConnected on needs connected[0], so with an empty list the walk
            // stops here.
            if (connected.Count == 0)
            {
                Console.WriteLine("No device is connected.");
                return;
            }

            Report("IsConnected", auth.IsConnected(connected[0]));
            MARVIS_DEVICE_INFO info = new MARVIS_DEVICE_INFO();
            Report("Init", auth.Init(connected[0], ref info));
            // Replaces what Init wrote through ref with the info GetDeviceInfo returns.
            info = auth.GetDeviceInfo();
            Console.WriteLine("Device: " + info.Model + ", serial " + info.SerialNo + ", firmware " + info.Firmware + ", make " + info.Make + ", " + info.Width + "x" + info.Height);
            Report("EnableLogs", auth.EnableLogs(MARVIS_AUTH_LOG_LEVEL.MARVIS_AUTH_LOG_LEVEL_ERROR, AppDomain.CurrentDomain.BaseDirectory));
            Report("mSSDSetParam", auth.mSSDSetParam());

            int quality;
            IrisData iris = new IrisData();
            // This blocking capture's iris.BitmapImage is kept to be matched later against the
            // background capture.
            Report("AutoCapture", auth.AutoCapture(out quality, ref iris));
            Console.WriteLine("AutoCapture: quality " + quality + ", image " + iris.BitmapImageLen + " bytes");
            byte[] image;
            Report("GetImage", auth.GetImage(out image, IMAGE_FORMAT.BMP, 0));
            // GetImage may leave image null, so the length falls back to 0 rather than throwing.
            Console.WriteLine("GetImage: " + (image == null ? 0 : image.Length) + " bytes");

            // Waits only after a 0 return, since a failed start may never raise OnCaptureCompleted
            // and WaitOne has no timeout.
            if (Report("StartCapture", auth.StartCapture()) == 0)
            {
                completed.WaitOne();
                Report("GetImage", auth.GetImage(out image, IMAGE_FORMAT.BMP, 0));
                int score;
                Report("MatchIrisData", auth.MatchIrisData(iris.BitmapImage, image, out score));
                Console.WriteLine("Match score: " + score);
            }
            // Runs whether or not the background capture started.
            Report("Uninit", auth.Uninit());
        }
    }
}
