/*
 * Contract for running SQL against a database named by four connection properties, returning
 * success as a bool and the results through out parameters.
 */
using System.Data;

namespace CoreResources.Interfaces
{
    public interface IDatabaseService
    {
        string DatabaseName { get; set; }
        string Password { get; set; }
        string Server { get; set; }
        string User { get; set; }

        bool ExecuteNonQuery(string command, out int affectedRows);
        bool FillDataTable(out DataTable dataTable, string sqlCommand);
        /// <summary>
        /// Overloads with explicit connection values use them instead of the stored properties for
        /// that one call.
        /// </summary>
        bool FillDataTable(out DataTable dataTable, string server, string user, string password, string databaseName, string sqlCommand);
        /// <summary>
        /// Table-name overloads build the query from the name plus an optional trailing clause.
        /// </summary>
        bool FillDataTable(string tableName, out DataTable dataTable, string sqlClause = null);
        bool FillDataTable(string tableName, out DataTable dataTable, string server, string user, string password, string databaseName, string sqlClause = null);
    }
}
