/*
 * Shows a device-control page. Button, slider and radio handlers ask LibControl for device data or
 * send settings to it. Replies come back through updateResult, which queues them. A background
 * thread drains the queue and posts each reply to the WPF dispatcher, where it sets bindable
 * properties and re-enables buttons. DataContext is the page itself, so the bindings read those
 * properties. Replies are queued only after registerUiResultCallback has handed updateResult to
 * LibControl. Until a DEVICE_TYPE or TWS_STATUS reply succeeds, only Initialize is enabled. The
 * main window's DEFAULT situation resets the page and restarts the thread, and DISCONNECTED stops
 * it.
 */
using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using BelneDor.Utility;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows;

namespace BelneDor.View
{
    public partial class Page_MMI : UserControl, INotifyPropertyChanged, IUiCallback
    {
        /// <summary>
        /// The main window, captured when the page is built and used only to register UpdateUi
        /// under TAG.
        /// </summary>
        private MainWindow root = MainWindow.Current;
        /// <summary>
        /// Key under which UpdateUi is registered with the main window.
        /// </summary>
        private string TAG = "MMI_UI";
        /// <summary>
        /// Holding the delegate in a field keeps it referenced after it is handed to LibControl;
        /// the field is static, so each registering page replaces it.
        /// </summary>
        private static LibControl.SDK_ApiResultCallback apiResultCallback = null;

        /// <summary>
        /// Set by a successful DEVICE_TYPE or TWS_STATUS reply and cleared by the DEFAULT reset;
        /// setUiBtnEnableStatus enables every request button except Initialize and Save only while
        /// it is true.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Filter number used as an index into ancFilterButtons(), where 0 is ANC Off. Only the
        /// ANC_SETTING reply and the reset change it, and RadioButton_Checked compares against it.
        /// </summary>
        private int _ancFilterIndex = 0;
        /// <summary>
        /// Taken from the AGENT_CHANNEL reply; it decides which battery side shows "NA" when no
        /// partner is connected.
        /// </summary>
        private bool _isAgentRight = false;
        /// <summary>
        /// True when the latest TWS_STATUS reply was CONNECTED.
        /// </summary>
        private bool _isPartnerExisit = false;
        /// <summary>
        /// Set by Initialize so that the next successful TWS_STATUS reply reports "INITIALIZED"
        /// instead of its message name; that reply clears it.
        /// </summary>
        private bool _isInitializing = false;

        /// <summary>
        /// Starts true and turns false only when a DEVICE_TYPE reply reports lEFT_ON_HEAD; the
        /// DEFAULT reset does not touch it.
        /// </summary>
        private bool _is_earbuds_device = true;

        #region UI elements
        /// <summary>
        /// Backing fields for the bound properties below; write them through the properties so
        /// PropertyChanged is raised.
        /// </summary>
        private string _device_type = "";
        private string _tws_connection_status = "";
        private string _agent_channel = "";
        private string _partner_channel = "";
        private string _left_channel = "";
        private string _right_channel = "";
        private string _vid = "";
        private string _pid = "";
        private string _mid = "";
        private string _fw_version = "";
        private string _device_mac = "";
        private string _device_name = "";
        private string _role = "";
        private string _audio_channel = "";
        private string _is_connectable = "";
        private string _preferred_protocol = "";
        private string _device_uid = "";
        /// <summary>
        /// These start-up texts match the ones restored by the DEFAULT reset in UpdateUi, so both
        /// places must change together.
        /// </summary>
        private string _anc_gain_string = "Realtime ANC Gain: 0";
        private string _passthru_gain_string = "Realtime Pass Through Gain: 0";
        private bool _is_anc_filter = false;
        private bool _is_passthru_filter = false;
        private bool _is_anc_initialized = false;
        private string _sidetone_level_string = "Sidetone Level: 0";
        private bool _is_sidetone_level_initialized = false;
        /// <summary>
        /// Becomes "Level" for an on-head device, where one battery value is shown.
        /// </summary>
        private string _left_channel_label = "LEFT CHANNEL";
        #endregion

