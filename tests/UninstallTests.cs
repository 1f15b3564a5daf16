/*
 * Tests Remover and AdminCheck, and UninstallForm's private SaveBackup through reflection. Each
 * test gets an install folder made afresh in the temp folder, holding an empty AccountingApp.exe,
 * an empty runtime folder and a zero-length data/waqt-allaebeen.db. Some tests also write to the
 * real desktop and to the current user's Run registry key. Dispose deletes the folder only if a
 * test left it, since a full removal deletes it already.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

public class UninstallTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "uninstall-" + Guid.NewGuid().ToString("N"));

    public UninstallTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "runtime"));
        Directory.CreateDirectory(Remover.DataDir(dir));
        File.WriteAllText(Path.Combine(dir, "AccountingApp.exe"), "");
        File.WriteAllText(Path.Combine(Remover.DataDir(dir), "waqt-allaebeen.db"), "");
    }

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    static void Sql(string db, string sql)
    {
        using (SqliteConnection c = new SqliteConnection("Data Source=" + db))
        {
            c.Open();
            using (SqliteCommand cmd = new SqliteCommand(sql, c)) cmd.ExecuteNonQuery();
        }
    }

    [Fact]
    public void RunKeepingDataLeavesOnlyTheDataFolder()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Created in case the test machine has no desktop folder yet, so that the shortcut can be
        // written there.
        Directory.CreateDirectory(desktop);
        string lnk = Path.Combine(desktop, "غلّتي.lnk");
        File.WriteAllText(lnk, "");
        string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(runKey)) k.SetValue("غلّتي", "AccountingApp.exe");
        List<int> steps = new List<int>();

        // Keeps the data (false) and stops the app (true); the callback records each reported
        // percentage, of which the last must be 100.
        Remover.Run(dir, false, true, delegate (string s, int pct) { steps.Add(pct); });

        // GetFileSystemEntries gives full paths, so the one remaining entry must equal DataDir
        // exactly; the install folder itself stays because it isn't empty.
        Assert.Equal(new string[] { Remover.DataDir(dir) }, Directory.GetFileSystemEntries(dir));
        Assert.True(File.Exists(Path.Combine(Remover.DataDir(dir), "waqt-allaebeen.db")));
        Assert.False(File.Exists(lnk));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey)) Assert.Null(k.GetValue("غلّتي"));
        Assert.Equal(100, steps[steps.Count - 1]);
    }

    [Fact]
    public void RunDeletingDataRemovesTheInstallFolder()
    {
        // With the data deleted too, every subfolder goes, the folder is left empty and Run
        // removes it.
        Remover.Run(dir, true, false, delegate { });
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void ExternalDataDirReadsFirstLineOfDataPath()
    {
        Assert.Null(Remover.ExternalDataDir(dir));
        string file = Path.Combine(Remover.DataDir(dir), "data-path.txt");
        // Only the first line counts: a blank first line gives null even with a path below it,
        // while in the next case ReadLine drops the trailing newline.
        File.WriteAllText(file, "  \n/srv/shop\n");
        Assert.Null(Remover.ExternalDataDir(dir));
        File.WriteAllText(file, "/srv/shop\n");
        Assert.Equal("/srv/shop", Remover.ExternalDataDir(dir));
    }

    [Fact]
    public void SaveBackupCopiesDataToDesktopAndMergesWal()
    {
        // A database whose rows are still in its -wal file, copied while its connection is open.
        string live = Path.Combine(dir, "live.db"), db = Path.Combine(Remover.DataDir(dir), "waqt-allaebeen.db");
        using (SqliteConnection c = new SqliteConnection("Data Source=" + live))
        {
            c.Open();
            using (SqliteCommand cmd = new SqliteCommand("PRAGMA journal_mode=WAL; CREATE TABLE items (name TEXT); INSERT INTO items VALUES ('tea');", c))
                cmd.ExecuteNonQuery();
            foreach (string ext in new string[] { "", "-wal", "-shm" }) File.Copy(live + ext, db + ext, true);
        }
        // A non-empty -wal shows that the row hadn't been checkpointed into the main file before
        // the copy.
        Assert.True(new FileInfo(db + "-wal").Length > 0);
        string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs");
        File.Copy(Path.Combine(stubs, "node.exe"), Path.Combine(dir, "runtime", "node.exe"));

        // A second backup within the same minute, as removal's automatic backup after a manual one.
        string name, again;
        using (UninstallForm form = new UninstallForm(dir))
        {
            // SaveBackup is private, so it is fetched by reflection and called twice with true;
            // each call returns the name of a backup folder on the desktop.
            MethodInfo save = typeof(UninstallForm).GetMethod("SaveBackup", BindingFlags.Instance | BindingFlags.NonPublic);
            name = (string)save.Invoke(form, new object[] { true });
            again = (string)save.Invoke(form, new object[] { true });
        }

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), target = Path.Combine(desktop, name);
        try
        {
            string copy = Path.Combine(target, "بيانات المحل.db");
            // The copy must be a single file with no -wal beside it that still holds the tea row,
            // so the WAL has to have been merged into it.
            Assert.False(File.Exists(copy + "-wal"));
            using (SqliteConnection c = new SqliteConnection("Data Source=" + copy))
            {
                c.Open();
                using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM items", c)) Assert.Equal("tea", cmd.ExecuteScalar());
            }
            Assert.NotNull(again);
            Assert.NotEqual(name, again);
            Assert.True(File.Exists(Path.Combine(desktop, again, "بيانات المحل.db")));
        }
        finally
        {
            // Both backup folders are removed from the real desktop even when an assertion fails.
            Directory.Delete(target, true);
            if (again != null) Directory.Delete(Path.Combine(desktop, again), true);
        }
    }

    [Fact]
    public void VerifyAnswersEachCode()
    {
        string db = Path.Combine(Remover.DataDir(dir), "waqt-allaebeen.db");
        File.Delete(db);
        // Verify checks for the file before opening SQLite, so a missing database gives NODB.
        Assert.Equal("NODB", AdminCheck.Verify(dir, "", ""));
        // The shop's database keeps its journal in WAL mode.
        Sql(db, "PRAGMA journal_mode=WAL; CREATE TABLE items (name TEXT)");
        // A file in WAL mode with only an items table gives NOUSERS through the sqlite_master
        // check; the empty users table created next gives it through the row count.
        Assert.Equal("NOUSERS", AdminCheck.Verify(dir, "", ""));
        Sql(db, "CREATE TABLE users (username TEXT, password_hash TEXT, role TEXT)");
        Assert.Equal("NOUSERS", AdminCheck.Verify(dir, "", ""));

        // The database lies on the shared server that data-path.txt names; "secret" hashes to 2bb8….
        string shared = Path.Combine(dir, "shared");
        Directory.CreateDirectory(shared);
        File.Move(db, Path.Combine(shared, "waqt-allaebeen.db"));
        // Once data-path.txt names the shared folder, Verify looks for the database there rather
        // than in data.
        File.WriteAllText(Path.Combine(Remover.DataDir(dir), "data-path.txt"), shared);
        string hash = "2bb80d537b1da3e38bd30361aa855686bde0eacd7162fef6a25fe97bf527a25b";
        Sql(Path.Combine(shared, "waqt-allaebeen.db"), "INSERT INTO users VALUES ('owner', '" + hash + "', 'admin'), ('cashier', '" + hash + "', 'cashier')");
        byte[] before = File.ReadAllBytes(Path.Combine(shared, "waqt-allaebeen.db"));
        // Empty credentials, a wrong password and the right password for a non-admin role all give
        // BAD; only owner, whose role is admin, with the matching hash gives OK.
        Assert.Equal("BAD", AdminCheck.Verify(dir, "", ""));
        Assert.Equal("BAD", AdminCheck.Verify(dir, "owner", "wrong"));
        Assert.Equal("BAD", AdminCheck.Verify(dir, "cashier", "secret"));
        Assert.Equal("OK", AdminCheck.Verify(dir, "owner", "secret"));
        // The bytes are unchanged after four checks, although AdminCheck opens the database
        // read-write.
        Assert.Equal(before, File.ReadAllBytes(Path.Combine(shared, "waqt-allaebeen.db")));

        File.WriteAllText(Path.Combine(shared, "waqt-allaebeen.db"), "not a database, but long enough to be read as one");
        // Verify catches SQLite's failure and returns its message, which the test expects to
        // contain "not a database".
        Assert.Contains("not a database", AdminCheck.Verify(dir, "owner", "secret"));
    }
}
