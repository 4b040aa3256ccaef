/*
 * Runs the player with a Lua main script that uses SQLite, LogManager, Encryption, a per-frame
 * hook and a restart, and checks its log and output. The script runs twice: the first run does the
 * work and calls Restart from the hook, and the second sees restart set, logs the VariantTable it
 * was given and returns. The other tests use the library types in-process: LogManager's
 * action-steps form, taken through a swapped static poster and restored in finally; LabLogBuffer's
 * redaction, Peek/Ack chunking, drop and session caps and due timing; VariantTable, ObjectPool and
 * CThreadFastList.
 */
using System;
using System.Collections.Generic;
using Framework;
using Xunit;

namespace Tests
{
    public class UtilityTests
    {
        [Fact]
        public void StartLuaReachesSqliteLogManagerEncryptionAndFrameHooks()
        {
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string>
            {
                ["Main.lua"] = @"
local log = CS.MinoNo.Boot.BootLog.Write
local M = CS.Main.instance
if M.restart then
  log('lua', 'restart args k=' .. M.restartArgs:GetInt('k', -1) .. ' s=' .. M.restartArgs:GetString('s', ''))
  return
end
local db = CS.Framework.SQLite('data source=utility-start.db')
db:ExecuteQuery('CREATE TABLE t (id INTEGER, msg TEXT)')
db:ExecuteQuery(""INSERT INTO t VALUES (1, 'hi')"")
local rd = db:ReadFullTable('t')
while rd:Read() do log('lua', 'sqlite ' .. rd:GetString(1)) end
db:CloseSqlConnection()
local LM = CS.Framework.LogManager
CS.Main.instance.serverConfigId = 21
LM.instance:SetVersion('1.2.3')
LM.instance:HttpPostActionSteps(9)
log('lua', 'mem ' .. LM.ParseMemTotal('MemTotal:        3843072 kB') .. ' used>0 ' .. tostring(LM.GetUseMemory() > 0))
local E = CS.Encryption
local enc = E.EncrypConfig('hp=100;')
log('lua', 'enc ' .. enc .. ' dec ' .. E.DeEncrypConfig(enc) .. ' rep ' .. E.ReplaceValue('a=b'))
local C = CS.Framework.CSLifeTimeController
local frames = 0
C.roleHeadUpdate = function()
  frames = frames + 1
  if frames == 2 then
    C.roleHeadUpdate = nil
    CS.Framework.DrawbridgeEvent.SetDrawbridgeRotate()
    log('lua', 'hook frame 2 on ' .. CS.Framework.Platform.name .. ' drawbridge ' .. tostring(CS.Framework.DrawbridgeEvent.IsEcptoma))
    local vt = CS.Framework.VariantTable()
    vt:SetInt('k', 5)
    vt:SetString('s', 'x')
    M:Restart(vt)
  end
end
",
            });
            // Both runs happen inside the two seconds the player is given.
            var r = PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 2");
            Assert.Equal(3, r.exitCode);
            Assert.Contains("[lua] sqlite hi", r.log);
            // 3843072 kB is expected back as 3843.
            Assert.Contains("[lua] mem 3843 used>0 true", r.log);
            // The shipped tables are empty, so text passes through unchanged.
            Assert.Contains("[lua] enc hp=100; dec hp=100; rep a=b", r.log);
            // The default poster only logs the form, in field order.
            Assert.Contains("MobileData platform=21&type=9&mobile=Linux%20Desktop&uname=%E5%B0%9A%E6%9C%AA%E7%99%BB%E5%BD%95&version=1.2.3&imei=", r.output);
            // Job 4 as the game's Lua uses it: a per-frame hook, and a VariantTable handed across a restart.
            Assert.Contains("[lua] hook frame 2 on Android drawbridge true", r.log);
            // The values set before Restart come back in the restarted run's restartArgs.
            Assert.Contains("[lua] restart args k=5 s=x", r.log);
            // The player's closing count of unique Unity/Lua errors must be zero.
            Assert.Contains("erros unicos (Unity/Lua): 0", r.output);
        }

