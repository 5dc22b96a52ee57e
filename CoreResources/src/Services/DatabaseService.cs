using CoreResources.Interfaces;
using CoreResources.MVVM;
using System;
using System.Data;
using System.Data.SqlClient;

namespace CoreResources.Services
{
    /// <summary>
    /// Holds connection settings as bindable properties; each instance call forwards them to the
    /// static or explicit-parameter overloads.
    /// </summary>
    public class DatabaseService : BindableBase, IDatabaseService
    {
        private string server;

        public string Server
        {
            get { return server; }
            set { SetProperty(ref server, value); }
        }

        private string databaseName;

        public string DatabaseName
        {
            get { return databaseName; }
            set { SetProperty(ref databaseName, value); }
        }


        private string user;

        public string User
        {
            get { return user; }
            set { SetProperty(ref user, value); }
        }

        private string password;

        public string Password
        {
            get { return password; }
            set { SetProperty(ref password, value); }
        }


        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="server">serwer bazy danych</param>
        /// <param name="user">użytkownik</param>
        /// <param name="password">hasło</param>
        /// <param name="databaseName">nazwa bazy danych</param>
        public DatabaseService(string server, string user, string password, string databaseName)
        {
            // Fields are assigned directly, so construction raises no PropertyChanged events.
            this.server = server;
            this.user = user;
            this.password = password;
            this.databaseName = databaseName;
        }

        /// <summary>
        /// Wywołuje ExecuteNonQuery dla podanej komendy.
        /// </summary>
        /// <param name="command">komenda SQL</param>
        /// <param name="affectedRows">liczba zmodyfikowanych wierszy.</param>
        /// <returns>true jeżeli się udało, false w przypadku błędu</returns>
        public bool ExecuteNonQuery(string command, out int affectedRows)
        {
            // Settings are read at call time, so changes made through the properties apply to the
            // next query.
            return ExecuteNonQuery(command, Server, User, Password, DatabaseName, out affectedRows);
        }