        /// <summary>
        /// Binds the XAML to the page's own properties, registers UpdateUi with the main window,
        /// and starts the message thread at once, so queued replies are handled from construction
        /// on.
        /// </summary>
        public Page_MMI()
        {
            InitializeComponent();

            this.DataContext = this;
            root.RegisterUpdateUiCallback(TAG, new MainWindow.UpdateUiCallback(UpdateUi));
            startMsgThread();
        }

        /// <summary>
        /// DISCONNECTED stops the message thread; DEFAULT clears every shown value and flag and
        /// restarts it; any other situation does nothing.
        /// </summary>
        public void UpdateUi(MainWindow.SituationType type)
        {
            if (type == MainWindow.SituationType.DISCONNECTED)
            {
                stopMsgThread();
            }
            else if (type == MainWindow.SituationType.DEFAULT)
            {
                DeviceType = "";
                AgentChannel = "";
                PartnerChannel = "";
                TwsConnectionStatus = "";
                Vid = "";
                Pid = "";
                Mid = "";
                FwVersion = "";
                DeviceMac = "";
                DeviceName = "";
                Role = "";
                AudioChannel = "";
                IsConnectable = "";
                PreferredProtocol = "";
                DeviceUid = "";
                LeftLevel = "";
                RightLevel = "";
                LeftChannelLabel = "LEFT CHANNEL";
                AncGainString = "Realtime ANC Gain: 0";
                PassThruGainString = "Realtime Pass Through Gain: 0";
                SidetoneLevelString = "Sidetone Level: 0";

                // After a reset only Initialize can be pressed; the others wait until
                // setUiBtnEnableStatus runs with _isInitialized true.
                btnInitialize.IsEnabled = true;
                btnIsTwsConnected.IsEnabled = false;
                btnGetDeviceInfo.IsEnabled = false;
                btnGetBatteryInfo.IsEnabled = false;
                btnGetAncSetting.IsEnabled = false;
                btnSaveAncSetting.IsEnabled = false;
                btnGetSidetoneLevel.IsEnabled = false;

                // The slider handlers in this class react to LostMouseCapture, not to value
                // changes, so setting Value here sends nothing to the device.
                sliderAncGain.Value = 0;
                sliderPassThruGain.Value = 0;
                sliderSidetoneLevel.Value = 0;

                // ANC Off corresponds to _ancFilterIndex 0, which is set first so that checking it
                // sends nothing to the device. It is checked only when not already checked.
                _ancFilterIndex = 0;
                if (rdbAncOff.IsChecked != true)
                {
                    rdbAncOff.IsChecked = true;
                }

                // IsAncInitialized gates the Save button, so Save stays disabled until a new
                // ANC_SETTING reply arrives.
                IsAncInitialized = false;
                IsAncFilter = false;
                IsPassthruFilter = false;
                IsSidetoneLevelInitialized = false;

                // Clearing _isInitializing stops a press of Initialize from before the reset from
                // labelling a later TWS_STATUS reply.
                _isInitialized = false;
                _isInitializing = false;
                // Restarting also clears the queue, which drops any replies received before the
                // reset.
                startMsgThread();
            }
        }

        /// <summary>
        /// Wraps updateResult in a delegate, stores it in the static field and registers it with
        /// LibControl; no replies are queued before this runs.
        /// </summary>
        public void registerUiResultCallback()
        {
            apiResultCallback = new LibControl.SDK_ApiResultCallback(updateResult);
            LibControl.registerUpdateApiResultCallback(apiResultCallback);
        }

        public void unregisterUiResultCallback()
        {
        }

        #region UpdateUI
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name, or does nothing when no binding has
        /// subscribed; the name must equal the property name for the view to refresh.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each property below stores its backing field and then raises PropertyChanged with its
        /// own name; the setters do not compare old and new values, so every assignment notifies.
        /// </summary>
        public string DeviceType
        {
            get
            {
                return _device_type;
            }
            set
            {
                _device_type = value;
                NotifyPropertyChanged("DeviceType");
            }
        }
        public string TwsConnectionStatus
        {
            get
            {
                return _tws_connection_status;
            }
            set
            {
                _tws_connection_status = value;
                NotifyPropertyChanged("TwsConnectionStatus");
            }
        }

