/*
 * Tests CSqlBulkCopyData end to end: '@'-separated records are queued with SendData after
 * initData, WriteToSQL_U writes them into HolterPatientList, and Rows reads the table back. Each
 * test gets its own SqlServerInstance, set up with HostTables.sql, and its own empty working
 * directory. Dispose restores that directory and disposes the server.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SqlBulkCopyData;
using Xunit;

namespace Tests
{
    public class SqlBulkCopyDataTests : IDisposable
    {
        readonly SqlServerInstance server = new SqlServerInstance();
        readonly string oldDir = Environment.CurrentDirectory;
        readonly CSqlBulkCopyData job = new CSqlBulkCopyData();

        public SqlBulkCopyDataTests()
        {
            server.RunScript("cardio", Path.Combine(SqlServerInstance.RepoRoot, "sql", "HostTables.sql"));
            // The relative LOG folder the job writes ends up in this directory, which is unique to
            // the test.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bulk-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            server.Dispose();
        }

        // Fields in HolterPatientList order, each ended by '@'; unnamed fields are left empty.
        static string Record(params (int, string)[] fields)
        {
            // Unset slots stay null and concatenate as empty, so Record((0, "U1")) is "U1@"
            // followed by 58 more "@".
            var f = new string[59];
            foreach (var (i, v) in fields) f[i] = v;
            return string.Concat(f.Select(v => v + "@"));
        }

        object[][] Rows()
        {
            using (var conn = new SqlConnection(server.ConnectionString("cardio")))
            {
                conn.Open();
                using (var r = new SqlCommand("SELECT UniqueID, FullName, DOBEnable, DOB, ScanDateTime, CollectPrinted, ReoprtHandSign, AssignToHospital FROM HolterPatientList ORDER BY ID", conn).ExecuteReader())
                    return Enumerable.Range(0, 100).TakeWhile(_ => r.Read()).Select(_ => { var v = new object[8]; r.GetValues(v); return v; }).ToArray();
            }
        }

        [Fact]
        public void UploadsEveryRecordIntoTheTable()
        {
            job.initData();
            Assert.True(job.SendData(Record((0, "U1"), (3, "Wang Li"), (18, "1"), (19, "1970-04-12"), (29, "2024-03-01 09:30:00"), (45, "1"), (47, "sig"), (58, "City Hospital"))));
            // An unparsable date, a missing date and an empty flag become NULL. An empty signature
            // becomes an empty byte array, and a missing hospital becomes an empty string.
            Assert.True(job.SendData(Record((0, "U2"), (3, "Chen Mei"), (18, "0"), (19, "not a date"), (45, ""))));
            Assert.True(job.WriteToSQL_U(server.DataSource, "cardio", "sa", "sa", "HolterPatientList"));

            var rows = Rows();
            Assert.Equal(2, rows.Length);
            Assert.Equal(new object[] { "U1", "Wang Li", true, new DateTime(1970, 4, 12), new DateTime(2024, 3, 1, 9, 30, 0), true, new byte[] { 0x73, 0x69, 0x67 }, "City Hospital" }, rows[0]);
            Assert.Equal(new object[] { "U2", "Chen Mei", false, DBNull.Value, DBNull.Value, DBNull.Value, new byte[0], "" }, rows[1]);
        }

        [Fact]
        public void RecordWithoutSeparatorOrWithoutSignatureFieldsUploadsNothing()
        {
            job.initData();
            Assert.False(job.SendData("no separator here"));
            Assert.False(job.SendData("U3@HIS3@C3@Short Record@"));
            job.WriteToSQL_U(server.DataSource, "cardio", "sa", "sa", "HolterPatientList");
            Assert.Empty(Rows());
        }

        [Fact]
        public void UnreachableServerIsLoggedAndReturnsFalse()
        {
            job.initData();
            job.SendData(Record((0, "U1")));
            Assert.False(job.WriteToSQL_U("127.0.0.1," + SqlServerInstance.FreePort(), "cardio", "sa", "sa", "HolterPatientList"));
            // Single demands exactly one log file. It must hold the mapping-exception message and
            // not the completion message.
            string log = File.ReadAllText(Directory.GetFiles("LOG").Single());
            Assert.Contains("往数据库映射数据出现异常", log);
            Assert.DoesNotContain("往数据库映射数据完成", log);
            Assert.Empty(Rows());
        }
    }
}
