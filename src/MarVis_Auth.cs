/*
 * Wraps a native iris-capture library for .NET callers. On construction it writes the native DLLs
 * that match the process bitness out of embedded resources into the application folder, then
 * registers a device-detection callback. Callers then Init a device by model name and capture in
 * one of two ways: synchronously with AutoCapture, or asynchronously with StartCapture, whose
 * native preview and completion callbacks are decoded into CaptureData objects, raised as
 * OnPreview and OnCaptureCompleted, and followed by GetImage. A successful Init stores the device
 * info and the buffer size GetImage depends on. Most public methods return the native code (0
 * meaning success), log and rethrow exceptions, and force a garbage collection on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Threading;
using System.Resources;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MarVis_Auth
{
    /// <summary>
    /// Result of one preview frame or one completed capture, built by the native callbacks below
    /// and handed to event handlers. The public properties are read-only, and the internal fields
    /// can only be set inside this assembly. When the native code reports an error or an empty
    /// image, only ErrorCode is set and the bitmap stays null. When the image bytes cannot be
    /// copied or decoded, ErrorCode becomes -1.
    /// </summary>
    public class CaptureData
    {
        /// <summary>
        /// Decoded image; nothing here disposes it, so its lifetime rests with whoever receives the
        /// CaptureData.
        /// </summary>
        public Bitmap AutoCaptureBitmap
        {
            get
            {
                return _AutoCaptureBitmap;
            }
        }

        /// <summary>
        /// The native callback's code, or -1 when that callback's image bytes could not be copied
        /// or decoded.
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return _ErrorCode;
            }
        }

        /// <summary>
        /// Like X, Y and R, copied from the native quality info only after the image decodes;
        /// otherwise it keeps its default of 0.
        /// </summary>
        public int Quality
        {
            get
            {
                return _Quality;
            }
        }

        public int X
        {
            get
            {
                return _X;
            }
        }

        public int Y
        {
            get
            {
                return _Y;
            }
        }

        public int R { get { return _R; } }

        internal Bitmap _AutoCaptureBitmap = null;
        internal int _ErrorCode = 0;
        internal int _Quality = 0;
        internal int _X = 0;
        internal int _Y = 0;
        internal int _R = 0;
    }
   
    /// <summary>
    /// Cdecl P/Invoke signatures for the core native library. The bare file name is resolved when
    /// the first call is made, so a copy must already sit where the loader searches, such as the
    /// folder ExtractNativeLibs writes to. Each byte[] argument goes to native code as a pointer to
    /// its first element, which is why sizes travel in separate parameters where the signature has
    /// one.
    /// </summary>
    class Dll
    {
        const string DllName = "Marvis_Auth_Core.dll";

        /// <summary>
        /// The name goes as raw bytes plus an explicit length, so no terminating zero is added; the
        /// device info struct is filled in place through the ref.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MARVIS_Auth_InitDevice(
          int fd, byte[] pcProductName,
          int ProductNameLen,
          ref MARVIS_DEVICE_INFO StDeviceInfo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MARVIS_Auth_IsDeviceConnected(
             int fd, byte[] pcProductName, int ProductNameLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] //ERRORCODES MARVIS_Auth_UninitDevice();
        public static extern int MARVIS_Auth_UninitDevice();

        /// <summary>
        /// The caller supplies the buffer; GetSDKVersion passes 20 bytes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MARVIS_Auth_GetVersion(byte[] ver);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MARVIS_Auth_StartCapture(int Quality, int TimeOut,
            [MarshalAs(UnmanagedType.FunctionPtr)]MarVisAuthNative.PREVIEW_CALLBACK p_CapturePreviewCallBack,
            [MarshalAs(UnmanagedType.FunctionPtr)]MarVisAuthNative.CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack);

        /// <summary>
        /// imageData.BitmapImage must already point at unmanaged memory for the image; AutoCapture
        /// allocates it before this call and frees it afterwards.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MARVIS_Auth_AutoCapture(
           int TimeOut,
           out int Quality,
           [MarshalAs(UnmanagedType.FunctionPtr)]MarVisAuthNative.PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK,
           ref MARVIS_IMAGE_DATA imageData);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] //ERRORCODES MARVIS_Auth_StopCapture();
        public static extern int MARVIS_Auth_StopCapture();

        /// <summary>
        /// out_pImage is a buffer sized by the caller, and ImageLen reports how many of its leading
        /// bytes hold the image.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MARVIS_Auth_GetImage(
           byte[] out_pImage,
           out int ImageLen,
           IMAGE_FORMAT Format,
           int CompressionRatio);

        //IntPtr MARVIS_Auth_GetErrDescription(int errorNo);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MARVIS_Auth_GetErrDescription(int errorNo);

        /// <summary>
        /// With no CharSet on the attribute, the path string is marshalled as a zero-terminated
        /// ANSI copy.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] //ERRORCODES MARVIS_Auth_EnableLogs(MARVIS_AUTH_LOG_LEVEL eLogLevel, const char* pFilePath);
        public static extern int MARVIS_Auth_EnableLogs(MARVIS_AUTH_LOG_LEVEL eLogLevel, string pFilePath);

        /// <summary>
        /// [In, Out] copies the elements filled by native code back into the managed array; passing
        /// null lets the count be queried first, as GetConnectedDevices does.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] //ERRORCODES MARVIS_Auth_GetDeviceList(DEVICE_LIST* DeviceList, int* DeviceCnt);
        public static extern int MARVIS_Auth_GetDeviceList([In, Out]DEVICE_LIST[] DeviceList, out int DeviceCnt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] //ERRORCODES MARVIS_Auth_GetSupportedDeviceList(DEVICE_LIST* DeviceList, int* DeviceCnt);
        public static extern int MARVIS_Auth_GetSupportedDeviceList([In, Out]DEVICE_LIST[] DeviceList, out int DeviceCnt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] //ERRORCODES MARVIS_Auth_RegisterDetectionCallback(DEVICE_DETECTION p_Device_Detection);
        public static extern int MARVIS_Auth_RegisterDetectionCallback(MarVisAuthNative.DEVICE_DETECTION p_DEVICE_DETECTION);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MARVIS_Auth_MatchIrisData(byte[] galleryImg, byte[] probImg, out int out_score);

        /// <summary>
        /// MarshalAs I1 sends the flag as one byte, matching a C++ bool rather than the default
        /// four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] //ERRORCODES MARVIS_Auth_mSSDSetParam(unsigned char *in_modelBuffer, int in_modelBufferLen, MARVIS_AUTH_SPOOFFINGER_PARAM in_SpoofFingerParam, bool IsSetFingerParam);
        public static extern int MARVIS_Auth_mSSDSetParam(byte[] in_modelBuffer, int in_modelBufferLen, MARVIS_AUTH_SPOOFFINGER_PARAM in_SpoofFingerParam, [MarshalAs(UnmanagedType.I1)]bool IsSetFingerParam);
    }

    /// <summary>
    /// Owns the native callback delegates, the last device info and the image-buffer size, and
    /// turns native callbacks into .NET events.
    /// </summary>
    public class MarVisAuth
    {
        /// <summary>
        /// Copy of the device info from the last successful Init, returned by GetDeviceInfo.
        /// </summary>
        MARVIS_DEVICE_INFO deviceInfo;

        /// <summary>
        /// These delegates live in fields for the object's whole lifetime because native code holds
        /// only function pointers to them; a delegate reachable only from a local could be
        /// collected while native code still calls it.
        /// </summary>
        MarVisAuthNative.PREVIEW_CALLBACK CapturePreviewCallBack;
        MarVisAuthNative.CAPTURE_COMPLETE_CALLBACK CaptureCompleteCallBack;
        MarVisAuthNative.DEVICE_DETECTION DeviceDetectionCallBack;

        public delegate void OnPreviewDataHandler(CaptureData ObjCaptureData);
        public delegate void OnCaptureCompletedDataHandler(CaptureData ObjCaptureData);

        /// <summary>
        /// Raised synchronously on whatever thread the native code calls back on, so the native
        /// call does not return until every handler finishes; handlers that touch WinForms controls
        /// may need to marshal to the UI thread.
        /// </summary>
        public event OnPreviewDataHandler OnPreview;
        public event OnCaptureCompletedDataHandler OnCaptureCompleted;

        private CaptureData ObjCaptureData = null;
        /// <summary>
        /// Size in bytes of the unmanaged buffer AutoCapture lends to native code for one image.
        /// </summary>
        private int MAX_MAIN_IMAGE_SIZE = 308278;
        private int intTemplateLen = 0;
        /// <summary>
        /// Size of GetImage's buffer, set by a successful Init to Width*Height + 20000; it stays 0
        /// until then.
        /// </summary>
        private int intImageLen = 0;
        /// <summary>
        /// Reentrancy guard for the preview callback, set on entry and cleared in its finally
        /// block.
        /// </summary>
        private bool isRunning_CapturePreviewCallback = false;


        public static string ModelName = "";
        /// <summary>
        /// Extraction has to come before any native call because the library is loaded at the first
        /// P/Invoke. Its failures are swallowed here (ExtractNativeLibs logs its own). If no usable
        /// library can be found, the first native call, from RegisterDetectionCallback, throws, and
        /// that exception leaves the constructor.
        /// </summary>
        public MarVisAuth()
        {
            try
            {
                ExtractNativeLibs();
            }
            catch { }
            
            deviceInfo = new MARVIS_DEVICE_INFO();

            CapturePreviewCallBack = new MarVisAuthNative.PREVIEW_CALLBACK(p_CapturePreviewCallback);
            CaptureCompleteCallBack = new MarVisAuthNative.CAPTURE_COMPLETE_CALLBACK(p_CaptureCompleteCallBack);
            DeviceDetectionCallBack = new MarVisAuthNative.DEVICE_DETECTION(p_DEVICE_DETECTION);

            // Registration happens inside the constructor, before any caller can subscribe to
            // OnDeviceDetection, which is why p_DEVICE_DETECTION waits briefly for a subscriber.
            RegisterDetectionCallback();
        }

        void CheckDevice(Object state)
        {
            try
            {
            }
            catch (Exception exx)
            {
                WriteLog("MarVis_Auth.CheckDevice:" + exx.ToString());                
            }

        }

        /// <summary>
        /// To Check whether the productname is connected and drive is installed to hardware
        /// </summary>
        /// <returns> if returned value is 0 , it represents as connected, otherwise its not connected
        /// 
        /// NOTE : When Productname is not connected, the code will take 6 secs to return as its hardware communication failed. 
        /// To avoid this you can call GetConnectedDevices to loop through all connected devices then call IsConnectedDevice 
        /// to avoid waiting for 6 secs.
        /// </returns>
        public int IsConnected(string strProductName)
        {
            // The name is upper-cased and encoded with the system ANSI code page. The length
            // passed is the character count of the caller's string: "abc" is sent as the bytes of
            // "ABC" with length 3.
            int errorCode = -1;
            try
            {
                int length = strProductName.Length;
                errorCode = MarVisAuthNative.IsDeviceConnected(Encoding.Default.GetBytes(strProductName.ToUpper()), length);
            }
            catch (Exception ex)
            {
                WriteLog("MarVis_Auth.IsConnected: " + ex.ToString());
                // Rethrown as a plain Exception carrying the original's text, so callers cannot
                // catch by the original exception type; the other wrappers follow the same
                // pattern.
                throw new Exception(ex.ToString());
            }
            finally
            {
                // Forces a full collection on every exit, whether the call succeeded, failed or
                // threw; the other wrappers do the same.
                GC.Collect();
            }
            return errorCode;
        }

        public int GetSDKVersion(out string Ver)
        {
            int errorCode = -1;
            // The version is decoded from all 20 bytes, and the NUL padding after it is trimmed.
            byte[] ver = new byte[20];
            try
            {
                errorCode = MarVisAuthNative.GetVersion(ver);

                if (errorCode == 0)
                {
                    Ver = Encoding.Default.GetString(ver).TrimEnd('\0');
                }
                else
                {
                    // On a nonzero code Ver is set to empty rather than to a partly decoded
                    // buffer.
                    Ver = "";
                }
                return errorCode;

            }
            catch (Exception ex)
            {
                errorCode = -1;

                WriteLog("MarVis_Auth.GetSDKVersion: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Initalized the driver for the given MODEL or Product name
        /// </summary>
        /// <param name="DeviceModelName">Model Name in upercase do not pass any spaces.</param>
        /// <param name="StDeviceInf"></param>
        /// <returns>return MARVIS_AUTH_ERROR_OK if Initialized. otherwise returns the error</returns>
        public int Init(string DeviceModelName, ref MARVIS_DEVICE_INFO StDeviceInf)
        {
            // Only this public entry upper-cases the name; InitDevice sends whatever string it is
            // given.
            return InitDevice(DeviceModelName.ToUpper(),ref StDeviceInf);
        }

        private int InitDevice(string pcProductName, ref MARVIS_DEVICE_INFO StDeviceInfo)
        {
            int errorCode = -1;
            try
            {
                // This is the character count, sent alongside the encoded bytes because no
                // terminating zero is added.
                int ProductNameLen = pcProductName.Length;
                errorCode = MarVisAuthNative.InitDevice(Encoding.Default.GetBytes(pcProductName),
                                       ProductNameLen, ref StDeviceInfo);

                // Device info and buffer sizes change only on success, so after a failed Init they
                // keep the values from the last successful one.
                if (errorCode == 0)
                {
                    intTemplateLen = StDeviceInfo.Width * StDeviceInfo.Height + 5000;
                    // Example: a device reporting Width 640 and Height 480 gives 307200 + 20000 =
                    // 327200 bytes for GetImage's buffer.
                    intImageLen = StDeviceInfo.Width * StDeviceInfo.Height + 20000;
                    deviceInfo = StDeviceInfo;
                }

            }
            catch (Exception ex)
            {
                WriteLog("MarVis_Auth.InitDevice: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return errorCode;
        }

        /// <summary>
        /// To get error description for corresponding error code.
        /// </summary>
        /// <param name="err">error code</param>
        /// <returns> return the descriptions for the passed error code </returns>
        public string GetErrDescription(int err)
        {
            string retMsg = "";
            try
            {
                // The string belongs to the native library and is not freed here; PtrToStringAnsi
                // reads up to the first zero byte and returns null for a zero pointer.
                IntPtr szErrorDescriptionPtr = MarVisAuthNative.GetErrDescription(err);
                retMsg = Marshal.PtrToStringAnsi(szErrorDescriptionPtr);
            }
            catch (Exception ex)
            {
                WriteLog("MarVis_Auth.GetErrDescription: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return retMsg;
        }

        /// <summary>
        /// This function should be invoked first before any other function calls. 
        /// Registers the DEVICE_DETECTION event when ever a device is connected or Disconected to PC.
        /// This event MUST be handled in the Host application.
        /// </summary>
        /// <returns>Retruns the error code</returns>
        public int RegisterDetectionCallback()
        {
            int errorCode = -1;
            try
            {
                // Passes the field-held delegate, so the registered pointer stays valid; calling
                // this method again registers that same instance.
                errorCode = MarVisAuthNative.RegisterDetectionCallback(DeviceDetectionCallBack);

                if(errorCode!= 0)
                {
                    // A failed registration is only logged and the code is still returned; if
                    // looking up the description throws, the catch below logs and rethrows
                    // instead.
                    WriteLog(GetErrDescription(errorCode));
                }
            }
            catch (Exception ex)
            {
                WriteLog("MarVis_Auth.RegisterDetectionCallback: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return errorCode;
        }

        /// <summary>
        /// To captures and returns an Iris image when the Iris eye is detected.
        /// </summary>
        /// <param name="TimeOut">Iris Capture Timeout value in Milli seconds.</param>
        /// <param name="irisData">Output param contains the image and its information when the funciton returns.</param>
        /// <param name="Qlt">Contains quality factor of the returned iris image. It ranges from (>0 & <=100).
        ///The value will be more than 80 for a good quality iris image.</param>
        /// <returns>retruns the error code of the function exit else 0.</returns>
        public int AutoCapture(out int Qlt, ref IrisData irisData, int TimeOut = 10000)
        {
            MARVIS_IMAGE_DATA imageData = new MARVIS_IMAGE_DATA();
            int errorCode = -1;
            try
            {
                // irisData is replaced before the native call, so on a nonzero code or an empty
                // image the caller gets a fresh default IrisData, not the one passed in.
                irisData = new IrisData();
                // The buffer has a fixed size; Marshal.Copy later reads BitmapImageLen bytes from
                // it, so native code must report no more than MAX_MAIN_IMAGE_SIZE.
                imageData.BitmapImage = Marshal.AllocHGlobal(MAX_MAIN_IMAGE_SIZE);
                // The preview delegate is handed over as well, so frames delivered during this
                // call reach p_CapturePreviewCallback and OnPreview.
                errorCode = MarVisAuthNative.AutoCapture(TimeOut, out Qlt, CapturePreviewCallBack, ref imageData);

                if (errorCode == 0)
                {

                    if (imageData.BitmapImageLen > 0)
                    {
                        irisData.BitmapImage = new byte[imageData.BitmapImageLen];
                        // The bytes are copied into a managed array so that the unmanaged buffer
                        // can be freed below.
                        Marshal.Copy(imageData.BitmapImage, irisData.BitmapImage, 0, imageData.BitmapImageLen);
                        irisData.BitmapImageLen = imageData.BitmapImageLen;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("MarVis_Auth.AutoCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
                // Runs on every path, including exceptions, so the unmanaged buffer is always
                // released exactly once per call.
                if (imageData.BitmapImage != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(imageData.BitmapImage);
                    imageData.BitmapImage = IntPtr.Zero;
                }
            }

            return errorCode;
        }

        /// <summary>
        /// To gets the capture image, from the device buffer after capturing is done in async mode.
        /// </summary>
        /// <param name="bytesImage">image buffer</param>
        /// <param name="Format">IMAGE_FORMAT.BMP or IMAGE_FORMAT.WSQ</param>
        /// <param name="CompressionRatio">wsq compression ratio 5:1 , 10:1 </param>
        /// <returns>retruns the error code of the function exit else 0.</returns>
        public int GetImage(out byte[] bytesImage, IMAGE_FORMAT Format, int CompressionRatio)
        {
            int errorCode = -1;
            try
            {
                bytesImage = null;

                // Sized from the last successful Init; before any Init this is a zero-length
                // buffer.
                byte[] ImageBuffer = new byte[intImageLen];
                int ImageLen;
                errorCode = MarVisAuthNative.GetImage(ImageBuffer, out ImageLen, Format, CompressionRatio);

                if (errorCode == 0)
                {
                    // Only the ImageLen bytes native code reported are kept. If ImageLen exceeds
                    // the buffer, Array.Copy throws, and the catch logs and rethrows.
                    bytesImage = new byte[ImageLen];
                    Array.Copy(ImageBuffer, bytesImage, ImageLen);
                }

            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MarVis_Auth.GetImage: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// To Stop Capturing the image
        /// </summary>
        /// <returns> returns MARVIS_AUTH_ERROR_OK if succesful ,otherwise will return the error.</returns>
        public int StopCapture()
        {
            int errorCode = -1;
            try
            {
                // Forwards directly; any capture started by StartCapture or AutoCapture is the one
                // addressed.
                errorCode = MarVisAuthNative.StopCapture();

            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MarVis_Auth.StopCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// To initiate the capturing of the iris image.
        /// </summary>
        /// <param name="Timeout">Iris Capture Timeout value in Milli seconds.</param>
        /// <param name="MinimumQuality">Iris Capture Quality should return value more then the provided one (Recommended is 40 for Quality value).
        /// Capture will continue untill Quality value is greater or equal to the provided otherwise see the Timeout.</param>
        /// <returns>retruns the MARVIS_AUTH_ERROR_OK if all okay else error code.</returns>
        public int StartCapture(int Timeout = 10 * 1000, int MinimumQuality = 40)
        {
            int errorCode = -1;
            try
            {
                // The native function takes quality before timeout, the reverse of this method's
                // parameter order. The returned code only covers starting the capture; the image
                // and its quality arrive later through p_CaptureCompleteCallBack and
                // OnCaptureCompleted, after which GetImage can read the result.
                errorCode = MarVisAuthNative.StartCapture(MinimumQuality, Timeout, CapturePreviewCallBack, CaptureCompleteCallBack);
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MarVis_Auth.StartCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// To get the list of matching connected device(s).
        /// </summary>
        /// <param name="DeviceLst">out perameter , the list of connected device model name will be return,
        ///  length of the list contains no of connected devices.</param>
        /// <returns>retruns the error code of the function exit else 0.</returns>
        public int GetConnectedDevices(List<string> DeviceLst)
        {
            int errorCode = -1;
            int noOfDevices = 0;
            try
            {
                // Two-step query: passing null asks only for the count, and then an array of that
                // size is filled. Example: a count of 2 allocates two entries and appends two
                // model names.
                errorCode = MarVisAuthNative.GetConnectedDevices(null, out noOfDevices);
                if (errorCode != 0)
                {
                    return errorCode;
                }

                DEVICE_LIST[] devices = new DEVICE_LIST[noOfDevices];

                errorCode = MarVisAuthNative.GetConnectedDevices(devices, out noOfDevices);

                if (errorCode != 0)
                {
                    return errorCode;
                }

                // Loops over the array sized from the first count. Names are appended to the
                // caller's list, which is never cleared, and a null list throws inside the try.
                for (int i = 0; i < devices.Length; i++)
                {
                    DeviceLst.Add(devices[i].Model);
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MarVis_Auth.GetConnectedDevices: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        public int GetSupportedDevices(List<string> DeviceLst)
        {
            int errorCode = -1;
            int noOfDevices = 0;
            try
            {
                // Same two-step count-then-fill query as GetConnectedDevices, over the models the
                // library supports rather than the ones attached.
                errorCode = MarVisAuthNative.GetSupportedDevices(null, out noOfDevices);
                if (errorCode != 0)
                {
                    return errorCode;
                }

                DEVICE_LIST[] devices = new DEVICE_LIST[noOfDevices];

                errorCode = MarVisAuthNative.GetSupportedDevices(devices, out noOfDevices);

                if (errorCode != 0)
                {
                    return errorCode;
                }

                for (int i = 0; i < devices.Length; i++)
                {
                    DeviceLst.Add(devices[i].Model);
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MarVis_Auth.GetSupportedDevices: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;

        }

        /// <summary>
        /// To set the log on / off.
        /// </summary>
        /// <param name="eLogLevel">Log level of the native library.</param>
        /// <param name="pFilePath">Log file folder path. "./" or "Application.StartupPath";</param>
        /// <returns>retruns zero if sucess , otherwise will return the error code.</returns>
        public int EnableLogs(MARVIS_AUTH_LOG_LEVEL eLogLevel, string pFilePath)
        {
            int errorCode = -1;
            try
            {
                // Controls the native library's own logging, separate from the files WriteLog
                // writes.
                errorCode = MarVisAuthNative.EnableLogs(eLogLevel, pFilePath);

            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MarVis_Auth.EnableLogs: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// To operate there function the 'MSSD_mSQI_1.0.db.bin' and 'itchbrnt_model.bin' file has to be present in the applcation root location.
        /// </summary>
        /// <param name="bytesImageOld">old iris image, when passing byte of array we need to pass bmp only WSQ won't work.</param>
        /// <param name="bytesImageNew">new iris image, pass WSQ/BMP</param>
        /// <param name="Score">math score</param>
        /// <returns>0 if success, -1 if 'MSSD_mSQI_1.0.db.bin' not found or -2 if 'itchbrnt_model.bin'' not found</returns>
        public int MatchIrisData(byte[] bytesImageOld, byte[] bytesImageNew, out int Score)
        {
            int errorCode = -1;
            try
            {
                // Both arrays go to native code as bare pointers with no length parameter, so no
                // size is checked on this side.
                errorCode = MarVisAuthNative.MatchIrisData(bytesImageOld, bytesImageNew, out Score);
            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MarVis_Auth.MatchIrisData: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return errorCode;
        }

        public int mSSDSetParam()
        {
            int errorCode = -1;
            try
            {
                // The model bytes come from the embedded NativeResources set of the executing
                // assembly.
                string IRMModelName = "irmraw";

                byte[] IRMModelBytes = null;
                Assembly assembly = Assembly.GetExecutingAssembly();
                ResourceManager resourceManager = new ResourceManager("MarVis_Auth.NativeResources", assembly);
                try
                {
                    // A missing resource is passed on to the outer catch, which logs and rethrows it.
                    IRMModelBytes = (byte[])resourceManager.GetObject(IRMModelName);

                    if (IRMModelBytes == null)
                    {
                        throw new Exception("IRM model resource not found");
                    }
                }
                finally
                {
                    resourceManager = null;
                    assembly = null;
                }

                // Fixed tuning values are passed to the native spoof check exactly as written,
                // with no validation on this side.
                MARVIS_AUTH_SPOOFFINGER_PARAM SpoofFingerParam = new MARVIS_AUTH_SPOOFFINGER_PARAM();
                SpoofFingerParam.SP_TYPE = 5;
                SpoofFingerParam.PWM1 = 14;
                SpoofFingerParam.PWM2 = 16;
                SpoofFingerParam.PWMY = 12;
                SpoofFingerParam.PWMB = 11;
                SpoofFingerParam.SKP_FRAME = 1;
                SpoofFingerParam.TEX_DIFF = 10;
                SpoofFingerParam.HL_MEAN_DIFF_B = 10;
                SpoofFingerParam.HL_MEAN_DIFF_Y = 20;
                SpoofFingerParam.MEAN_DIFF = 20;
                SpoofFingerParam.FL_TEX_DIFF_Y = 5;
                SpoofFingerParam.FL_TEX_DIFF_B = 30;
                SpoofFingerParam.AVG_TEX = 10000;
                SpoofFingerParam.MX_IRIS_CNT = 2500;
                SpoofFingerParam.BLR_MIN = 500;
                SpoofFingerParam.BLR_MAX = 7000;
                SpoofFingerParam.MEAN_RTO = 15;
                SpoofFingerParam.AVG_MAG = 25;
                SpoofFingerParam.AVG_TEX_PWM = 200;
                SpoofFingerParam.PWM_FRM_CNT = 6;
                SpoofFingerParam.MODEL_THRESH = 80;
                SpoofFingerParam.SM_THRESH = 85;
                SpoofFingerParam.PWM_VISLED = 7;
                SpoofFingerParam.PWM0_MEAN_DIFF = 35;
                SpoofFingerParam.PWM0_FIRST_FRAME_TIMEOUT = 500;
                SpoofFingerParam.FORCE_QTY = 0;
                SpoofFingerParam.IP_CONCENTRICITY_TH = 80;

                // The same model and parameters are sent twice, first with IsSetFingerParam true
                // and then false; the method returns the second call's code.
                errorCode = MarVisAuthNative.mSSDSetParam(IRMModelBytes, IRMModelBytes.Length, SpoofFingerParam, true);

                errorCode = MarVisAuthNative.mSSDSetParam(IRMModelBytes, IRMModelBytes.Length, SpoofFingerParam, false);

            }
            catch (Exception ex)
            {
                errorCode = -1;
                WriteLog("MarVis_Auth.mSSDSetParam: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        private void p_CapturePreviewCallback(int errorCode, ref MARVIS_IMAGE_QUALITY QltyInfo, ref MARVIS_IMAGE_DATA ImageData)
        {


            // Frames that arrive while a previous one is still being handled, including a re-entry
            // from inside an OnPreview handler, return at once and are never shown.
            if (isRunning_CapturePreviewCallback)
            {
                return;
            }

            isRunning_CapturePreviewCallback = true;

            try
            {

                // A new object is built for each frame, so handlers can keep references to earlier
                // ones.
                CaptureData objCaptureData = new CaptureData();
                objCaptureData._ErrorCode = errorCode;

                if (errorCode == 0)
                {
                    if (ImageData.BitmapImageLen > 0)
                    {
                        byte[] bytesImage = new byte[ImageData.BitmapImageLen];

                        try
                        {
                            Marshal.Copy(ImageData.BitmapImage, bytesImage, 0, ImageData.BitmapImageLen);

                            // The stream is left open: GDI+ reads from it for the Bitmap's whole
                            // life, and the Bitmap is exposed to handlers through CaptureData.
                            objCaptureData._AutoCaptureBitmap = new Bitmap(new MemoryStream(bytesImage));

                            // Quality and the position fields are only filled once the Bitmap
                            // decodes; a failure in copying or decoding sets ErrorCode to -1 and
                            // leaves these at 0.
                            objCaptureData._Quality = QltyInfo.Quality;
                            objCaptureData._X = QltyInfo.X;
                            objCaptureData._Y = QltyInfo.Y;
                            objCaptureData._R = QltyInfo.R;
                        }
                        catch
                        {
                            objCaptureData._ErrorCode = -1;
                        }
                        finally
                        {
                            bytesImage = null;

                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();

                        }
                    }
                }

                // Raised even when the native code reported an error, with only ErrorCode filled,
                // so handlers must check ErrorCode and allow a null bitmap.
                if (OnPreview != null)
                {
                    OnPreview(objCaptureData);
                }
            }
            catch (Exception ex)
            {
                // Logged, not rethrown: an exception must not unwind through the native caller.
                WriteLog("MarVis_Auth.p_CapturePreviewCallback: " + ex.ToString());
            }
            finally
            {
                // Cleared in finally so that a throwing handler does not leave every later frame
                // blocked by the guard.
                isRunning_CapturePreviewCallback = false;

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Unlike the preview path, there is no reentrancy guard here. The result is also kept in
        /// the ObjCaptureData field, which is replaced on each completion.
        /// </summary>
        private void p_CaptureCompleteCallBack(int ErrorCode, ref MARVIS_IMAGE_QUALITY QltyInfo, ref MARVIS_IMAGE_DATA ImageData)
        {
            try
            {
                ObjCaptureData = new CaptureData();
                ObjCaptureData._ErrorCode = ErrorCode;

                if (ErrorCode == 0)
                {
                    if (ImageData.BitmapImageLen > 0)
                    {

                        byte[] bytesImage = new byte[ImageData.BitmapImageLen];

                        try
                        {
                            Marshal.Copy(ImageData.BitmapImage, bytesImage, 0, ImageData.BitmapImageLen);

                            ObjCaptureData._AutoCaptureBitmap = new Bitmap(new MemoryStream(bytesImage));

                            ObjCaptureData._Quality = QltyInfo.Quality;
                            ObjCaptureData._X = QltyInfo.X;
                            ObjCaptureData._Y = QltyInfo.Y;
                            ObjCaptureData._R = QltyInfo.R;
                        }
                        catch { ObjCaptureData._ErrorCode = -1; }
                        finally
                        {
                            bytesImage = null;

                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                        }
                    }
                }

                // As with previews, handlers also run on failed captures and must check ErrorCode
                // before using the bitmap.
                if (OnCaptureCompleted != null)
                {
                    OnCaptureCompleted(ObjCaptureData);
                }
            }
            catch (Exception ex)
            {
                // Logged, not rethrown: an exception must not unwind through the native caller.
                WriteLog("MarVis_Auth.p_CaptureCompleteCallBack: " + ex.ToString());
            }
            finally
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        public delegate void CAPTURE_COMPLETE_CALLBACK(int ErrorCode, ref MARVIS_IMAGE_QUALITY irisQuality, ref MARVIS_IMAGE_DATA imageData);

        public delegate void PREVIEW_CALLBACK(int errorCode, ref MARVIS_IMAGE_QUALITY irisQuality, ref MARVIS_IMAGE_DATA previewImageData);

        public delegate void OnDeviceDetectionHandler(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus);

        public event OnDeviceDetectionHandler OnDeviceDetection;

        /// <summary>
        /// Each native detection event starts its own background thread, so the native callback
        /// returns immediately and handlers run off the native thread. Because each event runs on
        /// its own thread, two events fired close together may reach handlers in either order.
        /// Background threads do not keep the process alive.
        /// </summary>
        private void p_DEVICE_DETECTION(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus)
        {
            Thread thread = new Thread(() =>
            {
                try
                {

                    // An event can fire before a caller has subscribed, since registration happens
                    // in the constructor; the thread waits up to about 500 polling steps for a
                    // handler to appear.
                    if (OnDeviceDetection == null)
                    {
                        wait(500);
                    }


                    if (OnDeviceDetection != null)
                    {
                        // If still no handler is attached, the event is dropped; exceptions thrown
                        // by handlers are swallowed by the empty catch.
                        OnDeviceDetection(DeviceName, dvcStatus);
                    }
                
                }
                catch { }
                finally
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
        /// <summary>
        /// Polls once per step, ending early as soon as a handler is attached. Each step sleeps for
        /// at least 1 ms, so a value of 500 means at most 500 steps but can take longer than 500
        /// ms. Application.DoEvents pumps messages for the current thread.
        /// </summary>
        private void wait(int MilliSecond)
        {

            try
            {
                while (MilliSecond > 0)
                {
                    if (OnDeviceDetection != null)
                    {
                        break;
                    }

                    MilliSecond--;

                    Thread.Sleep(1);

                    Application.DoEvents();
                    Application.DoEvents();
                }

            }
            catch { }
        }

        /// <summary>
        /// Returns the info stored by the last successful Init, or the default value set in the
        /// constructor.
        /// </summary>
        public MARVIS_DEVICE_INFO GetDeviceInfo()
        {
            return deviceInfo;
        }

        /// <summary>
        /// Unlike the other wrappers, an exception here is logged but not rethrown, and -1 is
        /// returned. The stored device info and buffer size are not reset.
        /// </summary>
        public int Uninit()
        {
            int errorCode = -1;

            try
            {
                errorCode = MarVisAuthNative.UninitDevice();
                
            }
            catch (Exception ex)
            {
                WriteLog("MarVis_Auth.Uninit: " + ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return errorCode;
        }

        /// <summary>
        /// Never throws: any failure, such as a folder that cannot be created or a file that cannot
        /// be written, is swallowed.
        /// </summary>
        private void WriteLog(string log)
        {
            try
            {
                string DirectoryName = Application.StartupPath + "\\MarVis_Auth_CSharp_Log";
                // One file per hour, because the name holds the date and the hour; entries written
                // during hour 14 go to a file whose name ends in "14.txt".
                string FileName = "\\" + DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                if (!Directory.Exists(DirectoryName))
                {
                    Directory.CreateDirectory(DirectoryName);
                }

                // Each entry begins with a newline, followed by a millisecond timestamp and a tab.
                File.AppendAllText(DirectoryName + FileName, Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch { }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Returns the startup folder with "/" appended, or "" if the folder cannot be read. A path
        /// ending in a backslash still gets "/" added: "C:\App" becomes "C:\App/", which Windows
        /// path APIs accept. An empty result makes ExtractNativeLibs write relative to the current
        /// directory.
        /// </summary>
        private string GetApplicationDirPath()
        {
            string exeDirName = "";
            try
            {
                exeDirName = Application.StartupPath;
            }
            catch
            {
            }

            if (exeDirName.Trim().Length > 0)
            {
                if (!exeDirName.EndsWith("/"))
                {
                    exeDirName += "/";
                }
            }

            return exeDirName;
        }
        private void ExtractNativeLibs()
        {
            Assembly assembly = null;
            ResourceManager resourceManager = null;
            try
            {
                string exeDirName = GetApplicationDirPath();

                string Marvis_Auth_Core_32 = "Marvis_Auth_Core_32";
                string mIRISEngine_32 = "mIRISEngine_32";
                string Onnx_SSD_32 = "Onnx_SSD_32";
                string onnxruntime_32 = "onnxruntime_32";

                string Marvis_Auth_Core_Path = exeDirName + "Marvis_Auth_Core.dll";
                string mIRISEngine_Path = exeDirName + "mIRISEngine.dll";
                string Onnx_SSD_Path = exeDirName + "Onnx_SSD.dll";
                string onnxruntime_Path = exeDirName + "onnxruntime.dll";

                assembly = Assembly.GetCallingAssembly();
                resourceManager = new ResourceManager("MarVis_Auth.NativeResources", assembly);

                // IntPtr.Size is 8 in a 64-bit process, so the _64 resources replace the _32 ones.
                // The names on disk are the same for both, so the DllImport name always resolves
                // to the bitness of the running process.
                if (IntPtr.Size == 8)
                {
                    Marvis_Auth_Core_32 = "Marvis_Auth_Core_64";
                    mIRISEngine_32 = "mIRISEngine_64";
                    Onnx_SSD_32 = "Onnx_SSD_64";
                    onnxruntime_32 = "onnxruntime_64";
                }

                try
                {
                    // Existing files are overwritten. The four writes share one try, so the first
                    // failure skips the remaining files; a file can fail because another process
                    // has it loaded and locked, or because a missing resource makes GetObject
                    // return null, which WriteAllBytes rejects.
                    File.WriteAllBytes(Marvis_Auth_Core_Path, (byte[])resourceManager.GetObject(Marvis_Auth_Core_32));
                    File.WriteAllBytes(mIRISEngine_Path, (byte[])resourceManager.GetObject(mIRISEngine_32));
                    File.WriteAllBytes(Onnx_SSD_Path, (byte[])resourceManager.GetObject(Onnx_SSD_32));
                    File.WriteAllBytes(onnxruntime_Path, (byte[])resourceManager.GetObject(onnxruntime_32));
                }
                catch (Exception exx1)
                {
                    WriteLog("MarVis_Auth.ExtractNativeLibs: " + exx1.ToString());
                }

            }
            catch (Exception exx)
            {
                WriteLog("MarVis_Auth.ExtractNativeLibs: " + exx.ToString());
            }
            finally
            {
                resourceManager = null;
                assembly = null;
            }
        }
    }
}
