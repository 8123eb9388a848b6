using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace CanopyBackup
{
    /// <summary>
    /// The program's settings, saved on Exit and loaded at the start, and the state of this run.
    /// </summary>
    public class CanopyData
    {
        #region Settings, saved in the settings file

        public List<BackupFldr> lstBkpFldrs = new List<BackupFldr>();
        public List<CanopyFolder> lstCanopys = new List<CanopyFolder>();
        public bool ShowAllMessages = false;
        // End of the last scan: ScanFldrs looks back from it, so changes made while the program
        // was closed are still backed up.
        public DateTime lastRun;
        // Defaults that a backup folder falls back to.
        public int DfltKeepGenerations = 5;
        public string DfltKeepInPeriod = "D1";
        public bool DfltExpKeepLast = true;
        public string DfltExpKeepFor = "M1";

        #endregion Settings, saved in the settings file

        #region State of this run only

        // No network Canopy found yet, so a local Canopy takes the backups.
        [JsonIgnore] public bool CentralOffLine = true;
        [JsonIgnore] public string LocnCanopy;
        [JsonIgnore] public bool StandAloneMode;

        #endregion State of this run only

        #region Settings file

        // The members are fields, so the serializer is told to include them.
        static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        public string VerifyFileName(string fileName, string path)
        {
            return Path.Combine(path, fileName + ".json");
        }

        public void Save(string fileName, string path)
        {
            File.WriteAllText(VerifyFileName(fileName, path), JsonSerializer.Serialize(this, jsonOptions));
        }

        /// <summary>
        /// The file's values replace the current ones, and its locations and folders are added to
        /// those already listed, so a user file loaded over the initial/admin file keeps both.
        /// </summary>
        public void Load(string fileName, string path)
        {
            CanopyData read = JsonSerializer.Deserialize<CanopyData>(File.ReadAllText(VerifyFileName(fileName, path)), jsonOptions);
            lstBkpFldrs.AddRange(read.lstBkpFldrs);
            lstCanopys.AddRange(read.lstCanopys);
            ShowAllMessages = read.ShowAllMessages;
            lastRun = read.lastRun;
            DfltKeepGenerations = read.DfltKeepGenerations;
            DfltKeepInPeriod = read.DfltKeepInPeriod;
            DfltExpKeepLast = read.DfltExpKeepLast;
            DfltExpKeepFor = read.DfltExpKeepFor;
        }

        #endregion Settings file

        // Canopy paths are Windows paths, so case is ignored.
        public bool ContainsCanopy(string fldrPath)
        {
            return lstCanopys.Any(x => String.Equals(x.FldrPath, fldrPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The backup goes under LocnCanopy in the source's folder, the drive's colon dropped, as
        /// "[period]-name.yyyyMMddHHmmss": every version of a file under one period shares the part
        /// before the extension, and the extension sorts oldest first.
        /// </summary>
        public string BuildDestName(BackupFldr backupFldr, string fil)
        {
            string fldr = Path.GetDirectoryName(fil).Replace(":", "");
            string name = "[" + (backupFldr.KeepInPeriod ?? DfltKeepInPeriod) + "]-" + Path.GetFileName(fil)
                + "." + File.GetLastWriteTime(fil).ToString("yyyyMMddHHmmss");
            // Join, not Combine, keeps LocnCanopy in front of a rooted folder.
            return Path.Join(LocnCanopy, fldr, name);
        }

        #region List rows

        public class CanopyFolder
        {
            public string FldrPath;

            public CanopyFolder(string fldrPath)
            {
                FldrPath = fldrPath;
            }

            public StackPanel ForDisplay()
            {
                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock { Text = FldrPath });
                return row;
            }
        }

        public class BackupFldr
        {
            public string FldrPath;
            public bool Active;
            public bool DoFullBackup;
            // -1 and null: use DfltKeepGenerations and DfltKeepInPeriod.
            public int KeepGenerations = -1;
            public string KeepInPeriod;

            // The row's controls are private, so they stay out of the settings file.
            private TextBlock tbkPath;
            const double fieldWidth = 65;
            // The check box, the two fields, margins and the list's scroll bar beside the path.
            const double otherFieldsWidth = 200;

            /// <summary>
            /// One row under the headings "Keep Gens" and "Keep Within": [0] Active, [1] the path,
            /// [2] KeepGenerations, [3] KeepInPeriod, each blank where the default is used.
            /// </summary>
            public StackPanel ForDisplay(double width)
            {
                CheckBox cbxActive = new CheckBox { IsChecked = Active, VerticalAlignment = VerticalAlignment.Center };
                tbkPath = new TextBlock { Text = FldrPath, Margin = new Thickness(5, 0, 5, 0) };
                TextBox tbxKeepGens = new TextBox { Text = KeepGenerations == -1 ? "" : KeepGenerations.ToString(), Width = fieldWidth, IsReadOnly = Active };
                TextBox tbxKeepWithin = new TextBox { Text = KeepInPeriod ?? "", Width = fieldWidth, IsReadOnly = Active };
                Resize(width);

                // The fields beside the path can be edited only while the folder is inactive.
                cbxActive.Checked += (s, e) => { Active = true; tbxKeepGens.IsReadOnly = tbxKeepWithin.IsReadOnly = true; };
                cbxActive.Unchecked += (s, e) => { Active = false; tbxKeepGens.IsReadOnly = tbxKeepWithin.IsReadOnly = false; };
                // A negative count would make CopyPathFile delete the whole backup set.
                tbxKeepGens.TextChanged += (s, e) =>
                {
                    if (!int.TryParse(tbxKeepGens.Text, out KeepGenerations) || KeepGenerations < 0) KeepGenerations = -1;
                };
                // A new period needs a complete backup made under it.
                tbxKeepWithin.TextChanged += (s, e) =>
                {
                    string period = tbxKeepWithin.Text.Trim();
                    KeepInPeriod = period == "" ? null : period;
                    DoFullBackup = true;
                };

                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(cbxActive);
                row.Children.Add(tbkPath);
                row.Children.Add(tbxKeepGens);
                row.Children.Add(tbxKeepWithin);
                return row;
            }

            // The path takes the width left beside the other fields, so the row follows the window.
            public void Resize(double width)
            {
                tbkPath.Width = Math.Max(0, width - otherFieldsWidth);
            }
        }

        #endregion List rows
    }
}
