using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Mono.Data.Sqlite;

/// <summary>
/// التحقق من دخول مدير النظام من جدول users في قاعدة بيانات المحل (قراءة فقط).
/// </summary>
static class AdminCheck
{
    /// <summary>
    /// NODB: لا توجد قاعدة بيانات؛ NOUSERS: لا يوجد مستخدمون؛ OK: مدير بهذه الكلمة؛ BAD: غير ذلك؛
    /// وعند أي خطأ آخر نص الخطأ نفسه.
    /// </summary>
    public static string Verify(string dir, string user, string pass)
    {
        string db = Path.Combine(Remover.ExternalDataDir(dir) ?? Remover.DataDir(dir), "waqt-allaebeen.db");
        if (!File.Exists(db)) return "NODB";
        // Query is a method of its own, so that a SQLite that can't be loaded fails inside the try.
        try { return Query(db, user, pass); }
        catch (Exception ex) { return ex.Message; }
    }

    static string Query(string db, string user, string pass)
    {
        // Not opened read-only: such a connection can't open a WAL database that has no -shm file.
        // Only SELECTs run, so the database stays unchanged.
        SqliteConnectionStringBuilder cs = new SqliteConnectionStringBuilder();
        cs.DataSource = db;
        using (SqliteConnection c = new SqliteConnection(cs.ConnectionString))
        {
            c.Open();
            if (Count(c, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'users'") == 0
                || Count(c, "SELECT COUNT(*) FROM users") == 0) return "NOUSERS";
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(pass))).Replace("-", "").ToLowerInvariant();
            return Count(c, "SELECT COUNT(*) FROM users WHERE username = @u AND role = @r AND password_hash = @h",
                "@u", user, "@r", "admin", "@h", hash) > 0 ? "OK" : "BAD";
        }
    }

    static long Count(SqliteConnection c, string sql, params string[] nameValues)
    {
        using (SqliteCommand cmd = new SqliteCommand(sql, c))
        {
            for (int i = 0; i < nameValues.Length; i += 2) cmd.Parameters.AddWithValue(nameValues[i], nameValues[i + 1]);
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
    }
}
