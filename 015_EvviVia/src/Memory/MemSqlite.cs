/*
 * Wraps one in-memory SQLite database reached through P/Invoke into winsqlite3.dll. The
 * constructor opens the database, Run executes one statement at a time, and Dispose closes it. Run
 * prepares the SQL, binds the arguments, and steps through the result rows, handing each row to an
 * optional callback. The statement is finalized afterwards, even when an exception is thrown.
 */
using System;
using System.Runtime.InteropServices;

namespace EvviVia.Memory
{
    /// <summary>One throwaway SQLite database with prepared statements.</summary>
    internal sealed class MemSqlite : IDisposable
    {
        const string Dll = "winsqlite3.dll";
        /// <summary>
        /// The value -1 is SQLite's SQLITE_TRANSIENT destructor. It makes SQLite copy bound text
        /// before the bind call returns, because the marshalled string buffer is released when the
        /// call ends.
        /// </summary>
        static readonly IntPtr Transient = new IntPtr(-1);

        /// <summary>
        /// Native connection handle, set to zero by Dispose.
        /// </summary>
        IntPtr db;

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_open16([MarshalAs(UnmanagedType.LPWStr)] string f, out IntPtr db);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_close(IntPtr db);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_prepare16_v2(IntPtr db,
            [MarshalAs(UnmanagedType.LPWStr)] string sql, int n, out IntPtr st, IntPtr tail);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_step(IntPtr st);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_finalize(IntPtr st);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_bind_text16(IntPtr st, int i,
            [MarshalAs(UnmanagedType.LPWStr)] string v, int n, IntPtr destructor);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_bind_int64(IntPtr st, int i, long v);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr sqlite3_column_text16(IntPtr st, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern long sqlite3_column_int64(IntPtr st, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern double sqlite3_column_double(IntPtr st, int i);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr sqlite3_errmsg16(IntPtr db);
        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        static extern long sqlite3_memory_used();

        public MemSqlite()
        {
            // ":memory:" opens a private database that exists only until it is closed. Any nonzero
            // result code counts as failure.
            if (sqlite3_open16(":memory:", out db) != 0)
                throw new InvalidOperationException("SQLite could not be opened");
        }

        /// <summary>
        /// This is a process-wide SQLite counter covering every connection, not just this instance.
        /// </summary>
        public static long MemoryUsed() { return sqlite3_memory_used(); }

        /// <summary>
        /// Reads the message for the most recent failing call on this connection, so it must run
        /// before another call on db replaces it.
        /// </summary>
        string Err()
        {
            var p = sqlite3_errmsg16(db);
            return Marshal.PtrToStringUni(p) ?? "?";
        }

        /// row callback returns false to stop early
        public void Run(string sql, object[] args, Func<Row, bool> row = null)
        {
            IntPtr st;
            // A length of -1 tells SQLite to read the SQL up to its terminator. Only the first
            // statement is prepared, because no tail pointer is requested.
            if (sqlite3_prepare16_v2(db, sql, -1, out st, IntPtr.Zero) != 0) throw new InvalidOperationException(Err());
            try
            {
                if (args != null)
                    for (int i = 0; i < args.Length; i++)
                    {
                        // SQLite parameters are numbered from 1, hence i + 1. Values of type long
                        // and int are bound as 64-bit integers, and everything else, including
                        // doubles, is bound as text. A null argument becomes empty text rather
                        // than SQL NULL.
                        if (args[i] is long) sqlite3_bind_int64(st, i + 1, (long)args[i]);
                        else if (args[i] is int) sqlite3_bind_int64(st, i + 1, (int)args[i]);
                        else sqlite3_bind_text16(st, i + 1, Convert.ToString(args[i]) ?? "", -1, Transient);
                    }
                // One Row wraps the statement for the whole loop. Its values reflect the current
                // step only, so it must not be kept after the callback returns.
                var r = new Row(st);
                for (;;)
                {
                    int rc = sqlite3_step(st);
                    // SQLite returns 101 (SQLITE_DONE) when no rows remain and 100 (SQLITE_ROW)
                    // when a row is ready. Any other code throws with the connection's message.
                    if (rc == 101) return;                         // done
                    if (rc != 100) throw new InvalidOperationException(Err());
                    // Without a callback, every row is stepped through and discarded.
                    if (row != null && !row(r)) return;
                }
            }
            finally { sqlite3_finalize(st); }
        }

        public sealed class Row
        {
            readonly IntPtr st;
            public Row(IntPtr s) { st = s; }
            public long Long(int i) { return sqlite3_column_int64(st, i); }
            public double Double(int i) { return sqlite3_column_double(st, i); }
            public string Text(int i)
            {
                var p = sqlite3_column_text16(st, i);
                // SQLite returns a null pointer for a NULL column, which is mapped to "", so Text
                // never returns null.
                return p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p);
            }
        }

        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose do nothing.
            if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; }
        }
    }
}
