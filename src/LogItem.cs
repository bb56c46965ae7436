/*
 * One log entry, both as written by WriteDBLog and as read back by GetLog and GetLogByDay; the
 * properties have no checks.
 */
using System;

namespace Talmevik.DbLogger
{
    public class LogItem
    {
        public DateTime Date { get; set; }
        public string AppName { get; set; }
        public string UserName { get; set; }
        public string Message { get; set; }
        public DBAction Action { get; set; }
        public string ObjectType { get; set; }
        public string ObjectKey { get; set; }
    }
}
