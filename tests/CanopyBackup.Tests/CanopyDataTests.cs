/*
 * These tests run CanopyData against real files in a temporary folder. They cover three things: a
 * user settings file loaded over an admin file, the case-blind Canopy lookup, and the names
 * BuildDestName gives to backups. Each test writes only inside its own folder, which Dispose
 * removes.
 */
using System;
using System.IO;
using Xunit;

namespace CanopyBackup.Tests
{
    public class CanopyDataTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a new, uniquely named
        /// folder.
        /// </summary>
        readonly string tmpFldr = Directory.CreateTempSubdirectory("CanopyTests").FullName;

        public void Dispose()
        {
            // The delete is recursive, so the settings files and subfolders the tests wrote go
            // with the folder.
            Directory.Delete(tmpFldr, true);
        }

        [Fact]
        public void UserSettingsLoadedOverAdminSettingsKeepBothListsAndUserValues()
        {
            string adminFldr = Directory.CreateDirectory(Path.Combine(tmpFldr, "admin")).FullName;
            CanopyData admin = new CanopyData { DfltKeepGenerations = 9, DfltKeepInPeriod = "M2" };
            admin.lstCanopys.Add(new CanopyData.CanopyFolder(@"Z:\Central"));
            admin.lstBkpFldrs.Add(new CanopyData.BackupFldr { FldrPath = @"C:\Shared", Active = true });
            admin.Save("Canopy", adminFldr);

            CanopyData user = new CanopyData { ShowAllMessages = true, DfltKeepGenerations = 3 };
            user.lstCanopys.Add(new CanopyData.CanopyFolder(@"E:\Local"));
            user.lstBkpFldrs.Add(new CanopyData.BackupFldr { FldrPath = @"C:\Docs", DoFullBackup = true, KeepGenerations = 7, KeepInPeriod = "D7" });
            user.Save("Canopy", tmpFldr);

            // As the constructor does: the admin file first, then the user's file over it.
            CanopyData cnpy = new CanopyData();
            Assert.Equal(Path.Combine(adminFldr, "Canopy.json"), cnpy.VerifyFileName("Canopy", adminFldr));
            cnpy.Load("Canopy", adminFldr);
            cnpy.Load("Canopy", tmpFldr);

            Assert.True(cnpy.ShowAllMessages);
            // The user's 3 replaces the admin's 9 because Load copies each value from the file
            // read last.
            Assert.Equal(3, cnpy.DfltKeepGenerations);
            // The user file was saved with the default "D1", and that value replaces the admin's
            // "M2".
            Assert.Equal("D1", cnpy.DfltKeepInPeriod);
            // Load appends lists in load order, so the admin's entries come first.
            Assert.Equal(new[] { @"Z:\Central", @"E:\Local" }, cnpy.lstCanopys.ConvertAll(x => x.FldrPath));
            Assert.Equal(2, cnpy.lstBkpFldrs.Count);
            var shared = cnpy.lstBkpFldrs[0];
            // KeepGenerations of -1 and a null period survive the round trip, so this folder still
            // falls back to the defaults.
            Assert.Equal((@"C:\Shared", true, false, -1, (string)null),
                (shared.FldrPath, shared.Active, shared.DoFullBackup, shared.KeepGenerations, shared.KeepInPeriod));
            var docs = cnpy.lstBkpFldrs[1];
            Assert.Equal((@"C:\Docs", false, true, 7, "D7"),
                (docs.FldrPath, docs.Active, docs.DoFullBackup, docs.KeepGenerations, docs.KeepInPeriod));
        }

        [Fact]
        public void ContainsCanopyIgnoresCase()
        {
            CanopyData cnpy = new CanopyData();
            cnpy.lstCanopys.Add(new CanopyData.CanopyFolder(@"E:\Canopy"));

            // The drive letter and the folder differ only in case, and the match still succeeds.
            Assert.True(cnpy.ContainsCanopy(@"e:\CANOPY"));
            Assert.False(cnpy.ContainsCanopy(@"E:\Other"));
        }

        [Fact]
        public void BuildDestNameGivesOneSetPerPeriodSortedOldestFirst()
        {
            string fil = Path.Combine(tmpFldr, "a.txt");
            File.WriteAllText(fil, "a");
            CanopyData cnpy = new CanopyData { LocnCanopy = Path.Combine(tmpFldr, "canopy") };
            CanopyData.BackupFldr dflt = new CanopyData.BackupFldr { FldrPath = tmpFldr };
            CanopyData.BackupFldr weekly = new CanopyData.BackupFldr { FldrPath = tmpFldr, KeepInPeriod = "D7" };

            File.SetLastWriteTime(fil, new DateTime(2017, 10, 25, 14, 30, 0));
            string older = cnpy.BuildDestName(dflt, fil);
            File.SetLastWriteTime(fil, new DateTime(2017, 11, 2, 9, 0, 0));
            string newer = cnpy.BuildDestName(dflt, fil);

            // With no KeepInPeriod, the default "D1" is used, and the write time set above becomes
            // the 14-digit extension.
            Assert.Equal(Path.Join(cnpy.LocnCanopy, tmpFldr, "[D1]-a.txt.20171025143000"), older);
            Assert.Equal(Path.GetDirectoryName(older), Path.GetDirectoryName(newer));
            Assert.Equal(Path.GetFileNameWithoutExtension(older), Path.GetFileNameWithoutExtension(newer));
            // Both names share everything up to the extension, so ordinal order is decided by the
            // timestamp digits.
            Assert.True(String.CompareOrdinal(older, newer) < 0);
            // CopyPathFile reads the backup's date from the extension's first eight characters.
            Assert.Equal("20171102", Path.GetExtension(newer).Substring(1, 8));
            // A different period gives a different prefix, so its versions form a separate set.
            Assert.Equal("[D7]-a.txt", Path.GetFileNameWithoutExtension(cnpy.BuildDestName(weekly, fil)));
        }
    }
}
