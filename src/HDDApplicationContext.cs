/*
 * Runs a tray icon that mirrors physical disk activity, flashing a busy icon and chosen keyboard
 * lock lights whenever Windows reports disk traffic. The constructor builds the icon and its
 * context menu, restores from the registry which of NumLock, CapsLock and ScrollLock act as
 * indicators, then starts a background thread that polls WMI disk counters. That thread and the
 * menu handlers both drive the lights through ToggleLight, which takes a lock on this context and
 * picks lights by the check marks on the menu items. Each change of a check mark is written back
 * to the registry as a bit mask and shown in the icon's tooltip. On application exit the thread is
 * stopped, the lights are turned off and the icon is removed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Resources;
using System.Drawing;
using System.Management; // for thread disk performance
using System.Threading;
using Microsoft.Win32; // registry

namespace HddActivity
{
    class HDDApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Per-user key holding the "LEDs" DWORD, a bit mask where 1 is NumLock, 2 CapsLock and 4
        /// ScrollLock, read by RegistryLoad and written by RegistrySave.
        /// </summary>
        private const string regkeyName = @"HKEY_CURRENT_USER\Software\MelleTix\HDDActivity";

        private NotifyIcon hddTrayIcon;
        private Icon busyIcon;
        private Icon idleIcon;
        private ContextMenuStrip TrayIconContextMenu;
        private ToolStripMenuItem CloseMenuItem;
        private Thread hddActivityThread;

        private AboutForm aboutForm;

        [Flags]
        public enum Locks : ushort
        {
            None = 0,
            ScrollLockOn = 1,
            NumLockOn = 2,
            CapsLockOn = 4
        }
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true)]
        internal static extern short GetKeyState(int virtualKeyCode);
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true)]
        public static extern void keybd_event(byte vk, byte scan, int flags, int extrainfo);

        /// <summary>
        /// Supplies the localized tooltip, balloon, menu and dialog texts; the three lock menu
        /// labels are not taken from here, because other methods match them by their literal text.
        /// </summary>
        ResourceManager rm = new ResourceManager("HDDActivity.Properties.Strings", Assembly.GetExecutingAssembly());

        /// <summary>
        /// The menu must exist before setUpThread, because ToggleLight walks the menu items.
        /// RegistryLoad runs inside the menu setup, so the saved check marks are in place before
        /// the polling thread first reads them.
        /// </summary>
        public HDDApplicationContext()
        {
            Application.ApplicationExit += new EventHandler(OnApplicationExit);
            InitializeComponent();
            hddTrayIcon.Visible = true;
            setUpThread();
        }

        private void InitializeComponent()
        {
            setUpTrayIcon();
            setUpTrayIconMenu();
        }
        
        private void setUpTrayIcon()
        {
            hddTrayIcon = new NotifyIcon();
            busyIcon = Properties.Resources.Busy;
            idleIcon = Properties.Resources.Idle;
            hddTrayIcon.Icon = idleIcon;
        }

        private void setUpTrayIconMenu()
        {
            hddTrayIcon.BalloonTipIcon = ToolTipIcon.Info;
            hddTrayIcon.BalloonTipText = rm.GetString("TrayBalloonText");
            hddTrayIcon.BalloonTipTitle = rm.GetString("ProgramTitle");
            hddTrayIcon.Text = rm.GetString("TrayInfo") + "\n" + rm.GetString("ShowHDAccess");
            hddTrayIcon.DoubleClick += new System.EventHandler(this.hddTrayIcon_DoubleClick);

            this.TrayIconContextMenu = new System.Windows.Forms.ContextMenuStrip();
            this.CloseMenuItem = new System.Windows.Forms.ToolStripMenuItem();

            this.TrayIconContextMenu.SuspendLayout();

            //
            // TrayIconContextMenu
            //
            this.TrayIconContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CloseMenuItem});
            this.TrayIconContextMenu.Name = "TrayIconContextMenu";
            this.TrayIconContextMenu.Size = new System.Drawing.Size(153, 70);
            //
            // CloseMenuItem
            //
            this.CloseMenuItem.Name = "CloseMenuItem";
            this.CloseMenuItem.Size = new System.Drawing.Size(152, 22);
            this.CloseMenuItem.Text = "Close the tray icon program";
            this.CloseMenuItem.Click += new System.EventHandler(this.CloseMenuItem_Click);

            this.TrayIconContextMenu.ResumeLayout(false);

            // This is the menu attached to the icon below; its items are About, a separator, the
            // three lock toggles, a separator and Exit.
            ContextMenu cm = new ContextMenu();
            // about
            MenuItem miAbout = new MenuItem(rm.GetString("About"));
            miAbout.Click += new EventHandler(showAboutItem_Click);
            cm.MenuItems.Add(miAbout);
            // separator
            MenuItem miSeparator1 = new MenuItem("-");
            cm.MenuItems.Add(miSeparator1);
            // menu items
            MenuItem miNumLock = new MenuItem("NumLock");
            miNumLock.Checked = false;
            miNumLock.Click += new EventHandler(ledItem_Click);
            cm.MenuItems.Add(miNumLock);
            MenuItem miCapsLock = new MenuItem("CapsLock");
            miCapsLock.Checked = false;
            miCapsLock.Click += new EventHandler(ledItem_Click);
            cm.MenuItems.Add(miCapsLock);
            MenuItem miScrollLock = new MenuItem("ScrollLock");
            miScrollLock.Checked = false;
            miScrollLock.Click += new EventHandler(ledItem_Click);
            cm.MenuItems.Add(miScrollLock);
            // separator
            MenuItem miSeparator = new MenuItem("-");
            cm.MenuItems.Add(miSeparator);
            // exit
            MenuItem miExitItem = new MenuItem(rm.GetString("Exit"));
            miExitItem.Click += new EventHandler(CloseMenuItem_Click);
            cm.MenuItems.Add(miExitItem);

            hddTrayIcon.ContextMenu = cm;

            // Loading comes last so the check marks land on items that now exist, and setTrayInfo
            // replaces the tooltip text set at the top of this method.
            RegistryLoad();
        }

        private void RegistrySave()
        {
            // Each checked lock adds its bit; with NumLock and ScrollLock checked the sum is 1 + 4
            // = 5, which is stored and passed to setTrayInfo.
            int LEDs = 0;
            foreach (MenuItem mi in hddTrayIcon.ContextMenu.MenuItems)
            {
                if (mi.Text == "NumLock" && mi.Checked)
                    LEDs += 1;
                if (mi.Text == "CapsLock" && mi.Checked)
                    LEDs += 2;
                if (mi.Text == "ScrollLock" && mi.Checked)
                    LEDs += 4;
            }
            Registry.SetValue(regkeyName, "LEDs", LEDs, RegistryValueKind.DWord);
            setTrayInfo(LEDs);
        }

        private void RegistryLoad()
        {
            int LEDs = 0;
            // If only the value is missing, GetValue returns the default 1, so NumLock alone is
            // checked. If the key itself is missing it returns null, the cast throws, and the
            // catch leaves LEDs at 0 with nothing checked.
            try
            {
                LEDs = (int)Registry.GetValue(regkeyName, "LEDs", 1);
            }
            catch (Exception) { }
            foreach (MenuItem mi in hddTrayIcon.ContextMenu.MenuItems)
            {
                if (mi.Text == "NumLock" && (LEDs & 1) > 0)
                    mi.Checked = true;
                if (mi.Text == "CapsLock" && (LEDs & 2) > 0)
                    mi.Checked = true;
                if (mi.Text == "ScrollLock" && (LEDs & 4) > 0)
                    mi.Checked = true;
            }
            setTrayInfo(LEDs);
        }

        private void setTrayInfo(int _LEDs)
        {
            string info = rm.GetString("TrayInfo");
            // With no lights chosen the tooltip is just the TrayInfo text. For a mask of 5 it
            // becomes the ShowHDAccess text, a line break, then " Num Scroll".
            if (_LEDs > 0)
            {
                info = rm.GetString("ShowHDAccess") + "\n";
                if ((_LEDs & 1) > 0)
                    info += " Num";
                if ((_LEDs & 2) > 0)
                    info += " Caps";
                if ((_LEDs & 4) > 0)
                    info += " Scroll";
            }
            hddTrayIcon.Text = info;
        }

        private void setUpThread()
        {
            // Any chosen lock that is on at start is switched off first, so every flash starts
            // from a dark light.
            ToggleLight(false);

            hddActivityThread = new Thread(hddThreadActivity);
            hddActivityThread.Start();
        }

        #region Show forms
        private void ShowAboutForm()
        {
            // Only one About window exists at a time; a second click brings it to the front, and
            // the Closed handler clears the field so the next click opens a new one.
            if (aboutForm == null)
            {
                aboutForm = new AboutForm();
                aboutForm.Closed += new EventHandler(aboutForm_Closed);
                aboutForm.Show();
            }
            else
                aboutForm.Activate();
            return;
        }
        #endregion

        #region Event Handlers

        //** the about
        private void showAboutItem_Click(object sender, EventArgs e)
        {
            ShowAboutForm();
        }

        private void aboutForm_Closed(object sender, EventArgs e)
        {
            aboutForm = null;
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            // Stop thread.
            hddActivityThread.Abort();

            // The thread is aborted before this call so it cannot light a key again after the
            // lights are turned off.
            ToggleLight(false);

            // Change visibility to false and release all associated resources.
            hddTrayIcon.Visible = false;
            hddTrayIcon.Dispose();
        }

        private void hddTrayIcon_DoubleClick(object sender, EventArgs e)
        {
            // The argument is the balloon timeout in milliseconds.
            hddTrayIcon.ShowBalloonTip(10000);
        }

        /// <summary>
        /// Serves the Exit menu item. Application.Exit raises ApplicationExit, which runs
        /// OnApplicationExit.
        /// </summary>
        private void CloseMenuItem_Click(object sender, EventArgs e)
        {
            // Ask Exit
            if (MessageBox.Show(rm.GetString("AskExit"), rm.GetString("ProgramTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                Application.Exit();
        }

        private void ledItem_Click(object sender, EventArgs e)
        {
            // Only the three lock items are wired to this handler, so the sender is always one of
            // them.
            MenuItem ledItem = (MenuItem)sender;

            // Lights are switched off before the check mark changes, so a light being unchecked is
            // not left on, since unchecked items are skipped here. The lock is the one ToggleLight
            // takes, so the polling thread can't turn the light on in between.
            lock (this)
            {
                ToggleLight(false);
                ledItem.Checked = !ledItem.Checked;
            }

            // Saving after the flip stores the new mask and refreshes the tooltip.
            RegistrySave();
        }

        private void ToggleLight(bool turnOn)
        {
            byte virtualkeycode = 0;
            bool currentState;
            // Lights are found by the menu item text, so the "NumLock", "CapsLock" and
            // "ScrollLock" labels must stay exactly as created in the menu setup. The polling
            // thread and the menu both come here: the lock keeps one from pressing a key between
            // the other's read of its state and its own press.
            lock (this)
            {
                foreach (MenuItem mi in hddTrayIcon.ContextMenu.MenuItems)
                {
                    // Reset for each item, so About, Exit, the separators and any unchecked lock
                    // leave it at 0 and are skipped.
                    virtualkeycode = 0;
                    if (mi.Text == "NumLock" && mi.Checked)
                        virtualkeycode = (byte)Keys.NumLock;
                    if (mi.Text == "CapsLock" && mi.Checked)
                        virtualkeycode = (byte)Keys.CapsLock;
                    if (mi.Text == "ScrollLock" && mi.Checked)
                        virtualkeycode = (byte)Keys.Scroll;
                    if (virtualkeycode > 0)
                    {
                        // GetKeyState returns a short whose low bit is the toggle state and whose
                        // high bit, which makes it negative, means the key is held down. So a
                        // value above 0 counts as on only when the lock is toggled and not held.
                        if (GetKeyState(virtualkeycode) > 0)
                            currentState = true;
                        else
                            currentState = false;

                        if (currentState != turnOn)
                        {
                            // Flag 1 marks an extended-key press and 3 adds key-up, so the pair is
                            // one full press and release that flips the lock. It is sent only when
                            // the current state differs from the one wanted.
                            keybd_event(virtualkeycode, 0, 1, 0);
                            keybd_event(virtualkeycode, 0, 3, 0);
                        }
                    }
                }
            }
        }

        private void hddThreadActivity()
        {
            // Formatted performance class for physical disks; its "_Total" instance sums every
            // disk, and only that instance is read below.
            ManagementClass mgmt = new ManagementClass("Win32_PerfFormattedData_PerfDisk_PhysicalDisk");

            try
            {
                while (true)
                {
                    ManagementObjectCollection instances = mgmt.GetInstances();
                    foreach (ManagementObject o in instances)
                    {
                        if (o["Name"].ToString() == "_Total")
                        {
                            // Any nonzero byte rate counts as activity. The busy icon and the
                            // lights show for 50 ms and then return to idle, so with the sleep
                            // below a busy pass takes about 150 ms and an idle one about 100 ms,
                            // plus query time.
                            if (Convert.ToUInt64(o["DiskBytesPersec"]) > 0)
                            {
                                hddTrayIcon.Icon = busyIcon;
                                ToggleLight(true);
                                Thread.Sleep(50);
                                hddTrayIcon.Icon = idleIcon;
                                ToggleLight(false);
                            }
                            else
                            {
                                // On idle passes the lights are forced off again, which also turns
                                // a chosen lock back off within one poll if the user switches it
                                // on.
                                hddTrayIcon.Icon = idleIcon;
                                ToggleLight(false);
                            }

                        }
                        o.Dispose();
                    }
                    // Each pass gets a new collection and objects, whose WMI handles are released
                    // here.
                    instances.Dispose();
                    // This pause between queries limits polling to about ten times a second.
                    Thread.Sleep(100);
                }
            }
            catch (ThreadAbortException)
            {
                // The abort from OnApplicationExit lands in this handler, where the WMI class is
                // released. The runtime rethrows the abort at the end of the handler, which ends
                // the thread.
                mgmt.Dispose();
            }
        }
        #endregion
    }
}
