using System;
using System.Runtime.InteropServices;


namespace MarVis_Auth
{
    /// <summary>
    /// Thin pass-through to the native functions in Dll. Every method returns the native status
    /// code unchanged, and none throws for a nonzero result.
    /// </summary>
    internal static class MarVisAuthNative
    {
        /************************************
		 *User Defined Methods & Enumerator *
		 * *********************************/
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PREVIEW_CALLBACK(int ErrorCode, ref MARVIS_IMAGE_QUALITY QltyInfo, ref MARVIS_IMAGE_DATA ImageData);

        /// <summary>
        /// Declared Cdecl to match the native caller. Keep the delegate instance referenced for as
        /// long as capture runs, or the garbage collector can free the thunk that native code still
        /// calls.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CAPTURE_COMPLETE_CALLBACK(int ErrorCode, ref MARVIS_IMAGE_QUALITY QltyInfo, ref MARVIS_IMAGE_DATA ImageData);


        /***********************
         * Public Methods *
         * ********************/
        /// <summary>
        /// This function used for to get Maravis Auth version
        /// </summary>
        /// <returns></returns>
        public static int GetVersion(byte[] ver)
        {
            return Dll.MARVIS_Auth_GetVersion(ver);
        }

        /// <summary>
        /// This function used for check is device connected or not
        /// </summary>
        /// <param name="pcProductName"></param>
        /// <param name="ProductNameLen"></param>
        /// <returns></returns>
        public static int IsDeviceConnected(byte[] pcProductName, int ProductNameLen)
        {
            // The leading 0 is passed to the native call on every invocation, so this wrapper
            // never lets callers choose a different value.
            return Dll.MARVIS_Auth_IsDeviceConnected(0, pcProductName, ProductNameLen);
        }

        /// <summary>
        /// This function used for to Initialize the device
        /// </summary>
        /// <param name="pcProductName"></param>
        /// <param name="ProductNameLen"></param>
        /// <param name="StDeviceInfo"></param>
        /// <returns></returns>
        public static int InitDevice(byte[] pcProductName, int ProductNameLen, ref MARVIS_DEVICE_INFO StDeviceInfo)
        {
            // Passes the same fixed 0 as IsDeviceConnected. StDeviceInfo is filled by the native
            // side through the ref.
            return Dll.MARVIS_Auth_InitDevice(0, pcProductName, ProductNameLen, ref StDeviceInfo);
        }

        /// <summary>
        /// Used for to close and uninitialize the device
        /// </summary>
        /// <returns></returns>
        public static int UninitDevice()
        {
            return Dll.MARVIS_Auth_UninitDevice();
        }

        /// <summary>
        /// This function used for to start capture IRIS and timeout
        /// </summary>
        /// <param name="Quality"></param>
        /// <param name="TimeOut"></param>
        /// <param name="p_CapturePreviewCallBack"></param>
        /// <param name="p_CaptureCompleteCallBack"></param>
        /// <returns></returns>
        public static int StartCapture(int Quality, int TimeOut, [MarshalAs(UnmanagedType.FunctionPtr)] PREVIEW_CALLBACK p_CapturePreviewCallBack, [MarshalAs(UnmanagedType.FunctionPtr)] CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack)
        {
            // Both delegates are handed to native code and may be called after this returns, so
            // the caller must keep them alive until capture completes or StopCapture is called.
            return Dll.MARVIS_Auth_StartCapture(Quality, TimeOut, p_CapturePreviewCallBack, p_CaptureCompleteCallBack);
        }

        /// <summary>
        /// This function used for to start capture auto mode IRIS and timeout
        /// </summary>
        /// <param name="TimeOut"></param>
        /// <param name="Quality"></param>
        /// <param name="p_NATIVE_PREVIEW_CALLBACK"></param>
        /// <param name="imageData"></param>
        /// <returns></returns>
        public static int AutoCapture(int TimeOut, out int Quality, [MarshalAs(UnmanagedType.FunctionPtr)] PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK, ref MARVIS_IMAGE_DATA imageData)
        {
            // The preview delegate only needs to live for the duration of this call. The native
            // side fills imageData by reference.
            return Dll.MARVIS_Auth_AutoCapture(TimeOut, out Quality, p_NATIVE_PREVIEW_CALLBACK, ref imageData);
        }

        /// <summary>
        /// This function used for to stop IRIS capturing process
        /// </summary>
        /// <returns></returns>
        public static int StopCapture()
        {
            return Dll.MARVIS_Auth_StopCapture();
        }

        /// <summary>
        /// This function used for to get captured IRIS image data
        /// </summary>
        /// <param name="out_pImage"></param>
        /// <param name="ImageLen"></param>
        /// <param name="Format"></param>
        /// <param name="CompressionRatio"></param>
        /// <returns></returns>
        public static int GetImage(byte[] out_pImage, out int ImageLen, IMAGE_FORMAT Format, int CompressionRatio)
        {
            // The caller allocates out_pImage. ImageLen reports the length the native side wrote
            // into it.
            return Dll.MARVIS_Auth_GetImage(out_pImage, out ImageLen, Format, CompressionRatio);
        }

        /// <summary>
        /// this function used to for get Error message of an error number
        /// </summary>
        /// <returns></returns>
        public static IntPtr GetErrDescription(int errorNo)
        {
            // Returns a native pointer rather than a string, so the caller must marshal it, for
            // example with Marshal.PtrToStringAnsi.
            return Dll.MARVIS_Auth_GetErrDescription(errorNo);
        }

