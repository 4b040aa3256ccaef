/*
 * Tests the Framework SQLite wrapper both from Lua, through an XLua environment, and directly from
 * C#. Each test opens its own database file from Source, creates a chat table and runs every
 * statement through ExecuteQuery, reading rows back with the returned reader. The tests also pin
 * which bad inputs fail, and with which exception.
 */
using System;
using System.Collections.Generic;
using Framework;
using Xunit;

namespace Tests
{
    public class SqliteTests
    {
        static string Source()
        {
            // A new GUID per call gives each test its own database file, so tables made by one
            // test never clash with another's.
            return "data source=test-" + Guid.NewGuid().ToString("N") + ".db";
        }

        static List<string> Column(ISqliteDataReader r, int i)
        {
            // Reads until Read returns false, taking column i of each row as a string.
            var list = new List<string>();
            while (r.Read()) list.Add(r.GetString(i));
            return list;
        }

        [Fact]
        public void LuaCreatesInsertsAndReadsTableInOrder()
        {
            GC.KeepAlive(typeof(SQLite));
            using (var env = new XLua.LuaEnv())
            {
                var r = env.DoString(@"
local db = CS.Framework.SQLite('" + Source() + @"')
db:ExecuteQuery('CREATE TABLE chat (id INTEGER, t INTEGER, msg TEXT)')
db:ExecuteQuery(""INSERT INTO chat VALUES (1, 20, 'it''s me')"")
db:ExecuteQuery(""INSERT INTO chat VALUES (2, 10, 'hi')"")
local rd = db:ExecuteQuery('SELECT * FROM chat ORDER BY t ASC')
local out = {}
while rd:Read() do out[#out + 1] = rd:GetString(2) end
local n = 0
local all = db:ReadFullTable('chat')
while all:Read() do n = n + 1 end
db:CloseSqlConnection()
return table.concat(out, '|') .. ' ' .. n
");
                // Rows go in with t = 20 then t = 10, so ORDER BY t ASC reads 'hi' first. Column 2
                // is msg, and the doubled quote in the SQL literal yields it's me. ReadFullTable
                // counts both rows, giving n = 2.
                Assert.Equal("hi|it's me 2", r[0]);
            }
        }

        [Fact]
        public void KeepNewestDeleteLeavesOnlyTheNewestRows()
        {
            var db = new SQLite(Source());
            db.ExecuteQuery("CREATE TABLE chat (id INTEGER, t INTEGER, msg TEXT)");
            for (int i = 1; i <= 5; i++) db.ExecuteQuery("INSERT INTO chat VALUES (" + i + ", " + (i * 10) + ", 'm" + i + "')");
            // With five rows, the count 5 is over 3, and the ids ordered by t descending after
            // skipping two are 3, 2 and 1, so only ids 5 and 4 stay.
            db.ExecuteQuery("delete from chat where (select count(id) from chat)> 3 and id in (select id from chat order by t desc limit (select count(id) from chat) offset 2)");
            Assert.Equal(new[] { "5", "4" }, Column(db.ExecuteQuery("SELECT * FROM chat ORDER BY t DESC"), 0));
            db.CloseSqlConnection();
        }

        [Fact]
        public void UnknownStatementIsRefused()
        {
            var db = new SQLite(Source());
            db.ExecuteQuery("CREATE TABLE chat (id INTEGER, t INTEGER, msg TEXT)");
            Assert.Throws<NotSupportedException>(() => db.ExecuteQuery("UPDATE chat SET msg = 'x'"));
            db.CloseSqlConnection();
        }

        [Fact]
        public void ConnectionThatCannotOpenFailsAtConstruction()
        {
            // A connection string with no data source fails in the constructor, not at the first
            // query.
            Assert.Throws<ArgumentException>(() => new SQLite("mode=memory"));
        }
    }
}
