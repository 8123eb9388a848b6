using Azotus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using CanopyBackup;

namespace CanopyBackup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region class global stuff

        readonly string pathSettings;
        const string fileSettings = "Canopy";
        const string fileSettingsOld = "CanopyBackup";
        const string fullSettings = "D:\\[Azotus-Settings]\\CanopyCentral.json";
        CanopyData cnpy;
        ChangeHistory historyOfChanges;

        public MainWindow()
        {
            InitializeComponent();

            #region Programming When testing use Application folder
            // When debugging, the settings are kept in a fixed folder. Otherwise they go in the
            // user's Application Data folder.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                pathSettings = "D:\\[Azotus-Settings]";
            }
            else
            {
                pathSettings = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            }
            #endregion

            #region Set up inital data read for CentralLocation of Settings etc.


            cnpy = new CanopyData();

            // The initial or admin file in the working folder is loaded first, also on a first run
            // when the user has no settings file yet, and then the user file is loaded over it.
            // Each file is loaded only if it exists.
            if (File.Exists(cnpy.VerifyFileName(fileSettings, System.Environment.CurrentDirectory)))
            {   // this is an initial/admin settings file.
                cnpy.Load(fileSettings, System.Environment.CurrentDirectory);
                // Outside the debugger, the initial file is deleted once it has been read, so
                // its settings are applied only once.
                if (!System.Diagnostics.Debugger.IsAttached)
                {
                    File.Delete(cnpy.VerifyFileName(fileSettings, System.Environment.CurrentDirectory));
                }
            }

            if (File.Exists(cnpy.VerifyFileName(fileSettings, pathSettings))) cnpy.Load(fileSettings, pathSettings);

            #endregion

            #region Intialise Vesion History/ Recent Changes

            /*
             *  It is important that this is build towards the end of the initialise section of the code
             *  that way if it is rebuilt only it's file date will reflect getting to the end of the 
             *  initailisation without exception and without error.
             */

            historyOfChanges = new ChangeHistory(this.GetType().Namespace);
            BuildChangeHistory();

            #endregion  Initialise Vesion History/ Recent Changes
        }

        #endregion class global stuff

        /// <summary>
        /// Each entry is added only if the stored history has fewer entries than its position in
        /// the list. Because of this, an existing file just gets the newer entries appended. New
        /// entries must go at the end, using the next count.
        /// </summary>
        private void BuildChangeHistory()
        {
            bool NewChanges = false;

            if (1 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 09), "Initial Release.");
            }
            if (2 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 11), "Backup Folder info resizes with main window resize.");
            }
            if (3 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 13), "Version History button added.");
            }
            if (4 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 16), "Catches a Canopy Drive Full problem and reports appropriately.");
            }
            if (5 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 16), "Changes made to allow backup folders to be added more than once.", 0);
            }
            if (6 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 25), "Time frame is now encoded as a prefix '[tf]-' to backed up filename .", 0);
            }
            if (7 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 26), "Fixed same named folder backups being marked with incorrect keep in period.", 0);
            }
            if (8 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 27), "Internal changes making Canopy folders self contained objects.", 0);
            }
            if (9 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 29), "Canopy now reads in an initial config file allowing distribution of admin or distribution defined configuration setup.", 0);
            }
            if (10 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 30), "Window resizes changing backup folder path field with the window width.", 0);
            }
            if (11 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 31), "New field to set an expiry time to delete backups considered too old.", 0);
            }
            if (12 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 31), "tick box to keep last backup even if too old.", 0);
            }
            if (13 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 31), "Changing the keep in period field requests a complete backup.", 0);
            }
            if (14 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 10, 31), "fields to right of backup folder path only editable when the backup is inactive.", 0);
            }
            if (15 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 11, 26), "Fixed an error when no Canopy Folders defined.", 0);
            }
            if (16 > historyOfChanges.Count)
            {
                NewChanges = true;
                historyOfChanges.Add(new DateTime(2017, 11, 28), "Fixed an error when 'Show All Messages' flag was not being loaded form the settings file.", 0);
            }

            // The file is written only when at least one entry was added, so its date shows the
            // last time a new entry was recorded.
            if (NewChanges)
            {   // Stuff has been changed, to reflect the changes the /\ Version History/ Recent Changes file needs to be updated
                historyOfChanges.Save(this.GetType().Namespace + "-ModHist.json");
            }
        }

        #region Window Open/Closing Stufff

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string localCnpyFldr = "";
            
            // The list boxes are filled in the same order as the lists in cnpy. Later code relies
            // on index and text matching between each list and its list box.
            foreach (var itm in cnpy.lstBkpFldrs)
            {
                lbxBkpFldrs.Items.Add(itm.ForDisplay(lbxBkpFldrs.ActualWidth));
            }

            foreach (var itm in cnpy.lstCanopys)
            {
                lbxCanopyFldrs.Items.Add(itm.ForDisplay());
                DriveInfo di = new DriveInfo(itm.FldrPath);
                // A network Canopy always becomes the active location and marks central as online.
                // A local drive only takes over if central has already been found offline earlier
                // in the list, so the order of the list decides which location wins.
                switch (di.DriveType)
                {
                    // NoRootDirectory means the drive or share is not mounted right now.
                    case DriveType.NoRootDirectory:
                        cnpy.CentralOffLine = true;
                        break;
                    case DriveType.Removable:
                    case DriveType.Fixed:
                        if (cnpy.CentralOffLine) cnpy.LocnCanopy = itm.FldrPath;
                        localCnpyFldr = itm.FldrPath;
                        break;
                    case DriveType.Network:
                        cnpy.LocnCanopy = itm.FldrPath;
                        cnpy.CentralOffLine = false;
                        break;
                    default:
                        break;
                }
            }

            cbxShowAllMsgs.IsChecked = cnpy.ShowAllMessages;

            MessageBox.Show("You are in 'Stand Alone' mode, all backups will be made to a single location and managed here in Canopy Backup." + Environment.NewLine + Environment.NewLine +
                    "Note: some functions are turned off whilst under development.", "Canopy Backup");
            cnpy.StandAloneMode = true;

            btnRemove.IsEnabled = System.Diagnostics.Debugger.IsAttached;   // disable removal of a backup folder until user has been fully informed and has to confirm

            // System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
            // The one-minute tick drives the countdown in ctrMinutes.
            scanTimer = new System.Timers.Timer();
            ctrMinutes = _tmrInterval;
            scanTimer.Interval = 60 * 1000;    // one minute in milliseconds
            scanTimer.Elapsed += new ElapsedEventHandler(TimerScan);

            // Files that were collected in a local Canopy while the network was away are moved up
            // to the network Canopy before the first scan starts.
            if (!cnpy.CentralOffLine && !String.IsNullOrEmpty(localCnpyFldr))
            {   // do an initial backup any files in a locally mounted folder onto network backup.
                // done on seperate thread, allow window to open quickly


                await Task.Run(() => { CopyFldrTree(localCnpyFldr, cnpy.LocnCanopy); });
            }

            // The checkbox shows the mode that was forced on above.
            cbxStandAloneMode.IsChecked = cnpy.StandAloneMode;
            // read in folders to scan for backup.
            await Task.Run(() => ScanFldrs());

            // The timer starts only after the startup scan, so a tick never runs at the same time
            // as that scan.
            scanTimer.Start();
            ProgressLogWriter("> Next Backup check at " + DateTime.Now.AddMinutes(_tmrInterval).ToString("HH:mm"));
            LogWriteNextBackupTime();

        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            scanTimer.Enabled = false;
            cnpy.Save(fileSettings, pathSettings);

            Close();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lbxCanopyFldrs.SelectedIndex >= 0)
            {
                // The list index is the same in cnpy.lstCanopys and in the list box, so the model
                // entry has to be removed by this index before the list box item is removed.
                cnpy.lstCanopys.RemoveAt(lbxCanopyFldrs.SelectedIndex);

                lbxCanopyFldrs.Items.RemoveAt(lbxCanopyFldrs.SelectedIndex);
                lbxCanopyFldrs.SelectedIndex = -1;
            }
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            // When this button is pressed, choose one - display brief introduction
            tbxProgressLog.ScrollToEnd();
            tbxProgressLog.Text += Environment.NewLine;
            tbxProgressLog.Text += "Help Information:" + Environment.NewLine;

            tbxProgressLog.Text += Environment.NewLine;
            tbxProgressLog.Text += "Only Stand Alone Mode is currently availble." + Environment.NewLine;

            tbxProgressLog.Text += Environment.NewLine;
            tbxProgressLog.Text += "Canopy Locations:" + Environment.NewLine;
            tbxProgressLog.Text += "Choose a location to backup to then drag and drop it into 'Canopy Locations'." + Environment.NewLine;
            tbxProgressLog.Text += Environment.NewLine;
            tbxProgressLog.Text += "If on a laptop or other mobile device, it is recommended that a local location is also added." + Environment.NewLine;
            tbxProgressLog.Text += "All backups will be made locally and copied to network locn once it is available," + Environment.NewLine;
            tbxProgressLog.Text += "i.e. once connected to the network again." + Environment.NewLine;

            tbxProgressLog.Text += Environment.NewLine;
            tbxProgressLog.Text += "Folders to Backup:" + Environment.NewLine;
            tbxProgressLog.Text += "Drop folders to be backed up into 'Locations to backup'," + Environment.NewLine;
            tbxProgressLog.Text += "these folders and their entire tree will be backed up immediately" + Environment.NewLine;
            tbxProgressLog.Text += "Changes will be checked for every " + _tmrInterval.ToString() + " minutes and copies will be made and stored away." + Environment.NewLine;
            tbxProgressLog.Text += "Any files in those folders modified or created since the last time Canopy-Backup was running will be backed up immediately upon starting Canopy-Backup." + Environment.NewLine;

            tbxProgressLog.Text += Environment.NewLine;
            tbxProgressLog.Text += "A number of generations may be chosen for the number of copies to keep in the backup set." + Environment.NewLine;
            tbxProgressLog.Text += "A period may be set to keep only the most recent backup during that period." + Environment.NewLine;

            tbxProgressLog.Text += Environment.NewLine;
        }

        private void btnVersionHistory_Click(object sender, RoutedEventArgs e)
        {
            VersionHistory vHist = new VersionHistory("Canopy Backup", historyOfChanges);
            vHist.Show();
        }

        #endregion   Window Open/Closing Stufff

        #region Drag n drop and resize stuff

        private void lbxBkpFldrs_Drop(object sender, DragEventArgs e)
        {
            // The timer is paused while the backup list changes, so a tick never walks the list as
            // it is being changed. It is switched back on only if it was on: a tick or a scan that
            // is still running has switched it off and switches it on when it ends.
            bool timerWasOn = scanTimer.Enabled;
            scanTimer.Enabled = false;

            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] droppedPaths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

                foreach (var itm in droppedPaths)
                {
                    CanopyData.BackupFldr newBkpFldr = new CanopyData.BackupFldr();
                    newBkpFldr.FldrPath = itm;
                    // New folders start inactive with a full backup pending. They are only scanned
                    // once they have been activated.
                    newBkpFldr.Active = false;
                    newBkpFldr.DoFullBackup = true;
                    cnpy.lstBkpFldrs.Add(newBkpFldr);
                    lbxBkpFldrs.Items.Add(newBkpFldr.ForDisplay(lbxBkpFldrs.ActualWidth));
                    ProgressLogWriter(">>> " + itm + " added to Canopy, complete set up and activate.");
                }
            }

            scanTimer.Enabled = timerWasOn;
        }

        private void lbxCanopyFldrs_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] droppedPaths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

                foreach (var itm in droppedPaths)
                {
                    if (cnpy.ContainsCanopy(itm))
                    {
                        MessageBox.Show("This Canopy is already in the list");
                    }
                    else
                    {
                        DriveInfo drvInf = new DriveInfo(itm);
                        // A network Canopy goes to the top of the list. Startup reads the list in
                        // order, so this location gets first say.
                        if (drvInf.DriveType == DriveType.Network)
                        {
                            CanopyData.CanopyFolder cnpyObj = new CanopyData.CanopyFolder(itm);
                            cnpy.lstCanopys.Insert(0, cnpyObj);
                            lbxCanopyFldrs.Items.Insert(0, cnpyObj.ForDisplay());
                            cnpy.StandAloneMode = false;
                        }
                        else { 
                            CanopyData.CanopyFolder cnpyObj = new CanopyData.CanopyFolder(itm);
                            cnpy.lstCanopys.Add(cnpyObj);
                            lbxCanopyFldrs.Items.Add(cnpyObj.ForDisplay());
                        }
                    }
                }
            }
            MessageBox.Show("Note, still under development, exit Canopy and restart for the new folder to be used.", fileSettings);
            e.Handled = true;
        }

        private void lbxBkpFldrs_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Widths are only recomputed when there are items to display.
            if (lbxBkpFldrs.Items.Count > 0)
            {
                foreach (var itm in cnpy.lstBkpFldrs)
                {
                    itm.Resize(lbxBkpFldrs.ActualWidth);
                }
            }
        }

        #endregion  Drag n drop and resize stuff

        #region Folder Scanner stuff

        private int ctrMinutes;

        /// <summary>
        /// This handler runs on a timer thread every minute. The timer is switched off for the
        /// whole handler, so a slow backup can never overlap the next tick.
        /// </summary>
        public async void TimerScan(Object sender, EventArgs e)
        {
            this.scanTimer.Enabled = false;
            // A Canopy that is listed but not in use, such as a drive not plugged in at the start,
            // leaves nowhere to back up to as well.
            if (cnpy.lstCanopys.Count == 0 || String.IsNullOrEmpty(cnpy.LocnCanopy))
            {
                ProgressLogWriter(">> No Canopy Folder in use, nowhere to back up to!");
            } else
            { 

            for (int Lp1 = 0; Lp1 < cnpy.lstBkpFldrs.Count; Lp1++)
            {
                if (cnpy.lstBkpFldrs[Lp1].Active)
                {
                    if (cnpy.lstBkpFldrs[Lp1].DoFullBackup)
                    {   // on first backup have to backup all files in a folder.
                        ProgressLogWriter(">> Performing intial backup of " + cnpy.lstBkpFldrs[Lp1].FldrPath);
                        // Per-file messages are turned off for the initial backup. The checkbox
                        // state is read back through its Dispatcher afterwards, because this
                        // handler does not run on the UI thread.
                        cnpy.ShowAllMessages = false;   // usually too many messages to log on initial backup, after that it's quite reasonable
                        await Task.Run(() => { CheckDirectory(cnpy.lstBkpFldrs[Lp1],-1); });
                        cnpy.ShowAllMessages = cbxShowAllMsgs.Dispatcher.Invoke(() => cbxShowAllMsgs.IsChecked == true);
                        // The flag is cleared only after the full copy has returned. If the copy
                        // throws first, the folder gets a full backup again next time.
                        cnpy.lstBkpFldrs[Lp1].DoFullBackup = false;
                    }
                }
            }

            // ctrMinutes counts down one per tick. A real scan happens every _tmrInterval ticks,
            // for example every 7 minutes, and the counter is then reset.
            ctrMinutes--;
            if (ctrMinutes < 1)
            {   // go scan and only copy ones that have been updated/created over _tmrInterval ago
                await Task.Run(() => ScanFldrs());

                ctrMinutes = _tmrInterval;
                ProgressLogWriter("> Next Backup check at " + DateTime.Now.AddMinutes(_tmrInterval).ToString("HH:mm"));
                LogWriteNextBackupTime();
            }
            }
            this.scanTimer.Enabled = true;
        }

        private void LogWriteNextBackupTime()
        {
            // The current seconds are taken off so the time shown is a whole minute. For example,
            // at 10:15:40 with 7 minutes left, this shows 10:22.
            ProgressLogWriter("> Next Backup check at " + DateTime.Now.AddMinutes(ctrMinutes).AddSeconds(-DateTime.Now.Second).ToString("HH:mm"));
        }

        /// <summary>
        /// This can be called from worker and timer threads, so the textbox is only touched through
        /// its Dispatcher.
        /// </summary>
        private void ProgressLogWriter(string msg)
        {
            if (System.Diagnostics.Debugger.IsAttached) { Console.WriteLine(msg); }
            tbxProgressLog.Dispatcher.Invoke(() =>
            {
                tbxProgressLog.Text += Environment.NewLine + msg;
                tbxProgressLog.ScrollToEnd();
            });
        }
        #endregion Folder Scanner stuff

        #region Backup Folder List box buttons and screen display

        private void DeleteBackupSet(string fldrPath, string KeepInPeriodPrefix)
        {
            // Subfolders are cleared first so that any of them left empty can then be removed.
            foreach (var dir in Directory.EnumerateDirectories(fldrPath))
            {
                string fullNextFldr = Path.Combine(fldrPath, dir);
                DeleteBackupSet(fullNextFldr, KeepInPeriodPrefix);
                if (Directory.EnumerateFileSystemEntries(fullNextFldr).Count() == 0)
                {
                    Directory.Delete(fullNextFldr);
                }
            }
            foreach (var fil in Directory.EnumerateFiles(fldrPath).ToArray())
            {
                // Only files whose full path starts with the prefix are deleted. A path shorter
                // than the prefix makes Substring throw.
                if (fil.Substring(0, KeepInPeriodPrefix.Length) == KeepInPeriodPrefix)
                {
                    File.Delete(fil);
                }
            }

        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Stop listening for changes to this folder
            // This doesn't remove the backup files from the central Canopy drive
            // but it does stop any further updates being reflected.

            if (lbxBkpFldrs.SelectedIndex >= 0)
            {
                StackPanel stkPnl = (StackPanel)lbxBkpFldrs.SelectedItem;
                // The backup folder is found by the path shown in the second TextBlock. First
                // throws if nothing matches, and if the same path was added more than once, it
                // takes the first match.
                CanopyData.BackupFldr bkFldr = (cnpy.lstBkpFldrs.Where(x => x.FldrPath == ((TextBlock)stkPnl.Children[1]).Text).First());
                cnpy.lstBkpFldrs.Remove(bkFldr);

                lbxBkpFldrs.Items.Remove(stkPnl);
                if (cbxRemoveAllNow.IsChecked == true)
                {
                    Directory.Delete(bkFldr.FldrPath, true);
                }
                if (cbxExpireAll.IsChecked == true)
                {
                }

                MessageBox.Show("Folder will no longer be backed up, files already backed up will be removed according to their expiry rules.");
            }
            else
            {
                MessageBox.Show("Select a folder to remove", "Oy, Dopey!");
            }
        }

        private async void btnBackupCheckNow_Click(object sender, RoutedEventArgs e)
        {
            // The timer is paused during the manual scan, and the countdown is reset afterwards,
            // so an automatic scan doesn't follow straight after.
            scanTimer.Enabled = false;
            await Task.Run(() => ScanFldrs());

            scanTimer.Enabled = true;
            ctrMinutes = _tmrInterval;
            if (System.Diagnostics.Debugger.IsAttached) { ProgressLogWriter(">#> Next Backup check at " + DateTime.Now.AddMinutes(_tmrInterval).ToString("HH:mm")); }
            LogWriteNextBackupTime();
        }



        /// <summary>
        /// Files are moved rather than copied: each source is deleted once its copy exists.
        /// Subfolders left empty are removed too, after their own contents have moved.
        /// </summary>
        private void CopyFldrTree(string from, string dest)
        {
            bool loggedError = false;
            try
            {
                foreach (var folder in Directory.EnumerateDirectories(from))
                {
                    // The name relative to the source is placed under dest. A drive root such as
                    // E:\ already ends with its separator, so no fixed length is cut off.
                    string sub = Path.Combine(dest, Path.GetRelativePath(from, folder));

                    if (!Directory.Exists(sub))
                    {
                        Directory.CreateDirectory(sub);
                    }

                    CopyFldrTree(folder, sub);
                    if (Directory.Exists(folder) && Directory.GetFiles(folder).Length + Directory.GetDirectories(folder).Length == 0) Directory.Delete(folder);
                }

                foreach (var file in Directory.EnumerateFiles(from))
                {
                    string destFile = Path.Combine(dest, Path.GetRelativePath(from, file));
                    ProgressLogWriter(">>> Copying " + file + " to " + destFile);
                    // An older copy at the destination is removed first, because File.Copy does
                    // not overwrite unless told to.
                    if (File.Exists(destFile)) File.Delete(destFile);
                    File.Copy(file, destFile);
                    if (File.Exists(destFile)) File.Delete(file);
                }
            }
            catch (IOException ioe)
            {
                if (!loggedError)
                {
                    MessageBox.Show(ioe.Message, "Canopy Error Message");
                    loggedError = true;
                }
                ProgressLogWriter(">>>> File not copied to Canopy.");
            }
            catch (Exception ge)
            {
                MessageBox.Show(ge.Message, "1] Oops, something has gone wrong!");
            }

        }

        System.Timers.Timer scanTimer;
        const int _tmrInterval = 7;
        private async Task ScanFldrs()
        {
            //For each backup folder check it for changes and copy any new files to Canopy folder
            // Without a Canopy in use there is nowhere to back up to. lastRun is left as it is, so
            // the changes are still found once a Canopy is in use.
            if (String.IsNullOrEmpty(cnpy.LocnCanopy))
            {
                ProgressLogWriter(">> No Canopy Folder in use, nowhere to back up to!");
                return;
            }
            try
            {
                int minsToCheck = _tmrInterval;
                // The window looked back over covers the whole time since the previous scan, not
                // just the timer interval. This means changes made while the program was closed
                // are still picked up. For example, if the last run was 95 minutes ago, it checks
                // the last 95 minutes.
                minsToCheck = Convert.ToInt32(DateTime.Now.Subtract(cnpy.lastRun).TotalMinutes);
                // A copy of the list is walked, because a folder dropped in meanwhile is added on the
                // UI thread.
                foreach (var bkpFldrDtls in cnpy.lstBkpFldrs.ToList())
                {
                    if (bkpFldrDtls.Active)
                    {
                        if (Directory.Exists(bkpFldrDtls.FldrPath))
                        {
                            if (bkpFldrDtls.DoFullBackup)
                            {
                                ProgressLogWriter(">> Full Backup for " + bkpFldrDtls.FldrPath);
                                // A full backup can take a long time, so it runs on a worker
                                // thread. The flag is cleared only after the full pass has
                                // returned.
                                await Task.Run(() => { CheckDirectory(bkpFldrDtls, -1); });   // This may take some time, can affect the GUI so wrap it up in its own Thread
                                bkpFldrDtls.DoFullBackup = false;
                            }
                            else
                            {
                                ProgressLogWriter(">> Checking " + bkpFldrDtls.FldrPath);
                                CheckDirectory(bkpFldrDtls, minsToCheck);
                            }
                        }
                        else
                        {
                            ProgressLogWriter(">> Bypassing " + bkpFldrDtls.FldrPath + ", it is not currently available.");
                        }
                    }
                }
            }
            catch (Exception ge)
            {
                MessageBox.Show(ge.Message, "2] Oops, something has gone wrong!");
            }
            if (System.Diagnostics.Debugger.IsAttached)
            {
                foreach (var fldr in cnpy.lstCanopys)
                {
                }
            }
            // lastRun is updated even when a scan failed. The next scan's window starts from this
            // moment.
            cnpy.lastRun = DateTime.Now;
        }


        int dbgDeleteFileCtr = 12;
        private void ScanForExpiredBackups(string scanFldr)
        {
            // When the counter is zero or less, this pass does nothing.
            if (dbgDeleteFileCtr>0)
            foreach (var dir in Directory.EnumerateDirectories(scanFldr))
            {
                ScanForExpiredBackups(dir);
                if (Directory.GetFileSystemEntries(dir).Count() == 0)
                {
                    Directory.Delete(dir);
                }
            }

            if (dbgDeleteFileCtr>0)
            foreach (var fil in Directory.EnumerateFiles(scanFldr).ToArray())
            {
                string fileExt = Path.GetExtension(fil);

                // The date is parsed from the extension in the same way as in CopyPathFile, for
                // example "20171025" becomes "2017-10-25".
                DateTime fileBkpDate = Convert.ToDateTime(fileExt.Substring(1, 8).Insert(6, "-").Insert(4, "-")); // -> 20171025
                bool keepLast = cnpy.DfltExpKeepLast;
                string keepFor = cnpy.DfltExpKeepFor;
                // file may have a suffix after a 'carret' '^k-D1' (keep last backup for 1 day) or '^z-D14' (keep the last backup two weeks)
                if (fileExt.IndexOf("^") > 0)
                {
                    // Anything after '^' replaces the defaults. Its first letter 'k' sets
                    // keep-last, and the rest is the period, for example "D14".
                    string daysKeep = fileExt.Substring(fileExt.IndexOf("^") + 1);
                    keepLast = daysKeep.Substring(0, 1) == "k";
                    keepFor = daysKeep.Substring(1);
                }
                DateTime expire = DateTime.Today;   // This is somewhat illogical. if we are only keeping until end of day then we should add a day to the file bkp date and compare that with Today.

                if (keepFor.Substring(0, 1) == "D" || keepFor.Substring(0, 1) == "M")
                {   // we are working with days,
                }
                else
                {   // This message should really be reported at the start when the parameters are passed in.
                    MessageBox.Show("invalid keep period");
                }
            }
        }

        private void CheckDirectory(CanopyData.BackupFldr backupFldr, int duringLastMinutes, string pathFldr = "")
        {
            int NumFilesFound = 0;
            bool loggedError = false;
            if (String.IsNullOrEmpty(pathFldr)) { pathFldr = backupFldr.FldrPath; }
            try
            {
                // Subfolders are handled before the files at this level, which makes this a
                // depth-first walk of the whole tree.
                foreach (var dir in Directory.EnumerateDirectories(pathFldr))
                {
                    CheckDirectory(backupFldr, duringLastMinutes, dir);
                }

                // A duringLastMinutes value of -1 means every file qualifies, whatever its write
                // time.
                foreach (var fil in Directory.EnumerateFiles(pathFldr))
                {
                    if (fil.IndexOf(":\\") > 0)
                    {   // single out the files to be backed up.
                        FileInfo fi = new FileInfo(fil);
                        if (fi.LastWriteTime > DateTime.Now.AddMinutes(-duringLastMinutes) || duringLastMinutes == -1)
                        {   // then it's a new or recently editied file, time to backup that baby 
                            // Any path containing '~' is logged and left out of the backup.
                            if (fil.IndexOf("~") >= 0)
                            {
                                ProgressLogWriter(">>> Ignoring " + fil);
                            }
                            else
                            {
                                if (cnpy.ShowAllMessages) ProgressLogWriter(">>>> Found " + fil);
                                NumFilesFound = NumFilesFound + 1;
                                // The destination name, including any time-frame prefix and date
                                // extension, comes from CanopyData, which works from the folder's
                                // settings.
                                string destFile = cnpy.BuildDestName(backupFldr, fil);
                                if (cnpy.ShowAllMessages) ProgressLogWriter(">>>> Bkp to " + destFile);
                                // Each folder's own generation and period settings are passed
                                // through. Their sentinel values fall back to the defaults inside
                                // CopyPathFile.
                                CopyPathFile(fi.FullName, destFile, backupFldr.KeepGenerations, backupFldr.KeepInPeriod);
                            }
                        }
                    }
                    else
                    {
                        ProgressLogWriter(fil + "is not a valid path/name");
                    }
                }
            }
            catch (IOException ioe)
            {
                if (!loggedError)
                {
                    MessageBox.Show(ioe.Message, "Canopy Error Message");
                    loggedError = true;
                }
                ProgressLogWriter(">>>> File not copied to Canopy.");
            }
            catch (Exception ge)
            {
                string mes = ge.Message;
                MessageBox.Show(mes, "3] Oops, something has gone wrong!");
                ProgressLogWriter(">>>>>>>>>>>>>>>>>>>>>>>>>>>>> BROKEN HERE: " + mes);
            }
        }

        /// <summary>
        /// This walks the tree with the same date and '~' rules as CheckDirectory, but it only
        /// counts matches and copies nothing.
        /// </summary>
        public static void ChkDir(string pathFldr, int duringLastMinutes)
        {
            int NumFilesFound = 0;
            bool loggedError = false;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(pathFldr))
                {
                    ChkDir(dir, duringLastMinutes);
                }

                foreach (var fil in Directory.EnumerateFiles(pathFldr))
                {
                    if (fil.IndexOf(":\\") > 0)
                    {   // single out the files to be backed up.
                        FileInfo fi = new FileInfo(fil);
                        if (fi.LastWriteTime > DateTime.Now.AddMinutes(-duringLastMinutes) || duringLastMinutes == -1)
                        {   // then it's a new or recently editied file
                            if (fil.IndexOf("~") < 0)
                            {
                                NumFilesFound = NumFilesFound + 1;
                            }
                        }
                    }
                }
            }
            catch (IOException ioe)
            {
                if (!loggedError)
                {
                    MessageBox.Show(ioe.Message, "Canopy Error Message");
                    loggedError = true;
                }
            }
            catch (Exception ge)
            {
                MessageBox.Show(ge.Message, "5] Oops, something has gone wrong!");
            }
        }

        private void CopyPathFile(string fromFull, string destFull, int numFilesToKeep = -1, string KeepInPeriod = null)
        {
            // -1 and null are sentinel values that mean "use the defaults from the settings".
            if (-1 == numFilesToKeep) numFilesToKeep = cnpy.DfltKeepGenerations;
            if (null == KeepInPeriod) KeepInPeriod = cnpy.DfltKeepInPeriod;

            // An existing destination is never overwritten, and no retention pass runs for it.
            if (!File.Exists(destFull))
            {
                // Every missing folder on the destination path is created before the copy, because
                // File.Copy will not create directories.
                DuplicatePath(destFull);

                try
                {
                    File.Copy(fromFull, destFull);
                }
                catch (Exception ex)
                {
                    // A failed copy is always shown, even while all messages are off, and no
                    // retention runs, because no new generation was written.
                    ProgressLogWriter(String.Format(">>> Problem: {0}.", ex.Message));
                    return;
                }

                // Retention below only runs in stand-alone mode, and only just after a new copy
                // has been written to a destination that did not exist before.
                if (cnpy.StandAloneMode)   //  back up retension only kept in stand alone mode
                {   // As we are working under the assumption that we are doing an intial copy of all generations to the wired
                    // repository then only need to worry about deleting the oldest files.

                    string pathFile = Path.GetDirectoryName(destFull);
                    string fileNameOnly = Path.GetFileNameWithoutExtension(destFull);
                    // Every generation of the same source file shares the name part before the
                    // extension, so this finds the whole backup set for that file, including the
                    // copy just made. The pattern alone would also take in the backups of a longer
                    // name such as a.txt.bak, so only an equal name part is kept.
                    List<string> fileList = Directory.EnumerateFiles(pathFile, (fileNameOnly + "*")).Where(x => String.Equals(Path.GetFileNameWithoutExtension(x), fileNameOnly, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Sorting by name puts the oldest backup first, because the extension begins
                    // with a yyyyMMdd date. Both the period pass and the generation trim rely on
                    // index 0 being the oldest.
                    fileList.Sort();
                    if (cnpy.ShowAllMessages) { ProgressLogWriter(String.Format(">>> Found {0} files to check.", fileList.Count)); }
                    int numBkpFound = fileList.Count;
                    // With one file or none there is nothing to thin out, so retention is skipped.
                    if (1 < numBkpFound)
                    {
                        if (!String.IsNullOrEmpty(KeepInPeriod))
                        {
                            int iKpPd = 0;
                            int alreadyKept = 0;
                            try
                            {
                                // The characters after the dot hold the date, for example
                                // ".20171025..." becomes "20171025", then "201710-25", then
                                // "2017-10-25", which Convert.ToDateTime can parse. A name without
                                // eight digits there throws, and the catch below reports it.
                                string dateLastFileBkpAlreadyRead = Path.GetExtension(fileList[0]).Substring(1, 8).Insert(6, "-").Insert(4, "-");
                                DateTime keepUntilLimit = Convert.ToDateTime(dateLastFileBkpAlreadyRead);
                                alreadyKept = 0;
                                for (int Lp1 = 0; Lp1 < fileList.Count; Lp1++)
                                {
                                    string dateNextFileBkp = Path.GetExtension(fileList[Lp1]).Substring(1, 8).Insert(6, "-").Insert(4, "-");

                                    DateTime compareDate = Convert.ToDateTime(dateNextFileBkp);
                                    // keepUntilLimit starts at the oldest backup's date. Each time
                                    // a file reaches or passes the limit, the limit moves forward
                                    // by one period, for example "D7" adds 7 days and "M2" adds 2
                                    // months, and that file counts as kept.
                                    if (compareDate >= keepUntilLimit)
                                    {   // set next limit and increment kept count
                                        // The period is one letter, D or M, followed by a count.
                                        // If the count doesn't parse, iKpPd becomes 0 and the
                                        // limit stops moving.
                                        int.TryParse(KeepInPeriod.Substring(1), out iKpPd);
                                        if ("D" == KeepInPeriod.Substring(0, 1))
                                        {   // Keep One per day for the last n days.
                                            keepUntilLimit = keepUntilLimit.AddDays(iKpPd);
                                        }
                                        else if ("M" == KeepInPeriod.Substring(0, 1))
                                        {   // Keep One per month for the last n months
                                            keepUntilLimit = keepUntilLimit.AddMonths(iKpPd);
                                        }
                                        else
                                        {   // This message should really be reported at the start when the parameters are passed in.
                                            MessageBox.Show("Invalid keep in period", "Oops!");
                                        }
                                        alreadyKept++;
                                    }
                                    // "D1" is handled on its own: a file is dropped when it has
                                    // the same date as the one before it, which keeps one backup
                                    // per day. Other periods drop the previous file while fewer
                                    // files have been kept than have been examined.
                                    if ((KeepInPeriod != "D1" && alreadyKept < Lp1) || (KeepInPeriod == "D1" && dateLastFileBkpAlreadyRead == dateNextFileBkp && Lp1 > 0))
                                    {   // Delete the oldest backup with an identical date to the previous one. (That is to a maximum of one per day/month/year ... whatever depending on the KeepInPeroid selected)
                                        // Lp1 is stepped back before the delete. After the entry
                                        // is removed from the list, the next pass looks at the
                                        // file that slid into this slot, so no entry is skipped.
                                        File.Delete(fileList[Lp1 -= 1]);
                                        // The list entry is removed only if the delete really
                                        // happened. This keeps fileList in step with the disk for
                                        // the generation trim below.
                                        if (!File.Exists(fileList[Lp1])) fileList.RemoveAt(Lp1);
                                    }
                                    // For "D1", the date of the file just examined becomes the
                                    // comparison point for the next one.
                                    if (KeepInPeriod == "D1") dateLastFileBkpAlreadyRead = dateNextFileBkp;
                                }
                            }
                            catch (Exception ge)
                            {
                                MessageBox.Show(ge.Message, "4] Oops, something has gone wrong!");
                            }
                        }

                        // just keep x number of generations
                        while (fileList.Count > numFilesToKeep)
                        {
                            File.Delete(fileList[0]);
                            // The entry leaves the list only once the file is gone from disk.
                            if (!File.Exists(fileList[0])) fileList.RemoveAt(0);
                        }
                    }
                }
            }
        }

        private void DuplicatePath(string dest)
        {
            int loop = 0;
            string path = Path.GetDirectoryName(dest);
            try
            {
                if (!Directory.Exists(path))
                {
                    // Folders are built one level at a time starting from the root. For example,
                    // "D:\a\b\f.txt" creates "D:\", then "D:\a", then "D:\a\b". IndexOf returns -1
                    // after the last separator, and that ends the loop.
                    path = dest.Substring(0, dest.IndexOf("\\") + 1);
                    while (loop >= 0)
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        // The search starts just past the current path, so each pass moves exactly
                        // one separator further along.
                        loop = dest.IndexOf("\\", path.Length + 1);
                        if (loop > 0) { path = dest.Substring(0, loop); }
                    }
                }
            }
            catch (Exception ge)
            {
                MessageBox.Show(String.Format("Failed to create {0}{1}{2}{3}", path, Environment.NewLine, Environment.NewLine, ge.Message), "6] Oops, something has gone wrong!");
            }
        }

        private void cbxShowAllMsgs_Checked(object sender, RoutedEventArgs e)
        {
            cnpy.ShowAllMessages = cbxShowAllMsgs.IsChecked == true;
        }
        #endregion Backup Folder List box buttons and screen display

    }

}