        /// <summary>
        /// Bound state that is false for an on-head device; the BATTERY_STATUS handler then fills
        /// only LeftLevel.
        /// </summary>
        public bool IsEarbudsDevice
        {
            get { return _is_earbuds_device; }
            set
            {
                _is_earbuds_device = value;
                NotifyPropertyChanged("IsEarbudsDevice");
            }
        }

        public string AgentChannel
        {
            get
            {
                return _agent_channel;
            }
            set
            {
                _agent_channel = value;
                NotifyPropertyChanged("AgentChannel");
            }
        }

        public string PartnerChannel
        {
            get
            {
                return _partner_channel;
            }
            set
            {
                _partner_channel = value;
                NotifyPropertyChanged("PartnerChannel");
            }
        }

        public string LeftChannelLabel
        {
            get
            {
                return _left_channel_label;
            }
            set
            {
                _left_channel_label = value;
                NotifyPropertyChanged("LeftChannelLabel");
            }
        }

        /// <summary>
        /// Battery text for the left side or the single on-head level; it is "NA" when that side's
        /// partner is absent.
        /// </summary>
        public string LeftLevel
        {
            get
            {
                return _left_channel;
            }
            set
            {
                _left_channel = value;
                NotifyPropertyChanged("LeftLevel");
            }
        }
        public string RightLevel
        {
            get
            {
                return _right_channel;
            }
            set
            {
                _right_channel = value;
                NotifyPropertyChanged("RightLevel");
            }
        }
        public string Vid
        {
            get
            {
                return _vid;
            }
            set
            {
                _vid = value;
                NotifyPropertyChanged("Vid");
            }
        }
        public string Pid
        {
            get
            {
                return _pid;
            }
            set
            {
                _pid = value;
                NotifyPropertyChanged("Pid");
            }
        }
        public string Mid
        {
            get
            {
                return _mid;
            }
            set
            {
                _mid = value;
                NotifyPropertyChanged("Mid");
            }
        }
        public string FwVersion
        {
            get
            {
                return _fw_version;
            }
            set
            {
                _fw_version = value;
                NotifyPropertyChanged("FwVersion");
            }
        }
        public string DeviceMac
        {
            get
            {
                return _device_mac;
            }
            set
            {
                _device_mac = value;
                NotifyPropertyChanged("DeviceMac");
            }
        }
        public string DeviceName
        {
            get
            {
                return _device_name;
            }
            set
            {
                _device_name = value;
                NotifyPropertyChanged("DeviceName");
            }
        }
        public string Role
        {
            get
            {
                return _role;
            }
            set
            {
                _role = value;
                NotifyPropertyChanged("Role");
            }
        }
        public string AudioChannel
        {
            get
            {
                return _audio_channel;
            }
            set
            {
                _audio_channel = value;
                NotifyPropertyChanged("AudioChannel");
            }
        }
        public string IsConnectable
        {
            get
            {
                return _is_connectable;
            }
            set
            {
                _is_connectable = value;
                NotifyPropertyChanged("IsConnectable");
            }
        }

        public string PreferredProtocol
        {
            get
            {
                return _preferred_protocol;
            }
            set
            {
                _preferred_protocol = value;
                NotifyPropertyChanged("PreferredProtocol");
            }
        }
        public string DeviceUid
        {
            get
            {
                return _device_uid;
            }
            set
            {
                _device_uid = value;
                NotifyPropertyChanged("DeviceUid");
            }
        }
        /// <summary>
        /// Label text rebuilt from the gain in an ANC_SETTING reply; moving the slider does not
        /// change it.
        /// </summary>
        public string AncGainString
        {
            get
            {
                return _anc_gain_string;
            }
            set
            {
                _anc_gain_string = value;
                NotifyPropertyChanged("AncGainString");
            }
        }

        public string PassThruGainString
        {
            get
            {
                return _passthru_gain_string;
            }
            set
            {
                _passthru_gain_string = value;
                NotifyPropertyChanged("PassThruGainString");
            }
        }