        /// <summary>
        /// this function used to for enable logs
        /// </summary>
        /// <returns></returns>
        public static int EnableLogs(MARVIS_AUTH_LOG_LEVEL eLogLevel, string pFilePath)
        {
            return Dll.MARVIS_Auth_EnableLogs(eLogLevel, pFilePath);
        }

        /// <summary>
        /// This function used to Get connected Device handke
        /// </summary>
        /// <param name="DeviceList"></param>
        /// <param name="DeviceCnt"></param>
        /// <returns></returns>
        public static int GetConnectedDevices(DEVICE_LIST[] DeviceList, out int DeviceCnt)
        {
            // The caller sizes DeviceList. DeviceCnt reports how many entries were filled.
            return Dll.MARVIS_Auth_GetDeviceList(DeviceList, out DeviceCnt);
        }

        /// <summary>
        /// This function used to Get supported Device handle
        /// </summary>
        /// <param name="DeviceList"></param>
        /// <param name="DeviceCnt"></param>
        /// <returns></returns>
        public static int GetSupportedDevices(DEVICE_LIST[] DeviceList, out int DeviceCnt)
        {
            return Dll.MARVIS_Auth_GetSupportedDeviceList(DeviceList, out DeviceCnt);
        }

        /// <summary>
        /// Register Device Detection
        /// </summary>
        /// <param name="p_DEVICE_DETECTION"></param>
        /// <returns></returns>
        public static int RegisterDetectionCallback(DEVICE_DETECTION p_DEVICE_DETECTION)
        {
            // This delegate is StdCall, unlike the capture callbacks. Keep the instance referenced
            // for as long as it stays registered.
            return Dll.MARVIS_Auth_RegisterDetectionCallback(p_DEVICE_DETECTION);
        }
        /// <summary>
        /// This function used for to match two IRIS images
        /// </summary>
        /// <param name="galleryImg"></param>
        /// <param name="probImg"></param>
        /// <param name="out_score"></param>
        /// <returns></returns>

        public static int MatchIrisData(byte[] galleryImg, byte[] probImg, out int out_score)
        {
            return Dll.MARVIS_Auth_MatchIrisData(galleryImg, probImg, out out_score);
        }

        /// <summary>
        /// This function used for to set spoof detection model and parameters
        /// </summary>
        /// <param name="in_modelBuffer"></param>
        /// <param name="in_modelBufferLen"></param>
        /// <param name="in_SpoofFingerParam"></param>
        /// <param name="IsSetFingerParam"></param>
        /// <returns></returns>
        public static int mSSDSetParam(byte[] in_modelBuffer, int in_modelBufferLen, MARVIS_AUTH_SPOOFFINGER_PARAM in_SpoofFingerParam, bool IsSetFingerParam)
        {
            return Dll.MARVIS_Auth_mSSDSetParam(in_modelBuffer, in_modelBufferLen, in_SpoofFingerParam, IsSetFingerParam);
        }

        /// <summary>
        /// this function used to Delegate the user defined method declaration for Device detection.
        /// </summary>
        /// <param name="DeviceName"></param>
        /// <param name="dvcStatus"></param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DEVICE_DETECTION(String DeviceName, DEVICE_DETECTION_EVENT dvcStatus);


    }

    /// <summary>
    /// Field order and types must match the native struct layout exactly, because it is passed by
    /// reference to the preview and capture callbacks. BitmapImage points into native memory, so
    /// copy it before the callback returns.
    /// </summary>
    public struct MARVIS_IMAGE_DATA
    {
        public IntPtr BitmapImage;
        public Int32 BitmapImageLen;
    }

    public struct MARVIS_IMAGE_QUALITY
    {
        public int Quality;
        public int X;
        public int Y;
        public int R;
    }

    /// <summary>
    /// SizeConst 12 fixes each entry at 12 characters including the terminator, so longer model
    /// names are cut off.
    /// </summary>
    public struct DEVICE_LIST
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public String Model;
    }

    /// <summary>
    /// Managed copy of an image. The bytes live in a managed array rather than behind a native
    /// pointer.
    /// </summary>
    public struct IrisData
    {
        public byte[] BitmapImage;
        public int BitmapImageLen;
    }
    /// <summary>
    /// Fixed-size inline strings. SerialNo and Firmware hold 13 characters, Make holds 7 and Model
    /// holds 12, each including the terminator. The field order is part of the native layout.
    /// </summary>
    public struct MARVIS_DEVICE_INFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string Firmware;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public string Make;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public string Model;

        public int Width;

        public int Height;

        public int DPI;
    }

    /// <summary>
    /// Passed by value to native code, so all 27 int fields must stay in this order and count.
    /// </summary>
    public struct MARVIS_AUTH_SPOOFFINGER_PARAM
    {
        public int SP_TYPE;
        public int PWM1;
        public int PWM2;
        public int PWMY;
        public int PWMB;
        public int SKP_FRAME;
        public int TEX_DIFF;
        public int HL_MEAN_DIFF_B;
        public int HL_MEAN_DIFF_Y;
        public int MEAN_DIFF;
        public int FL_TEX_DIFF_Y;
        public int FL_TEX_DIFF_B;
        public int AVG_TEX;
        public int MX_IRIS_CNT;
        public int BLR_MIN;
        public int BLR_MAX;
        public int MEAN_RTO;
        public int AVG_MAG;
        public int AVG_TEX_PWM;
        public int PWM_FRM_CNT;
        public int MODEL_THRESH;
        public int SM_THRESH;
        public int PWM_VISLED;
        public int PWM0_MEAN_DIFF;
        public int PWM0_FIRST_FRAME_TIMEOUT;
        public int FORCE_QTY;
        public int IP_CONCENTRICITY_TH;
    }
}
