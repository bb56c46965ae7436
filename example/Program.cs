/*
 * Writes three entries, only the third with its own date (yesterday), then reads them back three
 * ways: the distinct object types, all entries from yesterday through today, and those of type
 * Order.
 */
using System;
using System.Collections.Generic;
using Talmevik.DbLogger;

// Runs each job of the Logger once against the database that the connection string names.
Logger logger = Logger.Instance;
// args[0] is read without a check, so starting with no argument throws IndexOutOfRangeException.
logger.Init(args[0]);
logger.WriteDBLog("Example", "alice", DBAction.Insert, "Order 42 created", "Order", "42");
logger.WriteDBLog("Example", "bob", DBAction.Print, "Daily report printed");
logger.WriteDBLog(new LogItem
{
    Date = DateTime.Now.AddDays(-1), AppName = "Example", UserName = "carol", Action = DBAction.Update,
    Message = "Order 41 updated", ObjectType = "Order", ObjectKey = "41"
});

Console.WriteLine("GetListOfObjectType: " + string.Join(", ", logger.GetListOfObjectType()));
Print("GetLogByDay(yesterday, today, \"%\")", logger.GetLogByDay(DateTime.Today.AddDays(-1), DateTime.Today, "%"));
Print("GetLog(ObjectType = \"Order\")", logger.GetLog(new SearchLogCriteria { ObjectType = "Order" }));

// Print is a local function, so the top-level statements above can call it before its declaration.
static void Print(string title, List<LogItem> items)
{
    Console.WriteLine(title + ":");
    foreach (LogItem item in items)
    {
        Console.WriteLine($"  {item.Date:yyyy-MM-dd HH:mm:ss} {item.AppName} {item.UserName} {item.Action} {item.ObjectType} {item.Message}");
    }
}
