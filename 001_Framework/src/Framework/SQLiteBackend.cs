/*
 * Connection factory for SQLite; assigning open replaces the default MemorySqlite.Connection.
 */
using System;

namespace Framework
{
    public static class SqliteBackend
    {
        public static Func<string, ISqliteConnection> open = cs => new MemorySqlite.Connection(cs);
    }
}
