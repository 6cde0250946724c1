/*
 * Main window: it records itself as the shared instance, prepares the firmware extraction path and
 * builds a navigation tree whose items load pages by class name. Pages are created once by
 * reflection, cached and swapped into the right-hand area. Each switch unregisters the result
 * callbacks of every other cached page and registers the shown page's callback. Pages also
 * register tagged UI callbacks, which NotifyAllUi calls on connection changes while it enables or
 * disables each tree item except CONNECTION. Closing asks for confirmation while Globals.gExitSafe
 * is false; otherwise it runs the registered close-connection callback.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO.Compression;
using System;
using System.Windows.Markup;
using System.IO.Pipes;
using System.Threading;
using BelneDor.Properties;
using BelneDor.View;

namespace BelneDor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Resolved from the working directory, not the executable location, so it changes with how
        /// the program is launched. Null when the working directory has no folder two levels up.
        /// </summary>
        public string parentPath = System.IO.Directory.GetParent(System.IO.Directory.GetCurrentDirectory())?.Parent?.FullName;
        /// <summary>
        /// Assigned in the constructor before InitPages, so the first page, which is built during
        /// InitPages, can already reach this window through it.
        /// </summary>
        public static MainWindow Current;

        private readonly Dictionary<string, string> mPageDic = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by class name; a page is built on its first showing and the same instance is
        /// reused afterwards, so its state survives switching away.
        /// </summary>
        private readonly Dictionary<string, object> mPageInstanceDic = new Dictionary<string, object>();

        public MainWindow()
        {
            Globals.gDeviceType = AirohaDeviceType.DONGLE;

            InitializeComponent();
            this.Menu_Help_About.Header = "_About " + Properties.Settings.Default.name;
            Current = this;
            Globals.gCurrentDeviceIndex = Globals.DeviceIndex.RAPTORX;
            // Runs before InitPages so gExtractedPath is already set when any page is constructed.
            SetExtractedFilePath();
            InitPages();

            Closing += Window_Closing;
            Closed += Window_Closed;

        }


        private void SetExtractedFilePath()
        {
            // Builds a fixed application folder under the roaming ApplicationData folder and
            // creates it when it is missing.
            string path = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\LucidSound\";
            if(!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            // _firmware is appended to the folder path and so names an entry inside it; that entry
            // is not created here, and the release-notes lookup treats it as a folder.
            Globals.gExtractedPath = path + @"_firmware";
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A Yes answer lets the window close without running the close-connection callback;
            // only the safe path runs it.
            if (Globals.gExitSafe == false)
            {
                MessageBoxResult result = MessageBox.Show("Are you sure you want to exit before the device has fininshed updating?", Properties.Settings.Default.name + " Exit", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                _close_connection_callback();
            }

        }

        private void Window_Closed(object sender, EventArgs e)
        {
            CloseWindowSafe(this);
        }
        /// <summary>
        /// w is typed Window, so this runs Window.Close and not the MainWindow.Close that hides it
        /// below; the empty catch discards any exception from closing.
        /// </summary>
        void CloseWindowSafe(Window w)
        {
            try
            {
                if (w.Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
                    w.Close();
                else
                    // It's not on the same thread, so we need to Invoke
                    w.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(w.Close));
            }
            catch (Exception)
            {
            }
        }

        public string WindowTitle
        {
            get { return Properties.Settings.Default.manufacturer + " " + Properties.Settings.Default.name; }
        }

        private void InitPages()
        {
            mPageDic.Add("CONNECTION", "BelneDor.View.Page_Connection");
            mPageDic.Add("MMI", "BelneDor.View.Page_MMI");

            foreach (KeyValuePair<string, string> keyValuePair in mPageDic)
            {
                TreeViewItem tree_view_item = new TreeViewItem();
                tree_view_item.Header = keyValuePair.Key;
                // Selecting an item shows its page; the connection page is shown first, below.
                tree_view_item.Selected += Tree_view_item_Selected(tree_view_item, keyValuePair.Value);
                PageTree.Items.Add(tree_view_item);

                // Every page other than CONNECTION starts disabled unless its label is DFU STRESS
                // TEST; with the two labels above, MMI compares false and stays disabled until
                // NotifyAllUi(CONNECTED).
                if (keyValuePair.Key != "CONNECTION")
                {
                    tree_view_item.IsEnabled = (keyValuePair.Key == "DFU STRESS TEST");
                }
            }

            SetRightPage("BelneDor.View.Page_Connection");
        }

        private RoutedEventHandler Tree_view_item_Selected(TreeViewItem tree_view_item, string page_class_name)
        {
            return new RoutedEventHandler((object sender, RoutedEventArgs e) =>
            {
                // Selected is a routed event that bubbles, so events whose source is a different
                // item are ignored.
                if (e.OriginalSource != tree_view_item) return;

                // A failed lookup or construction, such as an unknown class name, is shown in a
                // message box with its stack trace instead of propagating.
                try
                {
                    SetRightPage(page_class_name);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + ex.StackTrace);
                }
            });
        }

        public void SetRightPage(string page_class_name)
        {
            // Cleared first, so if creating a new page throws, the area stays empty instead of
            // showing the previous page.
            LayoutRight.Content = null;

            if (!mPageInstanceDic.ContainsKey(page_class_name))
            {
                object o = CreatePageInstance(page_class_name);
                LayoutRight.Content = o;
                mPageInstanceDic[page_class_name] = o;
            }
            else
            {
                LayoutRight.Content = mPageInstanceDic[page_class_name];
            }

            // Example: switching from CONNECTION to MMI builds MMI, shows it, unregisters the
            // CONNECTION page's result callback and then registers MMI's. Every cached page is
            // cast to IUiCallback, so each page class must implement it or the call throws.
            foreach (KeyValuePair<string, object> pair in mPageInstanceDic)
            {
                if (pair.Key == page_class_name)
                {
                    continue;
                }
                (pair.Value as IUiCallback).unregisterUiResultCallback();
            }
            (mPageInstanceDic[page_class_name] as IUiCallback).registerUiResultCallback();
        }

        private object CreatePageInstance(string page_class_name)
        {
            if (page_class_name == null) return null;
            // Without an assembly name, Type.GetType searches only the calling assembly and the
            // core library, so page classes must live in this assembly; Activator.CreateInstance
            // also needs a public parameterless constructor.
            Type type = Type.GetType(page_class_name);
            if (type == null) throw new Exception(string.Format("Class name \"{0}\" is not a Type", page_class_name));
            if (!typeof(UserControl).IsAssignableFrom(type)) throw new Exception(string.Format("Class \"{0}\" is not a UserControl", page_class_name));
            return Activator.CreateInstance(type);
        }

        public delegate void UpdateUiCallback(SituationType type);
        public Dictionary<string, UpdateUiCallback> updateUiCallbackDic = new Dictionary<string, UpdateUiCallback>();
        /// <summary>
        /// Uses indexer assignment, so registering an existing TAG replaces its earlier callback
        /// instead of adding a second one.
        /// </summary>
        public void RegisterUpdateUiCallback(string TAG, UpdateUiCallback action)
        {
         updateUiCallbackDic[TAG] = action;
        }

        private void SetPagesStatus(bool enable)
        {
            foreach (TreeViewItem tree_view_item in PageTree.Items)
            {
                if ((string)tree_view_item.Header != "CONNECTION")
                {
                    tree_view_item.IsEnabled = enable;
                }
            }
        }

        public enum SituationType
        {
            CONNECTED,
            DISCONNECTED,
            DEFAULT,
        }
        /// <summary>
        /// CONNECTED enables and DISCONNECTED disables every tree item but CONNECTION, while
        /// DEFAULT leaves them alone; every registered callback then receives the type. The tree
        /// items must be touched on the UI thread, and adding a new tag from inside a callback
        /// makes the enumeration throw.
        /// </summary>
        public void NotifyAllUi(SituationType type)
        {

            if(type == SituationType.CONNECTED)
            {
                SetPagesStatus(true);
            } else if(type ==SituationType.DISCONNECTED) {
                SetPagesStatus(false);
            }

            foreach(UpdateUiCallback action in updateUiCallbackDic.Values) {
                action(type);
            }

        }


        private void SetPagesStatusForStressTest(bool enable)
        {
        }

        /// <summary>
        /// Unlike NotifyAllUi, CONNECTED leaves the tree items as they are; DISCONNECTED still
        /// disables them, and every callback is called as usual.
        /// </summary>
        public void NotifyAllUiForStressTest(SituationType type)
        {

            if (type == SituationType.CONNECTED)
            {
                SetPagesStatusForStressTest(false);
            }
            else if (type == SituationType.DISCONNECTED)
            {
                SetPagesStatus(false);
            }

            foreach (UpdateUiCallback action in updateUiCallbackDic.Values)
            {
                action(type);
            }

        }


        public delegate void CloseConnectionCallbackAction();
        /// <summary>
        /// A single slot, so each registration replaces the previous action.
        /// </summary>
        CloseConnectionCallbackAction _close_connection_callback;
        public void RegisterCloseConnectionCallback(CloseConnectionCallbackAction action)
        {
            _close_connection_callback = action;
        }

        public void SetPagesStatusByHeader(string header, bool enable)
        {
        }

        /// <summary>
        /// Hides Window.Close: calling Close on a MainWindow reference only runs the
        /// close-connection callback, when one is set, and the window stays open.
        /// </summary>
        public void Close()
        {
            if (_close_connection_callback != null)
                _close_connection_callback();
        }

        private void Help_About_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(Properties.Settings.Default.manufacturer + " " + Properties.Settings.Default.name + System.Environment.NewLine + "Revision " +
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() + System.Environment.NewLine + "Copyright " + Properties.Settings.Default.copyright + System.Environment.NewLine + "All rights reserved" +
                System.Environment.NewLine + System.Environment.NewLine + Properties.Settings.Default.website, "About " + Properties.Settings.Default.name, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void File_Exit_Click(object sender, RoutedEventArgs e)
        {
            // base.Close really closes the window, so Window_Closing still gets to ask for
            // confirmation.
            base.Close();
        }

        private void File_View_Release_Notes_Click(object sender, RoutedEventArgs e)
        {
            string release_notes_path = "";

            // The device index picks which settings class supplies the notes file name, which is
            // looked up inside gExtractedPath. For END neither branch matches, so the path stays
            // empty, File.Exists returns false and the message is shown.
            if(Globals.gCurrentDeviceIndex == Globals.DeviceIndex.RAPTORX)
            {
                release_notes_path = Globals.gExtractedPath + "\\" + BelneDor.Properties.RaptorX.Default.releaseNotes;
            }
            else if(Globals.gCurrentDeviceIndex == Globals.DeviceIndex.RAPTORP)
            {
                release_notes_path = Globals.gExtractedPath + "\\" + BelneDor.Properties.RaptorP.Default.releaseNotes;
            }

            if (System.IO.File.Exists(release_notes_path))
            {
                System.Diagnostics.Process.Start(release_notes_path);
            }
            else
            {
                MessageBox.Show("I'm not able to find the release notes for this device.", Properties.Settings.Default.manufacturer + " " + Properties.Settings.Default.name + " information", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
