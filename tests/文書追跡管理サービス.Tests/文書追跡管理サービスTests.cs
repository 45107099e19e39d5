/*
 * xUnit tests that run the real service for each test through テスト用サービス and check its UDP replies,
 * saved file, log and mail. One メールサーバー is shared by the class through IClassFixture, while each
 * test gets its own service instance and folder, which Dispose removes. Tests change s.設定 before
 * 開始, send commands through s.端末 or extra 端末 objects, and read until an expected ending line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace 文書追跡管理サービス.Tests
{
    /// <summary>
    /// ../shared/JOBS.md の各ジョブを、mono-service で起動したサービスに UDP で送って確かめる
    /// </summary>
    public class 文書追跡管理サービスTests : IClassFixture<メールサーバー>, IDisposable
    {
        /// <summary>
        /// Shared by every test in the class; per-instance addresses keep mail counts from mixing.
        /// </summary>
        readonly メールサーバー smtp;
        readonly テスト用サービス s;

        public 文書追跡管理サービスTests(メールサーバー smtp)
        {
            this.smtp = smtp;
            s = new テスト用サービス(smtp);
        }

        public void Dispose() => s.Dispose();

        /// <summary>
        /// Prefix expected on stored records sent from this test's terminal: loopback address, "+",
        /// terminal port, "|".
        /// </summary>
        string 自分 => "127.0.0.1+" + s.端末.ポート + "|";

        [Fact]
        public void 起動すると開始メールを送り_受信ポートでコマンドを受ける()
        {
            s.開始();
            Assert.Equal(1, smtp.件数(s.開始通知アドレス));
            s.端末.送信("tanaka", "COMND", "help");
            // Reads up to the line ending in "purge", the last item of the help list.
            Assert.Equal(" stat, terminate, abort, connect, disconnect, list, listkey, count, save, help, deldocumentinfo ff|nn, logincount, loginname, flush, version, purge", s.端末.受信("purge").Last());
        }

        [Fact]
        public void 登録は同じ担当者なら更新し_監視からは短パスで登録する()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info1|cmt|doc1");
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info2|cmt|doc1");
            s.端末.送信("watcher", "WATCH", @"putdocumentinfo|\\srv\box\app\f2|n2|info|cmt|doc2");
            s.端末.送信("tanaka", "COMND", "list");
            // Two entries from three puts: the second put by the same user for f1|n1 replaced the
            // first, and the WATCH path is expected in short form BOX\APP.
            var lines = s.端末.受信(" 2 entries listing end");
            Assert.Contains(lines, l => l.StartsWith(自分) && l.EndsWith("|tanaka|CLIENT|1.0|putdocumentinfo|f1|n1|info2|cmt|doc1"));
            Assert.Contains(lines, l => l.StartsWith(自分) && l.EndsWith(@"|watcher|WATCH|1.0|putdocumentinfo|BOX\APP|n2|info|cmt|doc2"));
        }

        [Fact]
        public void 他の担当者の登録はstatusofputを返し_追跡対象外の監視は登録しない()
        {
            s.開始();
            // A fixed time makes the returned record comparable in full.
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info1|cmt|doc1", "12/01 10:00:00");
            s.端末.送信("suzuki", "CLIENT", "putdocumentinfo|f1|n1|info9|cmt|doc1");
            // The other user's put is expected to be refused with statusofput carrying the
            // existing info1 record, not info9.
            Assert.Equal("12/01 10:00:00|tanaka|CLIENT|1.0|statusofput|f1|n1|info1|cmt|doc1", s.端末.受信("|doc1").Last());
            s.端末.送信("watcher", "WATCH", @"putdocumentinfo|\\srv\other\f2|n2|info|cmt|doc2");
            // A WATCH path outside the tracked short paths is expected to be rejected with this
            // line and not stored, so list shows one entry.
            s.端末.受信("該当の短パスなし");
            s.端末.送信("tanaka", "COMND", "list");
            var lines = s.端末.受信(" 1 entries listing end");
            Assert.Contains(lines, l => l.EndsWith("|f1|n1|info1|cmt|doc1"));
        }

        [Fact]
        public void 照会は記録し_文書名での照会は送信元へ返す()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info|{要確認}|doc1", "12/01 10:00:00");
            s.端末.送信("suzuki", "CLIENT", "getdocumentinfo|f1|n1");
            // getdocumentinfo returns the record with the sender prefix, while getdocumentname
            // below returns it without.
            Assert.Equal(自分 + "12/01 10:00:00|tanaka|CLIENT|1.0|putdocumentinfo|f1|n1|info|{要確認}|doc1", s.端末.受信("|doc1").Last());
            s.端末.送信("suzuki", "CLIENT", "getdocumentname|doc1");
            Assert.Equal("12/01 10:00:00|tanaka|CLIENT|1.0|putdocumentinfo|f1|n1|info|{要確認}|doc1", s.端末.受信("|doc1").Last());
        }

        [Fact]
        public void 監視からの照会は暫定監視ポートへ_ただし2224からは送信元へ返す()
        {
            // Bound before 開始 so its port can be written into the config as 暫定監視ポート.
            using (端末 監視 = new 端末(s.受信ポート))
            {
                s.設定["暫定監視ポート"] = 監視.ポート.ToString();
                s.開始();
                // With source port 2224 the same WATCH query is expected to be answered to the
                // sender instead of the monitor terminal.
                using (端末 障害対応 = new 端末(s.受信ポート, 2224))
                {
                    s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info|cmt|doc1", "12/01 10:00:00");
                    s.端末.送信("watcher", "WATCH", "getdocumentinfo|f1|n1");
                    Assert.Equal("12/01 10:00:00|tanaka|CLIENT|1.0|putdocumentinfo|f1|n1|info|cmt|doc1", 監視.受信("|doc1").Single());
                    障害対応.送信("watcher", "WATCH", "getdocumentinfo|f1|n1");
                    Assert.Equal("12/01 10:00:00|tanaka|CLIENT|1.0|putdocumentinfo|f1|n1|info|cmt|doc1", 障害対応.受信("|doc1").Single());
                }
            }
        }

        [Fact]
        public void 文書名を変更する()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info|cmt|doc1");
            s.端末.送信("tanaka", "CLIENT", "chgdocumentname|f1|n1|n2");
            s.端末.受信("changed");
            s.端末.送信("tanaka", "COMND", "listkey");
            // listkey prints the keys, an empty line, then the count line.
            Assert.Equal(new[] { "f1|n2", "", " 1 keys listing end" }, s.端末.受信(" keys listing end"));
            s.端末.送信("tanaka", "CLIENT", "chgdocumentname|f9|n9|n10");
            s.端末.受信("not changed");
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|{n3}|info|cmt|doc3");
            s.端末.送信("tanaka", "CLIENT", "chgdocumentname|f1|n2|{n3}");
            // Renaming onto an existing key is expected to report the duplicate and still answer
            // changed.
            Assert.Equal(new[] { "duplicate key = f1|{n3}", "changed" }, s.端末.受信("changed"));
        }

        [Fact]
        public void コメントを差し替える()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info|cmt|doc1");
            s.端末.送信("tanaka", "CLIENT", "replacecomment|f1|n1|info2|cmt2");
            s.端末.受信("comment changed");
            s.端末.送信("tanaka", "COMND", "list");
            Assert.Contains(s.端末.受信(" entries listing end"), l => l.EndsWith("|putdocumentinfo|f1|n1|info2|cmt2|doc1"));
            s.端末.送信("tanaka", "CLIENT", "replacecomment|f9|n9|info2|cmt2");
            // The trailing space is part of the expected reply.
            s.端末.受信("no changable comment ");
        }

        [Fact]
        public void 担当者が削除する()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info|cmt|doc1");
            s.端末.送信("tanaka", "CLIENT", "deldocumentinfo|f1|n1");
            Assert.Equal("deleted", s.端末.受信("deleted").Last());
            s.端末.送信("tanaka", "CLIENT", "deldocumentinfo|f1|n1");
            s.端末.受信("not deleted ");
        }

        [Fact]
        public void 引数不足は削除せず_他の担当者の分は残し_コマンドマネージャからは削除する()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info|cmt|doc1");
            // Without the name field the delete is rejected with a parameter message.
            s.端末.送信("tanaka", "CLIENT", "deldocumentinfo|f1");
            s.端末.受信("deldocumentinfoのパラメータ不足です");
            // A CLIENT delete by another user leaves the entry (count 1), while the same command
            // sent as COMND removes it.
            s.端末.送信("suzuki", "CLIENT", "deldocumentinfo|f1|n1");
            s.端末.送信("suzuki", "COMND", "count");
            Assert.Equal("table entry count is 1", s.端末.受信("table entry count is 1").Single());
            s.端末.送信("suzuki", "COMND", "deldocumentinfo|f1|n1");
            s.端末.送信("suzuki", "COMND", "count");
            Assert.Equal(new[] { "deleted", "table entry count is 0" }, s.端末.受信("table entry count is 0"));
        }

        [Fact]
        public void ログイン中の利用者を数え_名前を出す()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putLog|start");
            // Braces in the name and a fixed time make the loginname line exact.
            s.端末.送信("suzuki{営業}", "CLIENT", "putLog|start", "12/01 10:00:00");
            s.端末.送信("tanaka", "COMND", "logincount");
            s.端末.受信("logined count are now 2.");
            s.端末.送信("tanaka", "CLIENT", "putLog|fin");
            s.端末.送信("tanaka", "COMND", "loginname");
            // After the first user's fin only the second remains, shown as kind, name, time and
            // version.
            Assert.Equal(new[] { "CLIENT suzuki{営業} 12/01 10:00:00 1.0", "logined count are now 1." }, s.端末.受信("logined count are now 1."));
        }

        [Fact]
        public void 運用コマンドに答え_切断後は転送しない()
        {
            s.開始();
            s.端末.送信("tanaka", "COMND", "stat");
            s.端末.受信(" stat");
            s.端末.送信("tanaka", "COMND", "version");
            s.端末.受信("version is 1.0.0.0");
            s.端末.送信("tanaka", "COMND", "terminate");
            // terminate is expected to be answered as an unknown command and also written to the
            // log.
            s.端末.受信("command case error!: terminate");
            s.端末.送信("tanaka", "COMND", "flush");
            s.端末.送信("tanaka", "COMND", "disconnect");
            s.端末.受信(" disconnected");
            Assert.Contains("command case error!: terminate", ログ(s.フォルダ));
            // No reply should follow count after disconnect, so Single shows that reconnecting
            // yields only the connected line.
            s.端末.送信("tanaka", "COMND", "count");
            s.端末.送信("tanaka", "COMND", "connect");
            Assert.Single(s.端末.受信(" connected"));
        }

        [Fact]
        public void 受信数を超えると保存し_次の開始で読み込み_期限超過分は除く()
        {
            // With a threshold of 2 the service saves without a command; the count is 2 because
            // the second and third puts share a key, and the file already holds info1 from the
            // latest put.
            s.設定["保存までの受信数"] = "2";
            s.開始();
            s.端末.送信("watcher", "WATCH", @"putdocumentinfo|\\srv\box\app\f1|n1|info|cmt|doc1");
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info0|cmt|doc1");
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info1|cmt|doc1");
            s.端末.受信("saved. entry count was 2.");
            Assert.Contains("info1", File.ReadAllText(s.保存ファイル));
            // Stamped 40 days back: saved with the others (count 3) but expected to be dropped on
            // the next load, leaving 2.
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f2|old|info|cmt|doc2", DateTime.Today.AddDays(-40).ToString("MM/dd HH:mm:ss"));
            s.端末.送信("tanaka", "COMND", "save");
            s.端末.受信("saved. entry count was 3.");
            // Restarting in the same folder makes the service read the saved file back.
            s.停止();
            s.開始();
            s.端末.送信("tanaka", "COMND", "list");
            var lines = s.端末.受信(" entries listing end");
            Assert.Equal(" 2 entries listing end", lines.Last());
            Assert.Contains(lines, l => l.EndsWith(@"|WATCH|1.0|putdocumentinfo|BOX\APP|n1|info|cmt|doc1"));
            Assert.Contains(lines, l => l.EndsWith("|f1|n1|info1|cmt|doc1"));
        }

        [Fact]
        public void パージは保存日数を過ぎた分を除き_今月より先の月は昨年とみなす()
        {
            s.設定["保存日数"] = "60";
            // Faked clock with 保存日数 60: the stamp two weeks earlier is kept, the one about ten
            // weeks earlier is past 60 days, and the one in the following month counts as last
            // year, so two are purged and one remains.
            s.開始("2026-03-15 12:00:00");
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|recent|info|cmt|doc1", "03/01 10:00:00");
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|old|info|cmt|doc2", "01/01 10:00:00");
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|lastyear|info|cmt|doc3", "04/01 10:00:00");
            s.端末.送信("tanaka", "COMND", "purge");
            Assert.Equal(new[] { "purge count is 2.", "dictionary entry count is 1." }, s.端末.受信("dictionary entry count is 1."));
            s.端末.送信("tanaka", "COMND", "listkey");
            Assert.Equal(new[] { "f1|recent", "", " 1 keys listing end" }, s.端末.受信(" keys listing end"));
        }

        [Fact]
        public void abortは保存して障害メールを送り_プロセスを終える()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info1|cmt|doc1");
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info2|cmt|doc1");
            s.端末.送信("tanaka", "COMND", "abort");
            // abort ends the process itself, so 終了を待つ is used instead of 停止.
            Assert.True(s.終了を待つ(), "プロセスが終わらない");
            // The saved file must hold info2 from the later put, and one failure mail must arrive.
            Assert.Contains("info2", File.ReadAllText(s.保存ファイル));
            Assert.Equal(1, smtp.件数(s.障害通知アドレス));
        }

        [Fact]
        public void 停止すると未保存の更新を保存してログを閉じる()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info|cmt|doc1");
            s.端末.送信("tanaka", "COMND", "save");
            s.端末.受信("saved. entry count was 1.");
            // The delete follows the explicit save, so f1|n1 can leave the file only through the
            // save on stop.
            s.端末.送信("tanaka", "CLIENT", "deldocumentinfo|f1|n1");
            s.端末.受信("deleted");
            s.停止();
            Assert.DoesNotContain("f1|n1", File.ReadAllText(s.保存ファイル));
            Assert.Contains("server program finished", ログ(s.フォルダ));
        }

        [Fact]
        public void ログはログの場所の月別ファイルに書き_保存月数前の月を消す()
        {
            string ログの場所 = Path.Combine(s.フォルダ, "ログ");
            // A file for the month three months back must be gone after a start and stop with
            // ログ保存月数 3, leaving only this month's file.
            string 古いログ = Path.Combine(ログの場所, "messageLog" + DateTime.Today.AddMonths(-3).ToString("yyyyMM") + ".TXT");
            Directory.CreateDirectory(ログの場所);
            File.WriteAllText(古いログ, "");
            s.設定["ログの場所"] = ログの場所;
            s.設定["ログ保存月数"] = "3";
            s.開始();
            s.停止();
            Assert.Contains("文書追跡管理サービス version", ログ(ログの場所));
            Assert.False(File.Exists(古いログ));
            Assert.Equal(new[] { Path.Combine(ログの場所, "messageLog" + DateTime.Today.ToString("yyyyMM") + ".TXT") }, Directory.GetFiles(ログの場所));
        }

        static string ログ(string フォルダ)
        {
            // FileShare.ReadWrite lets the log be read while the service may still hold it open,
            // and the text is decoded as Shift-JIS.
            using (FileStream stream = new FileStream(Path.Combine(フォルダ, "messageLog" + DateTime.Today.ToString("yyyyMM") + ".TXT"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("Shift-Jis")))
                return reader.ReadToEnd();
        }
    }
}
