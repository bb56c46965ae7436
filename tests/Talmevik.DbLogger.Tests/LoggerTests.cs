using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace Talmevik.DbLogger.Tests
{
    // Each test starts its own stand-in, so it begins on an empty database.
    public class LoggerTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 5);
        private readonly Logger _logger = Logger.Instance;
        /// <summary>
        /// Field initializers run before the constructor body, so the connection string is already
        /// set when Init uses it.
        /// </summary>
        private readonly string _connectionString = StartDatabase();

        public LoggerTests()
        {
            _logger.Init(_connectionString);
        }

        private static string StartDatabase()
        {
            // Port 0 lets the stub bind a free port, which Start returns; the script path is
            // resolved against the working directory.
            int port = SqlServerStub.Program.Start(0, "TTalmevikLog.sql");
            return "Server=127.0.0.1," + port + ";User Id=sa;Password=stub";
        }

        private void Write(DateTime date, string objectType, string objectKey = null)
        {
            _logger.WriteDBLog(new LogItem { Date = date, AppName = "App", UserName = "u", Action = DBAction.Update, Message = "m", ObjectType = objectType, ObjectKey = objectKey });
        }

        private List<DateTime> Dates(SearchLogCriteria cr)
        {
            return _logger.GetLog(cr).Select(i => i.Date).ToList();
        }

        [Fact]
        public void Init_AgainPointsAtAnotherDatabase()
        {
            // Rows stay in the database they were written to: after a switch to a new, empty
            // database and back, only First is listed, not Second.
            Write(Day, "First");
            _logger.Init(StartDatabase());
            Assert.Empty(_logger.GetListOfObjectType());
            Write(Day, "Second");
            _logger.Init(_connectionString);
            Assert.Equal(new[] { "First" }, _logger.GetListOfObjectType());
        }

        [Fact]
        public void WriteDBLog_StampsNowAndReadsBackWithNullTypeAsEmpty()
        {
            // The one-second margins cover the clock moving between calls and the datetime wire
            // format, which keeps only three-hundredths of a second.
            DateTime before = DateTime.Now.AddSeconds(-1);
            _logger.WriteDBLog("App", "alice", DBAction.Email, "sent", "Order", "42");
            _logger.WriteDBLog("App", "bob", DBAction.Print, "printed");
            _logger.WriteDBLog("App", "dave", DBAction.Delete, null);

            LogItem item = _logger.GetLog(new SearchLogCriteria { ObjectKey = "42" }).Single();
            Assert.InRange(item.Date, before, DateTime.Now.AddSeconds(1));
            Assert.Equal(("App", "alice", DBAction.Email, "sent", "Order"), (item.AppName, item.UserName, item.Action, item.Message, item.ObjectType));
            List<LogItem> all = _logger.GetLog(new SearchLogCriteria());
            Assert.Equal("", all.Single(i => i.UserName == "bob").ObjectType);
            Assert.Equal("", all.Single(i => i.UserName == "dave").Message);
        }

        [Fact]
        public void WriteDBLog_LogItem_KeepsDateAndStoresNullMessageAsEmpty()
        {
            // 14:30 is a whole number of three-hundredths of a second (15,660,000), so the date
            // survives the round trip and Equal can compare it exactly.
            DateTime date = Day.AddHours(14.5);
            _logger.WriteDBLog(new LogItem { Date = date, AppName = "App", UserName = "carol", Action = DBAction.Export, ObjectType = "Invoice", ObjectKey = "7" });

            LogItem item = _logger.GetLog(new SearchLogCriteria { ObjectKey = "7" }).Single();
            Assert.Equal((date, "App", "carol", DBAction.Export, "", "Invoice"), (item.Date, item.AppName, item.UserName, item.Action, item.Message, item.ObjectType));
            // Stored as an empty string, not NULL
            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                // Reads past the logger, so that the check sees the stored value and not what
                // GetLog makes of it.
                Assert.Equal("", new SqlCommand("Select Message From TABAKILOG", conn).ExecuteScalar());
            }
        }

        [Fact]
        public void GetListOfObjectType_ReturnsDistinctTypes()
        {
            Write(Day, "Order");
            Write(Day, "Order");
            Write(Day, "Invoice");
            // The two Order rows give one entry, and OrderBy makes the check ignore the order of
            // the list.
            Assert.Equal(new[] { "Invoice", "Order" }, _logger.GetListOfObjectType().OrderBy(t => t));
        }

        [Fact]
        public void GetLogByDay_KeepsWholeDaysOfMatchingType()
        {
            Write(Day.AddHours(9), "Order");
            Write(Day.AddHours(18), "Order");
            Write(Day.AddDays(1), "Order");
            Write(Day.AddHours(10), "Invoice");
            Write(Day.AddHours(11), "");
            Write(Day.AddHours(12), null);

            // Day to Day covers that whole day: 09:00 and 18:00 match Ord%, the next midnight
            // falls outside, Invoice fails the pattern, and neither the empty type nor the null
            // type matches.
            Assert.Equal(new[] { 9, 18 }, _logger.GetLogByDay(Day, Day, "Ord%").Select(i => i.Date.Hour));
            // A null objectType matches only empty ones, not NULL
            Assert.Equal(new[] { 11 }, _logger.GetLogByDay(Day, Day, null).Select(i => i.Date.Hour));
        }

        [Fact]
        public void GetLog_FiltersByOptionalCriteria()
        {
            Write(Day.AddHours(-1), "Order", "1");
            Write(Day.AddHours(9), "Order", "2");
            Write(Day.AddHours(23), "Invoice", "3");
            Write(Day.AddDays(1), "Order", "4");

            Assert.Equal(4, Dates(new SearchLogCriteria()).Count);
            // Start from midnight, end day kept whole, times of day dropped
            Assert.Equal(new[] { Day.AddHours(9), Day.AddHours(23) }, Dates(new SearchLogCriteria { StartDate = Day.AddHours(12), EndDate = Day.AddHours(1) }));
            Assert.Equal(new[] { Day.AddHours(-1), Day.AddHours(9), Day.AddDays(1) }, Dates(new SearchLogCriteria { ObjectType = "Order" }));
            Assert.Equal(new[] { Day.AddHours(9) }, Dates(new SearchLogCriteria { ObjectKey = "2" }));
        }
    }
}
