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
    }
}
