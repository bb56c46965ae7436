/*
 * Records application actions as rows in a SQL Server log table and reads them back as LogItem
 * lists. A single Logger, reached through Instance, holds one SqlConnection that Init creates, and
 * Init must run first because every write and query uses that connection. Each operation builds a
 * parameterized command, locks the connection, opens it, runs the command and closes it in a
 * finally block, so the connection is closed between calls. Writes go to TABAKILOG and reads come
 * from TTalmevikLog. ReaderToLogItem turns each row read into a LogItem, parsing the stored Action
 * text back into DBAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace Talmevik.DbLogger
{
    /// <summary>
    /// Members are stored by name through ToString and read back with Enum.Parse, so renaming or
    /// removing a member makes existing rows with the old name fail to parse when read.
    /// </summary>
    public enum DBAction { Insert, Delete, PermanantDelete, Update, Print, Fax, Email, Export};

    public class Logger
    {
        #region Singleton Methods
        /// <summary>
        /// Created on the first access of Instance and kept from then on; the shared connection
        /// below belongs to this one object.
        /// </summary>
        private static Logger _instance = null;
        private string _connectionString = null;
        /// <summary>
        /// One connection serves every method, and each call locks on it so that only one caller
        /// opens, uses and closes it at a time. Each Init call replaces it.
        /// </summary>
        private SqlConnection _sqlConn = null;

        private Logger() { }

        public static Logger Instance { 
            get {
                if (_instance == null)
                {
                    _instance = new Logger();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Must be called before any other method. Calling it again disposes the previous
        /// connection and creates a new one from the new string.
        /// </summary>
        public void Init(string connectionString) {
            _connectionString = connectionString;
            if (_sqlConn != null)
            {
                _sqlConn.Dispose();
            }
            _sqlConn = new SqlConnection(_connectionString);
        }

        #endregion
        
        /// <summary>
        /// Stamps the row with the local DateTime.Now at the moment of the call. A null message,
        /// objectType or objectKey is stored as SQL NULL. The action is stored as its member name;
        /// the longest, PermanantDelete, has 15 characters, which fits the VarChar(20) parameter.
        /// </summary>
        public void WriteDBLog(string appName, string userName, DBAction action, string message, 
            string objectType = null, string objectKey = null)
        {
            // Writes to TABAKILOG; the reading methods below query TTalmevikLog, its view in
            // TTalmevikLog.sql.
            string strSQL = "INSERT INTO TABAKILOG(CreatedDate, AppName, UserName, Action, Message, ObjectType, ObjectKey) VALUES(@CreatedDate, @AppName, @UserName, @Action, @Message, @ObjectType, @ObjectKey)";

            SqlCommand cmd = new SqlCommand(strSQL, _sqlConn);

            // Timestamp
            SqlParameter sqlParam = cmd.Parameters.Add("@CreatedDate", System.Data.SqlDbType.DateTime);
            sqlParam.Value = DateTime.Now;
            // AppName
            sqlParam = cmd.Parameters.Add("@AppName", System.Data.SqlDbType.VarChar, 50);
            sqlParam.Value = appName;
            // UserName
            sqlParam = cmd.Parameters.Add("@UserName", System.Data.SqlDbType.VarChar, 50);
            sqlParam.Value = userName;
            // Action
            sqlParam = cmd.Parameters.Add("@Action", System.Data.SqlDbType.VarChar, 20);
            sqlParam.Value = action.ToString();
            // Message
            sqlParam = cmd.Parameters.Add("@Message", System.Data.SqlDbType.VarChar);
            // The cast to object gives ?? a common type for a string and DBNull; without it the
            // expression does not compile.
            sqlParam.Value = (object)message ?? DBNull.Value;
            // ObjectType
            sqlParam = cmd.Parameters.Add("@ObjectType", System.Data.SqlDbType.VarChar, 50);
            if (objectType != null)
            {
                sqlParam.Value = objectType;
            }
            else {
                sqlParam.Value = DBNull.Value;
            }
            // ObjectKey
            sqlParam = cmd.Parameters.Add("@ObjectKey", System.Data.SqlDbType.VarChar, 50);
            if (objectKey != null)
            {
                sqlParam.Value = objectKey;
            }
            else
            {
                sqlParam.Value = DBNull.Value;
            }

            // 執行
            lock (_sqlConn)
            {
                // Open runs inside the lock and Close runs in finally, so a failed insert still
                // leaves the connection closed for the next caller.
                try
                {
                    _sqlConn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { throw ex; }
                finally { _sqlConn.Close(); }
            }
        }

        /// <summary>
        /// Unlike the overload above, this uses the item's own Date instead of the current time. It
        /// also stores a null Message as an empty string rather than NULL.
        /// </summary>
        public void WriteDBLog(LogItem item)
        {
            string strSQL = "INSERT INTO TABAKILOG(CreatedDate, AppName, UserName, Action, Message, ObjectType, ObjectKey) VALUES(@CreatedDate, @AppName, @UserName, @Action, @Message, @ObjectType, @ObjectKey)";

            SqlCommand cmd = new SqlCommand(strSQL, _sqlConn);

            // Timestamp
            SqlParameter sqlParam = cmd.Parameters.Add("@CreatedDate", System.Data.SqlDbType.DateTime);
            sqlParam.Value = item.Date;
            // AppName
            sqlParam = cmd.Parameters.Add("@AppName", System.Data.SqlDbType.VarChar, 50);
            sqlParam.Value = item.AppName;
            // UserName
            sqlParam = cmd.Parameters.Add("@UserName", System.Data.SqlDbType.VarChar, 50);
            sqlParam.Value = item.UserName;
            // Action
            sqlParam = cmd.Parameters.Add("@Action", System.Data.SqlDbType.VarChar, 20);
            sqlParam.Value = item.Action.ToString();
            // Message
            sqlParam = cmd.Parameters.Add("@Message", System.Data.SqlDbType.VarChar);
            sqlParam.Value = item.Message ?? string.Empty;
            // ObjectType
            sqlParam = cmd.Parameters.Add("@ObjectType", System.Data.SqlDbType.VarChar, 50);
            if (item.ObjectType != null)
            {
                sqlParam.Value = item.ObjectType;
            }
            else
            {
                sqlParam.Value = DBNull.Value;
            }
            // ObjectKey
            sqlParam = cmd.Parameters.Add("@ObjectKey", System.Data.SqlDbType.VarChar, 50);
            if (item.ObjectKey != null)
            {
                sqlParam.Value = item.ObjectKey;
            }
            else
            {
                sqlParam.Value = DBNull.Value;
            }

            // 執行
            lock (_sqlConn)
            {
                try
                {
                    _sqlConn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { throw ex; }
                finally { _sqlConn.Close(); }
            }
        }

        /// <summary>
        /// Returns each distinct ObjectType once. A NULL ObjectType comes back as an empty string,
        /// because ToString on DBNull yields "".
        /// </summary>
        public List<string> GetListOfObjectType()
        {
            List<string> objectTypeList = new List<string>();

            string strSQL = "Select distinct ObjectType From TTalmevikLog";

            lock (_sqlConn)
            {
                SqlCommand cmd = new SqlCommand(strSQL, _sqlConn);
                try
                {
                    _sqlConn.Open();
                    SqlDataReader rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        objectTypeList.Add(rd["ObjectType"].ToString());
                    }
                }
                catch (Exception ex) { throw ex; }
                finally { _sqlConn.Close(); }
            }
            return objectTypeList;
        }

        /// <summary>
        /// Works on whole days: the time of day in dtFrom is dropped, and dtTo is extended to the
        /// end of its day. objectType is matched with LIKE, so it may carry SQL wildcards such as %
        /// to match several types. A null is sent as an empty pattern.
        /// </summary>
        public List<LogItem> GetLogByDay(DateTime dtFrom, DateTime dtTo, string objectType) 
        {
            List<LogItem> logItems = new List<LogItem>();

            string strSQL = "Select CreatedDate, AppName, UserName, Message, Action, ObjectType From TTalmevikLog Where CreatedDate between @DateFrom and @DateTo And ObjectType like @ObjectType";
            lock (_sqlConn)
            {
                SqlCommand cmd = new SqlCommand(strSQL, _sqlConn);
                cmd.Parameters.Add("@DateFrom", System.Data.SqlDbType.DateTime).Value = dtFrom.Date;
                // BETWEEN is inclusive, so the bound is the last instant of dtTo that datetime holds
                // (23:59:59.997): every entry of dtTo is kept, none of the day after.
                cmd.Parameters.Add("@DateTo", System.Data.SqlDbType.DateTime).Value = dtTo.Date.AddDays(1).AddMilliseconds(-3);
                cmd.Parameters.Add("@ObjectType", System.Data.SqlDbType.VarChar, 50).Value = objectType ?? string.Empty;
                try
                {
                    _sqlConn.Open();
                    SqlDataReader rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        logItems.Add(ReaderToLogItem(rd));
                    }
                }
                catch (Exception ex) { throw ex; }
                finally { _sqlConn.Close(); }
            }

            return logItems;
        }

        /// <summary>
        /// Maps one row of the columns that GetLogByDay and GetLog select. AppName, UserName,
        /// Message and ObjectType come back as empty strings when they are NULL. ObjectKey is not
        /// selected, so it is not set here.
        /// </summary>
        private LogItem ReaderToLogItem(SqlDataReader rd)
        {
            return new LogItem
            {
                Date = (DateTime)rd["CreatedDate"],
                AppName = rd["AppName"].ToString(),
                UserName = rd["UserName"].ToString(),
                Message = rd["Message"].ToString(),
                Action = (DBAction)Enum.Parse(typeof(DBAction), rd["Action"].ToString()),
                ObjectType = rd["ObjectType"].ToString()
            };
        }

        /// <summary>
        /// Every criterion is optional. Each non-null date and each non-empty string adds one AND
        /// clause and its parameter, so a criteria object with nothing set returns every row of the
        /// view. Unlike GetLogByDay, ObjectType and ObjectKey are matched exactly with =, not with
        /// LIKE.
        /// </summary>
        public List<LogItem> GetLog(SearchLogCriteria cr) 
        {
            List<LogItem> logItems = new List<LogItem>();
            StringBuilder sbCriteria = new StringBuilder();
            List<SqlParameter> sqlParams = new List<SqlParameter>();

            // The Where 1=1 lets every optional clause start with AND, whichever subset of clauses
            // is added.
            sbCriteria.Append("Select CreatedDate, AppName, UserName, Message, Action, ObjectType From TTalmevikLog Where 1=1 ");

            // 起始日
            if (cr.StartDate != null) {
                sbCriteria.Append(" AND CreatedDate >= @StartDate");
                // Dropping the time makes the range start at midnight, so the whole of StartDate's
                // day is included.
                sqlParams.Add(new SqlParameter("@StartDate", System.Data.SqlDbType.DateTime) { Value = cr.StartDate.Value.Date });
            }
            // 結束日
            if (cr.EndDate != null) {
                DateTime dt = cr.EndDate.Value.Date.AddDays(1); // 因為是用小於，所以依多一天
                // Example: an EndDate at 15:30 becomes midnight at the start of the next day, and
                // < keeps every entry up to the end of EndDate's day. This avoids the datetime
                // precision bound that GetLogByDay needs.
                sbCriteria.Append(" AND CreatedDate < @EndDate");
                sqlParams.Add(new SqlParameter("@EndDate", System.Data.SqlDbType.DateTime) { Value = dt });
            }
            // 物件類型
            if (!string.IsNullOrEmpty(cr.ObjectType)) {
                sbCriteria.Append(" AND ObjectType = @ObjectType");
                sqlParams.Add(new SqlParameter("@ObjectType", System.Data.SqlDbType.VarChar, 50) { Value = cr.ObjectType });
            }
            // 物件鍵值
            if (!string.IsNullOrEmpty(cr.ObjectKey))
            {
                sbCriteria.Append(" AND ObjectKey = @ObjectKey");
                sqlParams.Add(new SqlParameter("@ObjectKey", System.Data.SqlDbType.VarChar, 50) { Value = cr.ObjectKey });
            }

            lock (_sqlConn)
            {
                SqlCommand cmd = new SqlCommand(sbCriteria.ToString(), _sqlConn);
                // Parameters are collected only for the clauses appended above, so the names in
                // the SQL text and in the collection stay in step.
                cmd.Parameters.AddRange(sqlParams.ToArray());
                try
                {
                    _sqlConn.Open();
                    SqlDataReader rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        logItems.Add(ReaderToLogItem(rd));
                    }
                }
                catch (Exception ex) { throw ex; }
                finally { _sqlConn.Close(); }
            }

            return logItems;
        }
    }
}
