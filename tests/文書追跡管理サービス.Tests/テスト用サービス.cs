/*
 * Test harness that runs the built service as a real process. テスト用サービス copies the executable and
 * CommonParameter.xml into a fresh temp folder and writes a config from the original plus 設定 and
 * the メールサーバー port. It then launches the service under mono-service, optionally with a faked
 * clock. Readiness is a new start mail arriving at the aiosmtpd-based メールサーバー; only after that
 * does a 端末 open a loopback UDP socket and send connect. 設定 must be filled before 開始, and 停止 or
 * Dispose ends the process; 待つ is the shared polling loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace 文書追跡管理サービス.Tests
{
    /// <summary>
    /// 自分用のフォルダに置いたサービスを、mono-service で起動・停止する
    /// </summary>
    sealed class テスト用サービス : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each instance's copies, lock file, saved data and logs apart.
        /// </summary>
        public readonly string フォルダ = Path.Combine(Path.GetTempPath(), "doctrack" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The UDP command port also appears in both notification addresses, so mail from different
        /// instances can be told apart, e.g. port 40000 gives start40000@localhost.
        /// </summary>
        public readonly int 受信ポート = 空きポート();
        static readonly string 元 = AppDomain.CurrentDomain.BaseDirectory;     //ビルドされたサービスと、その設定ファイルの場所
        /// <summary>
        /// Setting names mapped to values written into the copied config by 開始; tests change it
        /// before calling 開始.
        /// </summary>
        public readonly Dictionary<string, string> 設定 = new Dictionary<string, string>();
        public 端末 端末;
        readonly メールサーバー smtp;
        Process process;

        public テスト用サービス(メールサーバー smtp)
        {
            this.smtp = smtp;
            Directory.CreateDirectory(フォルダ);
            foreach (string name in new[] { "文書追跡管理サービス.exe", "CommonParameter.xml" })
                File.Copy(Path.Combine(元, name), Path.Combine(フォルダ, name));
            設定["受信ポート"] = 受信ポート.ToString();
            設定["開始通知アドレス"] = 開始通知アドレス;
            設定["障害通知アドレス"] = 障害通知アドレス;
        }

        public string 開始通知アドレス => "start" + 受信ポート + "@localhost";
        public string 障害通知アドレス => "failure" + 受信ポート + "@localhost";
        public string 保存ファイル => Path.Combine(フォルダ, "SavedRcvData.xml");

        /// <summary>開始メールが届くまで待ち、connect して、ログが返るようにする</summary>
        public void 開始(string 日時 = null)
        {
            // Always reads the config beside the test binaries, not the copy, so each start writes
            // a fresh file from the original plus the current 設定.
            XDocument config = XDocument.Load(Path.Combine(元, "文書追跡管理サービス.exe.config"));
            // Keys in 設定 without a matching setting element are silently ignored.
            foreach (XElement setting in config.Descendants("setting"))
                if (設定.ContainsKey((string)setting.Attribute("name")))
                    setting.Element("value").Value = 設定[(string)setting.Attribute("name")];
            // Single throws unless the config has exactly one network element.
            config.Descendants("network").Single().SetAttributeValue("port", smtp.ポート);
            config.Save(Path.Combine(フォルダ, "文書追跡管理サービス.exe.config"));

            // Counting before launch lets the wait detect a new mail even when an earlier start of
            // this instance already sent one, as in 停止 followed by 開始.
            int 開始メール数 = smtp.件数(開始通知アドレス);
            // --no-daemon keeps mono-service in the foreground so process tracks the service, and
            // -l puts the lock file inside the private folder.
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(フォルダ, "lock") + " " + Path.Combine(フォルダ, "文書追跡管理サービス.exe")) { UseShellExecute = false, WorkingDirectory = フォルダ };
            if (日時 != null)       //サービスの時計だけを、libfaketime で日時から進める
            {
                // Takes the first multiarch directory under /usr/lib that holds
                // faketime/libfaketime.so.1; First throws if none does. The @ form starts the
                // clock at 日時 and lets it run on.
                info.EnvironmentVariables["LD_PRELOAD"] = Directory.GetDirectories("/usr/lib", "*-linux-gnu").Select(d => Path.Combine(d, "faketime", "libfaketime.so.1")).First(File.Exists);
                info.EnvironmentVariables["FAKETIME"] = "@" + 日時;
            }
            process = Process.Start(info);
            // Up to about 30 seconds, i.e. 300 polls of 100 ms.
            Assert.True(待つ(() => smtp.件数(開始通知アドレス) > 開始メール数), "開始メールが届かない");
            端末 = new 端末(受信ポート);
            // The reply ending in " connected" is read here so later 受信 calls in tests don't see
            // it.
            端末.送信("tanaka", "COMND", "connect");
            端末.受信(" connected");
        }

        public void 停止()
        {
            // SIGTERM through the kill command lets the service shut down normally, unlike
            // Process.Kill.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            Assert.True(process.WaitForExit(30000), "停止しない");
            端末.Dispose();
        }

        public bool 終了を待つ() => process.WaitForExit(30000);

        public void Dispose()
        {
            // 端末 is still null if 開始 never got as far as creating it.
            if (process != null && !process.HasExited) process.Kill();
            端末?.Dispose();
            Directory.Delete(フォルダ, true);
        }

        public static bool 待つ(Func<bool> 条件)
        {
            // After up to 300 polls 100 ms apart, the condition is evaluated once more so the
            // result reflects the final state.
            for (int i = 0; i < 300 && !条件(); i++) Thread.Sleep(100);
            return 条件();
        }

        public static int 空きポート()
        {
            // Binding port 0 makes the OS pick a free loopback port, which is read and released
            // for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// コマンドを送り、返ってくる行を読むクライアント
    /// </summary>
    sealed class 端末 : IDisposable
    {
        readonly UdpClient udp;
        readonly int 宛先;

        public 端末(int 宛先, int 自ポート = 0)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 自ポート));
            // Receive throws SocketException after 15 seconds without data, which 受信 turns into
            // TimeoutException.
            udp.Client.ReceiveTimeout = 15000;
            this.宛先 = 宛先;
        }

        public int ポート => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

        public void 送信(string 利用者, string 種別, string コマンド, string 時刻 = null)
        {
            // One datagram "time|user|kind|1.0|command"; without 時刻 the local time is used, e.g.
            // "12/01 10:00:00|tanaka|COMND|1.0|connect".
            byte[] data = Encoding.UTF8.GetBytes((時刻 ?? DateTime.Now.ToString("MM/dd HH:mm:ss")) + "|" + 利用者 + "|" + 種別 + "|1.0|" + コマンド);
            udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 宛先));
        }

        /// <summary>終わりの行までに届いた行。受信(⇒)と送信(←)の記録は除く</summary>
        public List<string> 受信(string 終わり)
        {
            List<string> lines = new List<string>();
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    string line = Encoding.UTF8.GetString(udp.Receive(ref from));
                    if (line.StartsWith("⇒") || line.StartsWith("←")) continue;
                    lines.Add(line);
                    // Matches the end of the line, so "|doc1" ends the read at any record for that
                    // document.
                    if (line.EndsWith(終わり)) return lines;
                }
            }
            catch (SocketException)
            {
                // Lists what did arrive, which shows why the ending was missed.
                throw new TimeoutException("「" + 終わり + "」が来ない。届いた行: " + string.Join(" / ", lines));
            }
        }

        public void Dispose() => udp.Close();
    }

    /// <summary>
    /// aiosmtpd を起動し、届いたメールを Maildir に受ける
    /// </summary>
    public sealed class メールサーバー : IDisposable
    {
        public readonly int ポート = テスト用サービス.空きポート();
        readonly string メールボックス = Path.Combine(Path.GetTempPath(), "mail" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public メールサーバー()
        {
            // The Mailbox handler stores each message as a file under the Maildir at メールボックス.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l localhost:" + ポート + " -c aiosmtpd.handlers.Mailbox " + メールボックス) { UseShellExecute = false });
            // Polls until a TCP connect succeeds; the result is not checked, so a server that
            // never starts shows up later as missing mail.
            テスト用サービス.待つ(() =>
            {
                try { using (new TcpClient("localhost", ポート)) return true; }
                catch (SocketException) { return false; }
            });
        }

        public int 件数(string 宛先)
        {
            string 新着 = Path.Combine(メールボックス, "new");
            // Counts files in the Maildir new folder containing "X-RcptTo: " plus the address, and
            // 0 before the first message creates the folder.
            return Directory.Exists(新着) ? Directory.GetFiles(新着).Count(f => File.ReadAllText(f).Contains("X-RcptTo: " + 宛先)) : 0;
        }

        public void Dispose()
        {
            process.Kill();
            if (Directory.Exists(メールボックス)) Directory.Delete(メールボックス, true);
        }
    }
}
