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
        readonly メールサーバー smtp;
        readonly テスト用サービス s;

        public 文書追跡管理サービスTests(メールサーバー smtp)
        {
            this.smtp = smtp;
            s = new テスト用サービス(smtp);
        }

        public void Dispose() => s.Dispose();

        string 自分 => "127.0.0.1+" + s.端末.ポート + "|";

        [Fact]
        public void J1_起動すると開始メールを送り_受信ポートでコマンドを受ける()
        {
            s.開始();
            Assert.Equal(1, smtp.件数(s.開始通知アドレス));
            s.端末.送信("tanaka", "COMND", "help");
            Assert.Equal(" stat, terminate, abort, connect, disconnect, list, listkey, count, save, help, deldocumentinfo ff|nn, logincount, loginname, flush, version, purge", s.端末.受信("purge").Last());
        }

        [Fact]
        public void J12_停止すると未保存の更新を保存してログを閉じる()
        {
            s.開始();
            s.端末.送信("tanaka", "CLIENT", "putdocumentinfo|f1|n1|info|cmt|doc1");
            s.端末.送信("tanaka", "COMND", "save");
            s.端末.受信("saved. entry count was 1.");
            s.端末.送信("tanaka", "CLIENT", "deldocumentinfo|f1|n1");
            s.端末.受信("deleted");
            s.停止();
            Assert.DoesNotContain("f1|n1", File.ReadAllText(s.保存ファイル));
            Assert.Contains("server program finished", ログ(s.フォルダ));
        }

        [Fact]
        public void J13_ログはログの場所の月別ファイルに書き_保存月数前の月を消す()
        {
            string ログの場所 = Path.Combine(s.フォルダ, "ログ");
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
            using (FileStream stream = new FileStream(Path.Combine(フォルダ, "messageLog" + DateTime.Today.ToString("yyyyMM") + ".TXT"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("Shift-Jis")))
                return reader.ReadToEnd();
        }
    }
}
