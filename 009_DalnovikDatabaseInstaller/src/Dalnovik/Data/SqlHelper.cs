namespace Dalnovik.Data
{
    using System.Data;
    using System.Data.SqlClient;

    /// <summary>
    /// Runs commands on a caller-owned connection. The connection is opened when it is closed and
    /// is left open; the caller closes it (and the reader) when done.
    /// </summary>
    internal static class SqlHelper
    {
        /// <summary>
        /// Returns the first column of the first row, or null when the result has no rows.
        /// </summary>
        public static object ExecuteScalar(SqlConnection connection, CommandType commandType, string commandText)
        {
            using (SqlCommand command = CreateCommand(connection, commandType, commandText))
            {
                return command.ExecuteScalar();
            }
        }

        public static SqlDataReader ExecuteReader(SqlConnection connection, CommandType commandType, string commandText)
        {
            using (SqlCommand command = CreateCommand(connection, commandType, commandText))
            {
                return command.ExecuteReader();
            }
        }

        /// <summary>
        /// Reads the rest of the reader's current result set into a new table.
        /// </summary>
        public static DataTable GenerateDataTableFromReader(IDataReader reader)
        {
            var dataTable = new DataTable();
            dataTable.Load(reader);
            return dataTable;
        }

        private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            return new SqlCommand(commandText, connection) { CommandType = commandType };
        }
    }
}