        [Fact]
        public void ActionStepsFormFallsBackToSdkPidAndVersionZero()
        {
            // Both statics are restored in finally, so other tests see them unchanged.
            var oldMain = Main.instance;
            var oldPoster = LogManager.poster;
            IList<KeyValuePair<string, string>> sent = null;
            try
            {
                Main.instance = new Main();
                // Catches the form instead of sending it; EncodeForm then gives the encoded
                // string.
                LogManager.poster = (url, form) => sent = form;
                var lm = new LogManager();
                lm.SetVersion("");
                lm.HttpPostActionSteps(4);
                // serverConfigId 0: the pid comes from MuInterface (empty on PC); an empty version reads "0".
                Assert.Equal("platform=&type=4&mobile=Linux%20Desktop&uname=%E5%B0%9A%E6%9C%AA%E7%99%BB%E5%BD%95&version=0&imei="
                    + Uri.EscapeDataString(UnityEngine.SystemInfo.deviceUniqueIdentifier) + "&model=Desktop",
                    LabLogBuffer.EncodeForm(sent));
                Main.instance = null;
                // Without a Main instance the call is expected to throw NullReferenceException.
                Assert.Throws<NullReferenceException>(() => lm.HttpPostActionSteps(1));
            }
            finally
            {
                Main.instance = oldMain;
                LogManager.poster = oldPoster;
            }
        }

        [Fact]
        public void LabLogRedactsSecretsKeyValuesAndDownloadTokens()
        {
            var buf = new LabLogBuffer();
            // The secret is registered with surrounding spaces, but it is the bare word that is
            // redacted in the line.
            buf.AddSecret(" hunter22 ");
            buf.AddLine(1, "info", "user hunter22 pwd=abc123 \"token\": \"zz9\" get /dl/ABCDEFGHIJKLMNOPQR ok");
            string text = buf.Peek().text;
            // The time is written 8 wide with two decimals; the secret, the pwd value, the JSON
            // token value and the path after /dl/ are each replaced.
            Assert.Equal("    1.00 [info] user <redacted> pwd=<redacted> \"token\": \"<redacted>\" get /dl/<redacted> ok\n", text);
        }

        [Fact]
        public void LabLogPeekHoldsUntilAckAndStaleAckIsIgnored()
        {
            // Each line is 23 bytes, so a 50-byte chunk takes two.
            var buf = new LabLogBuffer { chunkBytes = 50 };
            for (int i = 1; i <= 3; i++) buf.AddLine(i, "info", "line " + i);
            var c = buf.Peek();
            Assert.Equal(2, c.lines);
            // Peek hands back the same chunk until it is acked, and a second Ack of that chunk
            // changes nothing.
            Assert.Equal(c.seq, buf.Peek().seq);
            buf.Ack(c);
            buf.Ack(c);
            Assert.Equal(1, buf.pendingLines);
            Assert.Equal("    3.00 [info] line 3\n", buf.Peek().text);
        }

        [Fact]
        public void LabLogDropsOldestPastPendingCapAndReportsItOnce()
        {
            // A third line would take 69 bytes pending, past the 50-byte cap, so the oldest line
            // is dropped.
            var buf = new LabLogBuffer { pendingCapBytes = 50 };
            for (int i = 1; i <= 3; i++) buf.AddLine(i, "info", "line " + i);
            var c = buf.Peek();
            Assert.Equal(1, buf.dropped);
            Assert.StartsWith("    2.00 [lab-log] 1 linha(s) descartada(s)", c.text);
            Assert.Equal(2, c.lines);
            buf.Ack(c);
            buf.AddLine(4, "info", "line 4");
            Assert.Equal("    4.00 [info] line 4\n", buf.Peek().text);
        }

        [Fact]
        public void LabLogSessionCapSendsNoteOnceThenCloses()
        {
            // The first 23-byte line fits the 30-byte session cap; the second would pass it, so
            // Peek gives the cap note instead.
            var buf = new LabLogBuffer { sessionCapBytes = 30 };
            buf.AddLine(1, "info", "line 1");
            buf.Ack(buf.Peek());
            buf.AddLine(2, "info", "line 2");
            var note = buf.Peek();
            Assert.True(note.capNote);
            Assert.StartsWith(LabLogBuffer.CapNote + " (23 bytes em 1 envio(s))", note.text);
            buf.AddLine(3, "error", "late");
            // An error line added after the note still makes the buffer due, but once the note is
            // acked the buffer is closed and nothing is due, even when urgent.
            Assert.True(buf.Due(3, false));
            buf.Ack(note);
            Assert.True(buf.closed);
            Assert.Null(buf.Peek());
            Assert.False(buf.Due(100, true));
        }