        /// <summary>
        /// Wywołuje ExecuteNonQuery dla podanej komendy.
        /// </summary>
        /// <param name="command">komenda SQL</param>
        /// <param name="server">serwer bazy danych</param>
        /// <param name="user">użytkownik</param>
        /// <param name="password">hasło</param>
        /// <param name="databaseName">nazwa bazy danych</param>
        /// <param name="affectedRows">liczba zmodyfikowanych wierszy.</param>
        /// <returns>true jeżeli się udało, false w przypadku błędu</returns>
        public static bool ExecuteNonQuery(string command, string server, string user, string password, string databaseName, out int affectedRows)
        {
            affectedRows = 0;

			// Any null setting makes this return false before a connection is attempted, with
			// affectedRows left at 0.
			if (!CreateConnectionString(server, user, password, databaseName, out string connectionString)) return false;

			using (var sqlConnection = new SqlConnection(connectionString))
            {
                try
                {
                    // Any exception from opening or executing is swallowed and reported only as
                    // false, so the cause is lost to the caller.
                    sqlConnection.Open();
                    using (var cmd = new SqlCommand(command, sqlConnection))
                    {
                        // For statements other than INSERT, UPDATE or DELETE, SQL Server reports
                        // -1 here, so a true result can carry a negative count.
                        affectedRows = cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    // Reset because a partial failure could otherwise leave a stale count in the
                    // out parameter.
                    affectedRows = 0;
                    return false;
                }
               
            }
            return true;
        }

        /// <summary>
        /// Pobiera dane z bazy.
        /// </summary>
        /// <param name="tableName">nazwa tabeli</param>
        /// <param name="dataTable">data table</param>
        /// <param name="sqlClause">klauzula SQL</param>
        /// <returns>true jeżeli się udało, false w przypadku błędu</returns>
        public bool FillDataTable(string tableName, out DataTable dataTable, string sqlClause = null)
        {
            return FillDataTable(tableName, out dataTable, Server, User, Password, DatabaseName, sqlClause);
        }

        /// <summary>
        /// Pobiera dane z bazy.
        /// </summary>
        /// <param name="tableName">nazwa tabeli</param>
        /// <param name="dataTable">data table</param>
        /// <param name="server">serwer bazy danych</param>
        /// <param name="user">użytkownik</param>
        /// <param name="password">hasło</param>
        /// <param name="databaseName">nazwa bazy danych</param>
        /// <param name="sqlClause">klauzula SQL</param>
        /// <returns>true jeżeli się udało, false w przypadku błędu</returns>
        public bool FillDataTable(string tableName, out DataTable dataTable, string server, string user, string password, string databaseName, string sqlClause = null)
        {
            // Table name and clause are concatenated into the SQL text unchanged, so they must be
            // valid SQL fragments. For example "Orders" and "WHERE Id = 1" give "SELECT * FROM
            // Orders WHERE Id = 1".
            var command = "SELECT * FROM " + tableName + (string.IsNullOrEmpty(sqlClause) ? "" : " " + sqlClause);
            return FillDataTable(out dataTable, server, user, password, databaseName, command);
        }

        /// <summary>
        /// Pobiera dane z bazy z użyciem SqlDataAdapter.
        /// </summary>
        /// <param name="dataTable">data table</param>
        /// <param name="sqlCommand">komenda SQL</param>
        /// <returns>true jeżeli się udało, false w przypadku błędu</returns>
        public bool FillDataTable(out DataTable dataTable, string sqlCommand)
        {
            return FillDataTable(out dataTable, Server, User, Password, DatabaseName, sqlCommand);
        }

        /// <summary>
        /// Pobiera dane z bazy z użyciem SqlDataAdapter.
        /// </summary>
        /// <param name="dataTable">data table</param>
        /// <param name="server">serwer bazy danych</param>
        /// <param name="user">użytkownik</param>
        /// <param name="password">hasło</param>
        /// <param name="databaseName">nazwa bazy danych</param>
        /// <param name="sqlCommand">komenda SQL</param>
        /// <returns>true jeżeli się udało, false w przypadku błędu</returns>
		public bool FillDataTable(out DataTable dataTable, string server, string user, string password, string databaseName, string sqlCommand)
        {
            // On every failure path the caller receives null, never a partly filled table.
            dataTable = null;

			if (!CreateConnectionString(server, user, password, databaseName, out string connectionString)) return false;

			using (var sqlConnection = new SqlConnection(connectionString))
            {
                try
                {
                    sqlConnection.Open();
                    using (var cmd = new SqlCommand(sqlCommand, sqlConnection))
                    {
                        // The adapter would open the connection itself, but the connection is
                        // already open here, so it stays open until the using block disposes it.
                        using (var adapter = new SqlDataAdapter(cmd))
                        {
                            dataTable = new DataTable();
                            adapter.Fill(dataTable);
                        }
                    }

                }
                catch (Exception)
                {
                    // Discards any rows already loaded before the exception, so callers see
                    // all-or-nothing.
                    dataTable = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tworzy połączenie z bazą.
        /// </summary>
        /// <param name="server">serwer bazy danych</param>
        /// <param name="user">użytkownik</param>
        /// <param name="password">hasło</param>
        /// <param name="databaseName">nazwa bazy danych</param>
        /// <param name="connectionString">connection string</param>
        /// <returns>true jeżeli się udało, false w przypadku błędu</returns>
        public static bool CreateConnectionString(string server, string user, string password, string databaseName, out string connectionString)
        {
            connectionString = null;
            // An empty string passes this check; only null counts as missing.
            if (server == null || user == null || password == null || databaseName == null) return false;

            // The builder escapes each value, so characters such as ';' in a password do not split
            // the connection string.
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.UserID = user;
            builder.Password = password;
            builder.InitialCatalog = databaseName;
            connectionString = builder.ConnectionString;
            return true;
        }
    }
}
