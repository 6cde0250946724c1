/*
 * Declares the managed side of a native library: the delegate types it calls back through, its
 * exported functions, and the structs passed between the two by value. The three register
 * functions and the three callback delegates use stdcall, while every other function uses cdecl.
 * Each declaration must match its native export exactly, or a 32-bit process ends up with an
 * unbalanced stack. Most requests return void, so anything they report has to arrive through the
 * registered callbacks; a few return an int or fill out parameters instead.
 */
using System;
using System.Runtime.InteropServices;


namespace BelneDor
{
    public class LibControl
    {
        /// <summary>
        /// A delegate passed to a register function must stay referenced from managed code for as
        /// long as the library may call it; otherwise the garbage collector can collect it, and a
        /// later native call would go through a freed thunk.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void SDK_LogCallback(string tag, string msg);

        /// <summary>
        /// Parameter order is statusCode then msgID, the reverse of the field order in Result; msg
        /// arrives marshalled from ANSI text per CharSet.Ansi.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void SDK_ResultCallback(int statusCode, int msgID, string msg);

        /// <summary>
        /// The library receives only a function pointer, so the caller has to keep the delegate
        /// instance it passes here.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
         EntryPoint = "registerSetLogEnqueueCallback")]
        public static extern void registerSetLogEnqueueCallback(SDK_LogCallback logger);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
         EntryPoint = "registerUpdateResultCallback")]
        public static extern void registerUpdateResultCallback(SDK_ResultCallback cb);

        /// <summary>
        /// vid and pid cross as unsigned 16-bit values, so they range from 0 to 65535.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "initialize")]
        public static extern int initialize(UInt16 vid, UInt16 pid);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "requestDFUInfo")]
        public static extern void requestDFUInfo();

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "startDataTransfer")]
        public static extern void startDataTransfer();

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "setDfuMode")]
        public static extern void setDfuMode(int mode);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "setBatteryLevel")]
        public static extern void setBatteryLevel(Int32 level);

        /// <summary>
        /// path goes out as an ANSI char* under the default DllImport character set, so characters
        /// outside the system code page may be replaced on the way.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "setDfuAgentFilepath")]
        public static extern void setDfuAgentFilepath(String path);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "setDfuPartnerFilepath")]
        public static extern void setDfuPartnerFilepath(String path);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "close")]
        public static extern void close();

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "applyNewFirmware")]
        public static extern void applyNewFirmware(int batteryLevel);

        /// <summary>
        /// Byte parameters here and below cross as single unsigned bytes, 0 to 255.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "setTargetDevice")]
        public static extern void setTargetDevice(byte target);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "clearResource")]
        public static extern void clearResource();
        /// <summary>
        /// partitionAddr is a signed 32-bit int, so an address such as 0x80000000 has to be passed
        /// as unchecked((int)0x80000000), which is -2147483648.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "programCustomPartition")]
        public static extern void programCustomPartition(string filepath, int partitionAddr, byte storageType, byte deviceRole);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
         EntryPoint = "registerUpdateApiResultCallback")]
        public static extern void registerUpdateApiResultCallback(SDK_ApiResultCallback cb);


        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "getProductCategory")]
        public static extern int getProductCategory();

        /// <summary>
        /// After the call the marshaller has created head's three arrays at their SizeConst lengths
        /// of 64, 64 and 28.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
         EntryPoint = "getDfuBinPackageInfo")]
        public static extern int getDfuBinPackageInfo(string filename, out FotaPackageInformation head);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "setConnectedDeviceType")]
        public static extern void setConnectedDeviceType(byte deviceType);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "getConnectedDeviceType")]
        public static extern int getConnectedDeviceType();

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetDeviceType")]
        public static extern void GetDeviceType();
        
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetTwsConnectStatus")]
        public static extern void GetTwsConnectStatus();

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetAgentChannel")]
        public static extern void GetAgentChannel();
    
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetBatteryInfo")]
        public static extern void GetBatteryInfo();

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetSidetoneLevel")]
        public static extern void GetSidetoneLevel();

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "SetSidetoneLevel")]
        public static extern void SetSidetoneLevel(short level);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetAncSetting")]
        public static extern void GetAncSetting();

        /// <summary>
        /// Sets the ANC filter and the gain of its kind; saveOrNot true also keeps them on the
        /// device. Both ANC calls reply ANC_SETTING with the filter and that gain.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "SetAncSetting")]
        public static extern void SetAncSetting(int filter, int gain, bool saveOrNot);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetDeviceInfo")]
        public static extern void GetDeviceInfo();

        /// <summary>
        /// Both structs are filled by one call, agent first, with the layout described at
        /// DeviceInformation.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetDeviceInfoString")]
        public static extern void GetDeviceInfoString(out DeviceInformation agentInfo, out DeviceInformation partnerInfo);

        /// <summary>
        /// eq_settings comes back holding exactly one EqPayload, per its SizeConst of 1.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "getEqSettingsByIndex")]
        public static extern int getEqSettingsByIndex(int index, out EqSettings eq_settings);

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetAllEQSettings")]
        public static extern void GetAllEQSettings();

        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "GetRunningEQSetting")]
        public static extern void GetRunningEQSetting();

        /// <summary>
        /// payload is passed by value, so the whole 360-byte block described at EqPayload goes onto
        /// the call; saveOrNot marshals as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport(dll_path, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint = "SetEQSetting")]
        public static extern void SetEQSetting(int categoryId, EqPayload payload, bool saveOrNot);

        /// <summary>
        /// Result is handed to the handler by value, so the handler gets its own copy of the fields
        /// for each call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void SDK_ApiResultCallback(Result result);

        /// <summary>
        /// Every DllImport in the class names this constant; the library is found through the
        /// normal DLL search and loaded on the first call into any import, not at startup.
        /// </summary>
        private const string dll_path = "ValleRix.dll";
        /// <summary>
        /// Sequential layout: the eight 64-byte arrays take 8 × 64 = 512 bytes, and batteryInfo,
        /// role and connectable sit at offsets 512, 516 and 520. Four padding bytes then put
        /// scannedTimestamp at 528 under default packing.
        /// </summary>
        public struct DeviceInformation
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] devicePid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] deviceVid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] deviceMid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] firmwareVer;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] deviceMAC;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] deviceName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] deviceUid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TargetAddr;
            /// <summary>
            /// These fields have no access modifier, so they are private, yet they are still part
            /// of the marshalled layout; removing or reordering them changes the size and offsets
            /// the native side expects.
            /// </summary>
            Int32 batteryInfo;
            Int32 role;
            Int32 connectable;
            Int64 scannedTimestamp;
            Int32 preferredProtocol;
            Int32 channel;
            
        }

        /// <summary>
        /// categoryId sits at 0, status at 4 and the single embedded EqPayload at 8, for 368 bytes
        /// under default packing.
        /// </summary>
        public struct EqSettings
        {
            public int categoryId;
            public int status;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public EqPayload[] payload; // Fixed-size array
        }

        /// <summary>
        /// The three ints fill offsets 0 to 11 and four padding bytes align calibration to 16, with
        /// the gains at 24 and 32. The ten 32-byte EqParameter entries start at 40, giving 40 + 320
        /// = 360 bytes.
        /// </summary>
        public struct EqPayload
        {
            public int index;
            public int bandCount;
            public int sampleRate;
            public double calibration;
            public double leftGain;
            public double rightGain;

            /// <summary>
            /// Marshalled inline as a fixed block of 10 entries; the marshaller never consults
            /// bandCount.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public EqParameter[] parameters;
            /// <summary>
            /// parameters keeps the caller's array reference, so later changes to that array show
            /// up in this payload.
            /// </summary>
            public EqPayload(int _index, int _bandCount, int _sampleRate, double _calibration, double _leftGain, double _rightGain, EqParameter[] _parameters)
            {
                this.index = _index;
                this.bandCount = _bandCount;
                this.sampleRate = _sampleRate;
                this.calibration = _calibration;
                this.leftGain = _leftGain;
                this.rightGain = _rightGain;
                this.parameters = _parameters;
            }
        }

        /// <summary>
        /// bandType sits at 0 and is followed by four padding bytes, then the three doubles at 8,
        /// 16 and 24, for 32 bytes per entry.
        /// </summary>
        public struct EqParameter
        {
            public int bandType;
            public double gainValue;
            public double frequency;
            public double qValue;

            public EqParameter(int _bandType, double _gainValue, double _frequency, double _qValue)
            {
                this.bandType = _bandType;
                this.gainValue = _gainValue;
                this.frequency = _frequency;
                this.qValue = _qValue;
            }
        }
        /// <summary>
        /// Byte buffers of 64, 64 and 28, 156 bytes in all with no padding.
        /// </summary>
        public struct FotaPackageInformation
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] ic_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] fw_name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)] public byte[] version;
        }
        /// <summary>
        /// msgID and statusCode sit at 0 and 4 and the doubles at 8 and 16, then the 512-element
        /// extra3 buffer at 24; its element width follows the struct's character set, left at the
        /// default here.
        /// </summary>
        public struct Result
        {
            public int msgID;
            public int statusCode;
            public double extra1;
            public double extra2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)] public char[] extra3;
        }
    }
}