        [Fact]
        public void LabLogDueWaitsForAgeUnlessUrgent()
        {
            var buf = new LabLogBuffer();
            buf.AddLine(10, "info", "x");
            // An info line is due once it is 5 s old; an error line makes the buffer due at once.
            Assert.False(buf.Due(14.9, false));
            Assert.True(buf.Due(15, false));
            buf.AddLine(10.5, "error", "y");
            Assert.True(buf.Due(11, false));
        }

        [Fact]
        public void VariantTableKeepsEachKind()
        {
            var t = new VariantTable();
            Assert.False(t.Contains("a"));
            Assert.Equal(7, t.GetInt("a", 7));
            t.SetInt("i", -1);
            t.SetLong("l", -5000000000L);
            t.SetFloat("f", 1.5f);
            t.SetString("s", "txt");
            var o = new object();
            t.SetObject("o", o);
            Assert.Equal(-1, t.GetInt("i"));
            // Reading an int as a long gives its unsigned 32-bit value: -1 becomes 4294967295.
            Assert.Equal(4294967295L, t.GetLong("i"));
            Assert.Equal(-5000000000L, t.GetLong("l"));
            Assert.Equal(1.5f, t.GetFloat("f"));
            Assert.Equal("txt", t.GetString("s"));
            Assert.Same(o, t.GetObject("o", null));
            // A missing string reads as "".
            Assert.Equal("", t.GetString("missing"));
            t.Clear();
            Assert.False(t.Contains("s"));
        }

        class Pooled : IPoolObject
        {
            /// <summary>
            /// Counts OnAlloc calls; keep is what OnRecycle returns.
            /// </summary>
            public static int allocs;
            public bool keep = true;
            public void OnAlloc() { allocs++; }
            public bool OnRecycle() { return keep; }
        }

        [Fact]
        public void ObjectPoolReusesOnlyWhatOnRecycleKeeps()
        {
            // The pool is a static shared by the type, so it is emptied first.
            ObjectPool<Pooled>.objects.Clear();
            var a = ObjectPool<Pooled>.Alloc();
            ObjectPool<Pooled>.Recycle(a);
            // A kept object comes back from the next Alloc and the count stays 1; a refused one is
            // not reused and the count goes to 2.
            Assert.Same(a, ObjectPool<Pooled>.Alloc());
            Assert.Equal(1, Pooled.allocs);
            a.keep = false;
            ObjectPool<Pooled>.Recycle(a);
            Assert.NotSame(a, ObjectPool<Pooled>.Alloc());
            Assert.Equal(2, Pooled.allocs);
        }

        [Fact]
        public void ThreadFastListDropsPastMaxAndPopHandsOverInOrder()
        {
            var q = new CThreadFastList<int>();
            // The second argument caps the queue at 2, so the third push is dropped.
            for (int i = 1; i <= 3; i++) q.push_back(i, 2);
            var got = new CFastList<int>();
            got.push_back(new CFastList<int>.CFastListNode { m_value = 99 });
            // The popped list holds the values in push order and replaces what the target held, so
            // 99 is gone; a second pop gives an empty list.
            q.pop_list(ref got);
            var values = new List<int>();
            for (var n = got.begin(); n != null; n = n.m_next) values.Add(n.m_value);
            Assert.Equal(new[] { 1, 2 }, values);
            var again = new CFastList<int>();
            q.pop_list(ref again);
            Assert.Equal(0, again.size());
        }

        [Fact]
        public void LabLogAckAfterPendingCapDropKeepsTheUnsentLine()
        {
            // Line 3 arrives while lines 1 and 2 are in flight and pushes line 1 out of the queue.
            var buf = new LabLogBuffer { pendingCapBytes = 50 };
            buf.AddLine(1, "info", "line 1");
            buf.AddLine(2, "info", "line 2");
            var c = buf.Peek();
            buf.AddLine(3, "info", "line 3");
            buf.Ack(c);
            Assert.Equal("    3.00 [info] line 3\n", buf.Peek().text);
            Assert.Equal(0, buf.dropped);
        }

        [Fact]
        public void LabLogTakesTheLevelOfMinonoLogs()
        {
            var buf = new LabLogBuffer();
            // The bare prefix line stores nothing; the "[minono error]" prefix is stripped and
            // sets the level to error, which makes the buffer due one second later.
            buf.AddUnityLog("[minono ", "", (int)UnityEngine.LogType.Log, 1);
            buf.AddUnityLog("[minono error] disk full", "", (int)UnityEngine.LogType.Log, 1);
            Assert.Equal("    1.00 [error] disk full\n", buf.Peek().text);
            Assert.True(buf.Due(2, false));
        }
    }
}