        /// <summary>
        /// IsAncFilter and IsPassthruFilter are derived from _ancFilterIndex in
        /// setUiBtnEnableStatus; at most one of them is true.
        /// </summary>
        public bool IsAncFilter
        {
            get
            {
                return _is_anc_filter;
            }
            set
            {
                _is_anc_filter = value;
                NotifyPropertyChanged("IsAncFilter");
            }
        }
        public bool IsPassthruFilter
        {
            get
            {
                return _is_passthru_filter;
            }
            set
            {
                _is_passthru_filter = value;
                NotifyPropertyChanged("IsPassthruFilter");
            }
        }
        /// <summary>
        /// Set after a successful ANC_SETTING reply; while it is false, setUiBtnEnableStatus keeps
        /// Save disabled.
        /// </summary>
        public bool IsAncInitialized
        {
            get
            {
                return _is_anc_initialized;
            }
            set
            {
                _is_anc_initialized = value;
                NotifyPropertyChanged("IsAncInitialized");
            }
        }

        public string SidetoneLevelString
        {
            get
            {
                return _sidetone_level_string;
            }
            set
            {
                _sidetone_level_string = value;
                NotifyPropertyChanged("SidetoneLevelString");
            }
        }

        /// <summary>
        /// Set only when a SIDETONE_LEVEL reply carries a value within -40 to 24.
        /// </summary>
        public bool IsSidetoneLevelInitialized
        {
            get
            {
                return _is_sidetone_level_initialized;
            }
            set
            {
                _is_sidetone_level_initialized = value;
                NotifyPropertyChanged("IsSidetoneLevelInitialized");
            }
        }
        #endregion

        /// <summary>
        /// Filled by updateResult on whatever thread LibControl calls back on and emptied by
        /// updateMsg; Enqueue, Dequeue and Clear take mLock.
        /// </summary>
        Queue<ResultInfo> resultQueue = new Queue<ResultInfo>();

