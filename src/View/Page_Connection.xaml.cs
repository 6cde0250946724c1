using System.Windows;
using System.Windows.Controls;
using BelneDor.Utility;

namespace BelneDor.View
{
    public partial class Page_Connection : UserControl, IUiCallback
    {
        private MainWindow root = MainWindow.Current;

        /// <summary>
        /// Closing the window disconnects, so the device is closed and Page_MMI's worker stops.
        /// </summary>
        public Page_Connection()
        {
            InitializeComponent();
            root.RegisterCloseConnectionCallback(new MainWindow.CloseConnectionCallbackAction(disconnect));
        }

        /// <summary>
        /// initialize answers by its return value, so this page takes no API results.
        /// </summary>
        public void registerUiResultCallback()
        {
        }

        public void unregisterUiResultCallback()
        {
        }

        /// <summary>
        /// Tries each known device in turn and keeps the first that opens. CONNECTED enables the
        /// other pages; DEFAULT resets Page_MMI and restarts its worker.
        /// </summary>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            for (Globals.DeviceIndex index = Globals.DeviceIndex.RAPTORX; index < Globals.DeviceIndex.END; index++)
            {
                ushort vid = index == Globals.DeviceIndex.RAPTORX ? Properties.RaptorX.Default.vid : Properties.RaptorP.Default.vid;
                ushort pid = index == Globals.DeviceIndex.RAPTORX ? Properties.RaptorX.Default.pid : Properties.RaptorP.Default.pid;
                if ((StatusCode)LibControl.initialize(vid, pid) == StatusCode.STATUS_SUCCESS)
                {
                    Globals.gCurrentDeviceIndex = index;
                    MessageAreaManager.Inst.SendMessage(1, "SUCCESS: CONNECTED " + index.ToString());
                    root.NotifyAllUi(MainWindow.SituationType.CONNECTED);
                    root.NotifyAllUi(MainWindow.SituationType.DEFAULT);
                    return;
                }
            }
            MessageAreaManager.Inst.SendMessage(1, "FAIL: no device found");
        }

        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            disconnect();
        }

        private void disconnect()
        {
            LibControl.close();
            root.NotifyAllUi(MainWindow.SituationType.DISCONNECTED);
            MessageAreaManager.Inst.SendMessage(1, "SUCCESS: DISCONNECTED");
        }
    }
}
