/*
 * Runs DatabaseService against a server object from Stubs that each test creates with a user,
 * password and database and disposes afterwards. The constructor creates the Readers table through
 * ExecuteNonQuery, so every test starts from that empty table. The tests cover reading by table
 * name plus a clause, by a whole query, and with connection details passed on each call, along
 * with the false-and-null results on failure.
 */
using System.Data;
using System.Linq;
using CoreResources.Services;
using Stubs;
using Xunit;

namespace DeviceUpdater.Tests
{
    public class DatabaseTests : System.IDisposable
    {
        /// <summary>
        /// A semicolon in a password ends the value in a connection string unless it is escaped, so
        /// successful logins here show that the password reaches the server whole.
        /// </summary>
        private readonly SqlServerStandIn server = new SqlServerStandIn("updater", "s3cret;pw", "Devices");
        private readonly DatabaseService database;

        public DatabaseTests()
        {
            database = new DatabaseService(server.Server, "updater", "s3cret;pw", "Devices");
            Assert.True(database.ExecuteNonQuery("CREATE TABLE Readers (Serial INTEGER, Name TEXT, Firmware REAL)", out _));
        }

        public void Dispose() => server.Dispose();

        [Fact]
        public void RowsAreWrittenAndReadBackWithTheirColumns()
        {
            Assert.True(database.ExecuteNonQuery("INSERT INTO Readers VALUES (4711, 'Desk', 1.5), (4712, 'Tray', 2.25), (4713, NULL, 3)", out var inserted));
            Assert.Equal(3, inserted);

            // The third argument follows the select from the named table, so it must start with a
            // clause keyword. Serial 4711 is excluded, which leaves 4712 and 4713 in that order.
            Assert.True(database.FillDataTable("Readers", out DataTable table, "WHERE Serial > 4711 ORDER BY Serial"));
            Assert.Equal(new[] { "Serial", "Name", "Firmware" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, table.Rows.Count);
            // Integer and real columns come back as long and double, so the expected values are
            // 4712L and 2.25. Assert.Equal on object compares boxed values, and a boxed int would
            // not equal the boxed long.
            Assert.Equal(4712L, table.Rows[0]["Serial"]);
            Assert.Equal("Tray", table.Rows[0]["Name"]);
            Assert.Equal(2.25, table.Rows[0]["Firmware"]);
            Assert.Equal(System.DBNull.Value, table.Rows[1]["Name"]);

            Assert.True(database.FillDataTable(out table, "SELECT COUNT(*) AS Total FROM Readers"));
            Assert.Equal(3L, table.Rows[0]["Total"]);

            // A service built with all-null details still works when the server, user, password
            // and database are passed to each call.
            var other = new DatabaseService(null, null, null, null);
            Assert.True(other.FillDataTable("Readers", out table, server.Server, "updater", "s3cret;pw", "Devices"));
            Assert.Equal(3, table.Rows.Count);
            Assert.True(other.FillDataTable(out table, server.Server, "updater", "s3cret;pw", "Devices", "SELECT Name FROM Readers WHERE Serial = 4711"));
            Assert.Equal("Desk", table.Rows.Cast<DataRow>().Single()["Name"]);
        }

        [Fact]
        public void FailuresGiveFalseWithNoTableAndNoCount()
        {
            // A null password makes the read fail: the call returns false and sets the out table
            // to null.
            Assert.False(new DatabaseService(server.Server, "updater", null, "Devices").FillDataTable("Readers", out DataTable table));
            Assert.Null(table);

            var wrongPassword = new DatabaseService(server.Server, "updater", "wrong", "Devices");
            Assert.False(wrongPassword.ExecuteNonQuery("INSERT INTO Readers VALUES (1, 'x', 1)", out var count));
            Assert.Equal(0, count);
            Assert.False(wrongPassword.FillDataTable(out table, "SELECT * FROM Readers"));
            Assert.Null(table);

            Assert.False(database.ExecuteNonQuery("INSERT INTO Nowhere VALUES (1)", out count));
            Assert.Equal(0, count);
            // A bare WHERE gives invalid SQL, which is reported as false with a null table rather
            // than as an exception.
            Assert.False(database.FillDataTable("Readers", out table, "WHERE"));
            Assert.Null(table);

            // Once the server is disposed, the same service that just worked returns false and
            // null, so connection errors also come back through the return value.
            server.Dispose();
            Assert.False(database.FillDataTable(out table, "SELECT * FROM Readers"));
            Assert.Null(table);
        }
    }
}