        #region Message manage
        /// <summary>
        /// Stops the previous thread first, then clears the queue under mLock and sets isRunning
        /// before the start, so the new loop does not exit on its first check.
        /// </summary>
        private void startMsgThread()
        {
            stopMsgThread();

            lock (mLock)
            {
                resultQueue.Clear();
            }
            isRunning = true;

            mMsgProcessThread = new Thread(updateMsg);
            mMsgProcessThread.Start();
        }
        /// <summary>
        /// Clears isRunning, aborts the thread and waits up to one second for it to end. Any
        /// exception is swallowed, and the field is nulled either way, so the next start creates a
        /// fresh thread.
        /// </summary>
        private void stopMsgThread()
        {
            try
            {
                if (mMsgProcessThread != null)
                {
                    lock (mMsgProcessThread)
                    {
                        if (mMsgProcessThread != null)
                        {
                            isRunning = false;
                            mMsgProcessThread.Abort();
                            mMsgProcessThread.Join(1000);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            mMsgProcessThread = null;
        }

        /// <summary>
        /// Guards resultQueue between the callback thread and the message thread.
        /// </summary>
        private object mLock = new object();
        /// <summary>
        /// Turns a LibControl.Result into a ResultInfo and queues it. Only the five listed status
        /// codes are kept, and any other code is dropped. Trim('\0') strips NUL characters from
        /// both ends of extra3, so the chars o, k, NUL, NUL become "ok".
        /// </summary>
        private void updateResult(LibControl.Result result)
        {
            lock (mLock)
            {
                switch ((StatusCode)result.statusCode)
                {
                    case StatusCode.STATUS_SUCCESS:
                    case StatusCode.STATUS_FAIL:
                    case StatusCode.STATUS_CANCEL:
                    case StatusCode.STATUS_TIMEOUT:
                    case StatusCode.STATUS_UNKNOWN:
                        ResultInfo ri = new ResultInfo();
                        ri.statusCode = (StatusCode)result.statusCode;
                        ri.msgID = (MessageID)result.msgID;
                        ri.data1 = result.extra1;
                        ri.data2 = result.extra2;
                        ri.data3 = new String(result.extra3).Trim('\0');
                        resultQueue.Enqueue(ri);
                        break;
                    default:
                        break;
                }
            }
        }

        private Thread mMsgProcessThread = null;
        /// <summary>
        /// Loop condition for updateMsg; startMsgThread sets it and stopMsgThread clears it.
        /// </summary>
        private bool isRunning = false;

        /// <summary>
        /// While isRunning holds, takes one reply at a time and posts a closure to the UI
        /// dispatcher at Background priority, so all UI changes run on the UI thread. Each closure
        /// checks the message ID in turn and returns after the first match.
        /// </summary>
        public void updateMsg()
        {
            while (isRunning)
            {
                if (resultQueue.Count == 0)
                {
                    continue;
                }

                ResultInfo ri;
                lock (mLock)
                {
                    ri = resultQueue.Dequeue();
                }

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        new System.Action(() =>
                        {
                            // Any status other than success becomes "FAIL: " plus the message name
                            // (unless UNKNOWN) and data3, joined by " - "; BATTERY_STATUS with
                            // data3 "busy" gives "FAIL: BATTERY_STATUS - busy". The buttons are
                            // re-enabled afterwards.
                            if (ri.statusCode != StatusCode.STATUS_SUCCESS)
                            {
                                string msg = "";
                                if (ri.msgID != MessageID.UNKNOWN)
                                {
                                    msg += ri.msgID.ToString();
                                }

                                if (ri.data3.Length != 0)
                                {
                                    msg += (msg.Length != 0 ? " - " : "") + ri.data3;
                                }
                                MessageAreaManager.Inst.SendMessage(1,
                                    "FAIL: " + msg);

                                setUiBtnEnableStatus(true);
                                return;
                            }

                            // data1 holds the device type. An on-head type switches the page to a
                            // single battery level. Buttons are not re-enabled here; the
                            // TWS_STATUS reply that Initialize also requests does that.
                            if (ri.msgID == MessageID.DEVICE_TYPE)
                            {
                                GardavexDeviceType type = (GardavexDeviceType)(int)ri.data1;
                                if (type == GardavexDeviceType.lEFT_ON_HEAD)
                                {
                                    LeftChannelLabel = "Level";
                                    IsEarbudsDevice = false;
                                }
                                else
                                {
                                    LeftChannelLabel = "LEFT CHANNEL";
                                    IsEarbudsDevice = true;
                                }
                                DeviceType = type.ToString();

                                _isInitialized = true;
                                MessageAreaManager.Inst.SendMessage(1,
                                    "SUCCESS: " + ri.msgID.ToString());
                                return;
                            }

                            // The partner is the opposite side of the agent. RIGHT gives Agent
                            // "RIGHT" and Partner "LEFT", and any other value is treated as left.
                            if (ri.msgID == MessageID.AGENT_CHANNEL)
                            {
                                GardavexAudioChannel channel = (GardavexAudioChannel)(int)ri.data1;
                                _isAgentRight = channel == GardavexAudioChannel.RIGHT;

                                AgentChannel = _isAgentRight ? "RIGHT" : "LEFT";
                                PartnerChannel = !_isAgentRight ? "RIGHT" : "LEFT";
                                MessageAreaManager.Inst.SendMessage(1,
                                    "SUCCESS: " + ri.msgID.ToString());
                                return;
                            }

                            // Initialize requests TWS_STATUS last, so this reply carries the
                            // "INITIALIZED" message while _isInitializing is set.
                            if (ri.msgID == MessageID.TWS_STATUS)
                            {
                                GardavexConnectionStatus status = (GardavexConnectionStatus)(int)ri.data1;
                                _isPartnerExisit = status == GardavexConnectionStatus.CONNECTED;
                                if (_isPartnerExisit)
                                {
                                    TwsConnectionStatus = "CONNECTED";
                                }
                                else
                                {
                                    TwsConnectionStatus = "DISCONNECTED";
                                }

                                if(_isInitializing)
                                {
                                    MessageAreaManager.Inst.SendMessage(1,
                                        "SUCCESS: INITIALIZED");
                                    _isInitializing = false;
                                }
                                else
                                {                                   
                                    MessageAreaManager.Inst.SendMessage(1,
                                        "SUCCESS: " + ri.msgID.ToString());                                    
                                }

                                // _isInitialized is set before setUiBtnEnableStatus is called,
                                // because the action it posts reads the flag when it runs.
                                _isInitialized = true;

                                setUiBtnEnableStatus(true);
                                return;
                            }

                            // data1 is the left level and data2 the right level.
                            if (ri.msgID == MessageID.BATTERY_STATUS)
                            {
                                int left = (int)ri.data1;
                                int right = (int)ri.data2;

                                // An on-head device shows only data1, under the "Level" label.
                                if (!IsEarbudsDevice)
                                {
                                    LeftLevel = left.ToString();
                                }
                                else
                                {
                                    // Agent on the right: Left level = "NA" without partner, Right = value
                                    // Agent on the left: Left level = value, Right = "NA" without partner
                                    if (_isAgentRight)
                                    {
                                        // Example: agent on the right, no partner, data1 80 and
                                        // data2 65 give Left "NA" and Right "65".
                                        LeftLevel = _isPartnerExisit ? left.ToString() : "NA";
                                        RightLevel = right.ToString();
                                    }
                                    else
                                    {
                                        LeftLevel = left.ToString();
                                        RightLevel = _isPartnerExisit ? right.ToString() : "NA";
                                    }
                                }
                                

                                MessageAreaManager.Inst.SendMessage(1,
                                    "SUCCESS: " + ri.msgID.ToString());

                                setUiBtnEnableStatus(true);
                                return;
                            }
                            if (ri.msgID == MessageID.SIDETONE_LEVEL)
                            {
                                // A level outside -40 to 24 is reported and leaves the label, the
                                // slider and IsSidetoneLevelInitialized unchanged; 30, for
                                // example, gives "FAIL: value of sidetone level is invalid: 30
                                // (valid: -40~24)".
                                short level = (short)ri.data1;
                                if (!(level >= -40 && level <= 24))
                                {
                                    MessageAreaManager.Inst.SendMessage(1,
                                        "FAIL: value of sidetone level is invalid: " + level.ToString() + " (valid: -40~24)");
                                }
                                else
                                {
                                    // This posts a second dispatcher action, so the label and
                                    // slider change after this closure has returned.
                                    updateSidetoneLevelUi(level);
                                    IsSidetoneLevelInitialized = true;
                                    MessageAreaManager.Inst.SendMessage(1,
                                        "SUCCESS: " + ri.msgID.ToString());
                                }
                                setUiBtnEnableStatus(true);
                                return;
                            }
                            if (ri.msgID == MessageID.ANC_SETTING)
                            {
                                // data1 is the filter number, which must be 0 to 7 for the button
                                // lookup, and data2 is the gain. The gain goes to the slider of
                                // the filter's kind, and ANC Off sets neither. For example, data1
                                // 5 (Pass Through 2) and data2 3 set the pass-through slider to 3
                                // and the label to "Realtime Pass Through Gain: 3".
                                int gain = (int)ri.data2;
                                // _ancFilterIndex is set before the radio button is checked, so
                                // RadioButton_Checked sends nothing back to the device.
                                _ancFilterIndex = (int)ri.data1;
                                ancFilterButtons()[_ancFilterIndex].IsChecked = true;
                                if (isAncFilter(_ancFilterIndex))
                                {
                                    sliderAncGain.Value = gain;
                                    AncGainString = "Realtime ANC Gain: " + gain;
                                }
                                else if (_ancFilterIndex != 0)
                                {
                                    sliderPassThruGain.Value = gain;
                                    PassThruGainString = "Realtime Pass Through Gain: " + gain;
                                }
                                IsAncInitialized = true;
                                MessageAreaManager.Inst.SendMessage(1,
                                    "SUCCESS: " + ri.msgID.ToString());
                                setUiBtnEnableStatus(true);
                                return;
                            }
                            // The values are not in the reply itself:
                            // LibControl.GetDeviceInfoString fills agent and partner structures,
                            // and each field is shown as "agent, partner", or as the agent value
                            // alone when the partner text is empty.
                            if (ri.msgID == MessageID.DEVICE_INFO)
                            {
                                LibControl.DeviceInformation agentInfo;
                                LibControl.DeviceInformation partnerInfo;

                                LibControl.GetDeviceInfoString(out agentInfo, out partnerInfo);

                                FwVersion = agentAndPartner(agentInfo.firmwareVer, partnerInfo.firmwareVer);
                                Vid = agentAndPartner(agentInfo.deviceVid, partnerInfo.deviceVid);
                                Pid = agentAndPartner(agentInfo.devicePid, partnerInfo.devicePid);
                                Mid = agentAndPartner(agentInfo.deviceMid, partnerInfo.deviceMid);
                                DeviceMac = agentAndPartner(agentInfo.deviceMAC, partnerInfo.deviceMAC);
                                DeviceName = agentAndPartner(agentInfo.deviceName, partnerInfo.deviceName);
                                DeviceUid = agentAndPartner(agentInfo.deviceUid, partnerInfo.deviceUid);
                            }
                        }));
            }
        }

        /// <summary>
        /// Reads 64 bytes at most from each side; agent "1.2" and partner "1.3" give "1.2, 1.3",
        /// and an empty partner gives "1.2".
        /// </summary>
        private string agentAndPartner(byte[] agent, byte[] partner)
        {
            string partnerText = byteArrToString(partner, 64);
            return byteArrToString(agent, 64) + (partnerText != "" ? ", " + partnerText : "");
        }

        /// <summary>
        /// Decodes UTF-8 up to the first zero byte, or up to size bytes when none comes earlier; a
        /// zero at index 0 gives "". For example, 0x41, 0x42, 0 gives "AB". When no zero byte
        /// appears, arr must hold at least size bytes.
        /// </summary>
        private string byteArrToString(byte[] arr, int size)
        {
            string deviceInfo = "";
            int nullIdx = Array.IndexOf(arr, (byte)0);

            if (nullIdx == -1 || nullIdx >= size)
            {
                deviceInfo = System.Text.Encoding.UTF8.GetString(arr, 0, size);
            }
            else if (0 < nullIdx && nullIdx < size)
            {
                deviceInfo = System.Text.Encoding.UTF8.GetString(arr, 0, nullIdx);
            }
            return deviceInfo;
        }

        /// <summary>
        /// Posts to the dispatcher so the label and slider always change on the UI thread,
        /// whichever thread calls this.
        /// </summary>
        private void updateSidetoneLevelUi(short level)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                          new System.Action(() =>
                          {
                              SidetoneLevelString = "Sidetone Level: " + level;
                              sliderSidetoneLevel.Value = level;
                          }));
        }


        #endregion

        /// <summary>
        /// Posts the update, so _isInitialized, IsAncInitialized and _ancFilterIndex are read when
        /// the action runs, not when it is queued. Initialize follows enable, the request buttons
        /// also need _isInitialized, and Save also needs IsAncInitialized. Filter 0 clears both
        /// filter flags, 1, 2, 3 and 7 mark ANC, and 4, 5 and 6 mark pass-through.
        /// </summary>
        private void setUiBtnEnableStatus(bool enable)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                           new System.Action(() =>
                           {
                               btnInitialize.IsEnabled = enable;
                               btnIsTwsConnected.IsEnabled = enable && _isInitialized;
                               btnGetDeviceInfo.IsEnabled = enable && _isInitialized;
                               btnGetBatteryInfo.IsEnabled = enable && _isInitialized;
                               btnGetAncSetting.IsEnabled = enable && _isInitialized;
                               btnSaveAncSetting.IsEnabled = IsAncInitialized ? enable : false;

                               if (_ancFilterIndex == 0)
                               {
                                   IsAncFilter = false;
                                   IsPassthruFilter = false;
                               }
                               else if (isAncFilter(_ancFilterIndex))
                               {
                                   IsAncFilter = true;
                                   IsPassthruFilter = false;
                               }
                               else
                               {
                                   IsAncFilter = false;
                                   IsPassthruFilter = true;
                               }

                               btnGetSidetoneLevel.IsEnabled = enable && _isInitialized;
                           }));
        }

        /// <summary>
        /// _isInitializing is set before the three requests, so the TWS_STATUS reply they produce
        /// reports "INITIALIZED"; the replies arrive later through updateResult.
        /// </summary>
        private void btnInitialize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _isInitializing = true;
            LibControl.GetAgentChannel();
            LibControl.GetDeviceType();
            LibControl.GetTwsConnectStatus();
           
        }

        private void btnIsTwsConnected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LibControl.GetTwsConnectStatus();
        }

        private void btnGetDeviceInfo_Click(object sender, RoutedEventArgs e)
        {
            LibControl.GetDeviceInfo();
        }

        private void btnGetBatteryInfo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LibControl.GetBatteryInfo();
        }

        /// <summary>
        /// Indexed by filter number: ANC Off 0, ANC 1/2/3 1/2/3, Pass Through 1/2/3 4/5/6, ANC 4 7.
        /// </summary>
        private RadioButton[] ancFilterButtons()
        {
            // A new array is built on each call. Its order must match the device's filter numbers,
            // because an index here is sent as the filter and a filter from a reply is used as an
            // index.
            return new RadioButton[] { rdbAncOff, rdbAnc1, rdbAnc2, rdbAnc3, rdbPassthru1, rdbPassthru2, rdbPassthru3, rdbAnc4 };
        }

        /// <summary>
        /// Filters 1, 2, 3 and 7 are ANC and 4, 5 and 6 are pass-through; callers handle 0 (ANC
        /// Off) on their own.
        /// </summary>
        private static bool isAncFilter(int filter)
        {
            return filter == 1 || filter == 2 || filter == 3 || filter == 7;
        }

        /// <summary>
        /// The gain on the slider of the filter's kind; ANC Off has none.
        /// </summary>
        private int ancGainOf(int filter)
        {
            // Filter 7 reads sliderAncGain and filter 4 reads sliderPassThruGain; the int cast
            // drops the fraction, so 3.8 becomes 3.
            if (filter == 0)
            {
                return 0;
            }
            return (int)(isAncFilter(filter) ? sliderAncGain.Value : sliderPassThruGain.Value);
        }

        private void btnGetAncSetting_Click(object sender, RoutedEventArgs e)
        {
            LibControl.GetAncSetting();
        }

        private void btnSaveAncSetting_Click(object sender, RoutedEventArgs e)
        {
            // Sends the current filter with the gain of its kind, or 0 for ANC Off, and passes
            // true as the third argument, whereas the slider and radio handlers pass false.
            LibControl.SetAncSetting(_ancFilterIndex, ancGainOf(_ancFilterIndex), true);
        }

        private void btnGetSidetoneLevel_Click(object sender, RoutedEventArgs e)
        {
            LibControl.GetSidetoneLevel();
        }
        private void sliderAncGain_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Sends the value once the mouse releases the slider, not on every step, together with
            // the current _ancFilterIndex.
            LibControl.SetAncSetting(_ancFilterIndex, (int)sliderAncGain.Value, false);
        }

        private void sliderPassThruGain_LostMouseCapture(object sender, MouseEventArgs e)
        {
            LibControl.SetAncSetting(_ancFilterIndex, (int)sliderPassThruGain.Value, false);
        }

        /// <summary>
        /// Only a filter other than the current one is sent: the ANC_SETTING reply and the reset
        /// set _ancFilterIndex before they check a button.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // IndexOf returns -1 for a sender that is not one of the filter buttons.
            // _ancFilterIndex is left unchanged here and follows the device only through
            // ANC_SETTING replies and the reset.
            int filter = Array.IndexOf(ancFilterButtons(), sender);
            if (filter < 0 || filter == _ancFilterIndex)
            {
                return;
            }
            LibControl.SetAncSetting(filter, ancGainOf(filter), false);
        }

        private void sliderSidetoneLevel_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // The cast to short drops the fraction, so a slider value of 12.7 is sent as 12.
            LibControl.SetSidetoneLevel((short)sliderSidetoneLevel.Value);
        }
    }
}
