/*
 * Runs as a Windows service that keeps a table of document-tracking entries in memory, fed by
 * pipe-delimited UDP messages. A receive thread prefixes each datagram with its sender's address
 * and port and queues it. A single process thread dequeues each entry and dispatches it by its
 * command field; it reads and changes Dic and the login table, and replies by UDP. The timers do
 * not touch the table themselves: they send save and purge commands to the service's own port, so
 * that work runs on the process thread. Dic is copied into a DataSet and written to XML after
 * enough changes, on a save command, on stop and on failure; it is reloaded at start with expired
 * entries dropped. Log lines go to a monthly Shift-JIS file and, while a connect command is in
 * effect, also to the connecting endpoint.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Data;

namespace 文書追跡管理サービス
{
    public class 文書追跡管理サービス : ServiceBase
    {
        /// <summary>
        /// 移行パラメータは、OnStartでreadする
        /// </summary>
        private string version;
        #region 人が同時作業する場合は、間違わないように
        private readonly int 受信ポート = Properties.Settings.Default.受信ポート;
        #endregion
        private readonly string 暫定監視ポート = Properties.Settings.Default.暫定監視ポート;
        private readonly int 保存までの受信数 = Properties.Settings.Default.保存までの受信数;
        private readonly string 保存日数 = Properties.Settings.Default.保存日数;
        private readonly int ログ保存月数 = Properties.Settings.Default.ログ保存月数;
        private readonly int パージ時刻 = Properties.Settings.Default.パージ時刻;
        private readonly string 開始通知アドレス = Properties.Settings.Default.開始通知アドレス;
        private readonly string 障害通知アドレス = Properties.Settings.Default.障害通知アドレス;
        private readonly int 保存間隔_分 = Properties.Settings.Default.保存間隔_分;
        private readonly string 保存パラメータの場所 = Properties.Settings.Default.保存パラメータの場所;
        private readonly string ログの場所 = Properties.Settings.Default.ログの場所;


        /// <summary>
        /// Holds received messages as "address+port|payload" strings. It is shared by the receive
        /// and process threads, and each Enqueue and Dequeue happens under lock(que).
        /// </summary>
        Queue<string> que = new Queue<string>();
        string rectext;
        string command;
        /// <summary>
        /// The receive thread sets this after each enqueue, and once more at shutdown. That wakes a
        /// process thread blocked in WaitOne on an empty queue, so it can recheck the queue and
        /// done.
        /// </summary>
        AutoResetEvent dataEvent = new AutoResetEvent(false);
        Thread procedurethread;
        Thread messagethread;
        /// <summary>
        /// Loop flag for both threads, set by OnStop; volatile makes the threads read its current
        /// value.
        /// </summary>
        volatile bool done = false;
        IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
        UdpClient UDP;
        string hostname = Environment.MachineName;
        /// <summary>
        /// Keyed by message fields 3 and 2 joined with a space, with fields 1 and 4 as the value.
        /// putLog start adds entries and putLog fin removes them.
        /// </summary>
        Dictionary<string, string> logined = new Dictionary<string, string>();
        FileStream stm;
        StreamWriter w;
        #region 保存パラメータ
        string savedtable;
        TimerCallback SaveCallback;
        Timer SaveTimer;
        /// <summary>
        /// Counts table changes since the last saveTable. The process thread saves once the count
        /// exceeds 保存までの受信数; the save command forces this by setting it one past the threshold.
        /// </summary>
        private int 更新cnt = 0;
        /// <summary>
        /// Persistence form of Dic: table 0 has key and value columns and is rebuilt from Dic
        /// before every write or purge.
        /// </summary>
        private DataSet ds = new DataSet();
        /// <summary>
        /// Document entries keyed by "path|name", taken from message fields 6 and 7. Each value is
        /// a whole message, including the leading sender endpoint, so value field 1 is its time
        /// stamp and field 2 its sender field.
        /// </summary>
        private Dictionary<string, string> Dic = new Dictionary<string, string>();
        #endregion
        TimerCallback PurgeCallback;
        Timer PurgeTimer;
        /// <summary>
        /// While true, log also sends every formatted line to connectedRemotePoint, the
        /// "address+port" stored by the last connect command.
        /// </summary>
        bool connected = false;
        string myEndPoint;
        ShortPathList shortPathList;

        string quetext;
        string connectedRemotePoint;

        /// <summary>Required designer variable.</summary>
        private IContainer components = null;

        public 文書追跡管理サービス()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {

            // An empty setting falls back to the program's base folder; a trailing backslash is
            // then removed from both folders.
            string 保存先 = ログの場所 == "" ? System.AppDomain.CurrentDomain.BaseDirectory : ログの場所;
            string パラメータ保存先 = 保存パラメータの場所 == "" ? System.AppDomain.CurrentDomain.BaseDirectory : 保存パラメータの場所;

            if (保存先.EndsWith(@"\")) 保存先 = 保存先.Remove(保存先.Length - 1);
            if (パラメータ保存先.EndsWith(@"\")) パラメータ保存先 = パラメータ保存先.Remove(パラメータ保存先.Length - 1);

            // Logging starts in messageLog000000.TXT. Its six digits never equal a real year and
            // month, so the first log call switches to the monthly file and deletes this one.
            stm = new FileStream(Path.Combine(保存先, @"messageLog000000.TXT"), FileMode.Append);
            w = new StreamWriter(stm, Encoding.GetEncoding("Shift-Jis"));
            savedtable = Path.Combine(パラメータ保存先, @"SavedRcvData.xml");

            version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            log("{0}文書追跡管理サービス version {1} {2}", System.Environment.NewLine, version, System.DateTime.Now);
            log("port number {0} Using.", 受信ポート);
            // The process thread can start before the socket exists: it uses UDP only for replies
            // and forwarding, and those need a queued message or a connect command first.
            procedurethread = new Thread(process);
            log("process thread is now start..");
            procedurethread.Start();
            // Address the timers use to send save and purge commands back to this service; udpsend
            // splits the "+" form.
            myEndPoint = "localhost+" + 受信ポート.ToString();
            // The socket must exist before messagereceive starts, because that thread calls
            // Receive on it.
            UDP = new UdpClient(受信ポート);
            messagethread = new Thread(messagereceive);
            messagethread.Priority = System.Threading.ThreadPriority.AboveNormal;
            log("recieving thread is now start..");
            messagethread.Start();
            setPurgeTimer();
            setSaveTimer();
            List<string> m_to = new List<string>();
            m_to.Add(開始通知アドレス);
            // The start mail goes out only after both threads and both timers are running.
            メール.send(m_to, @"文書追跡管理サービス開始", System.Environment.NewLine);
            w.Flush();
        }

        protected override void OnStop()
        {
            // Closing the socket makes the blocked Receive fail, which lets messagereceive see
            // done, wake the process thread and join it. Joining messagethread therefore waits for
            // both threads, including the final save, before the timers and the log file are
            // closed.
            log("server program is now finishing.. {0}", System.DateTime.Now);
            done = true;
            connected = false;
            UDP.Close();
            messagethread.Join();
            PurgeTimer.Dispose();
            SaveTimer.Dispose();
            log("server program finished {0}", System.DateTime.Now);
            w.Close();
            stm.Close();
        }

        private void setSaveTimer()
        {
            SaveCallback = new TimerCallback(SaveRoutine);
            // The first run and the period are both 保存間隔_分 minutes in milliseconds; for example, 5
            // gives 300000.
            SaveTimer = new Timer(SaveCallback, null, 保存間隔_分 * 60 * 1000, 保存間隔_分 * 60 * 1000);
        }

        /// <summary>
        /// Runs on a timer thread. It sends a save command to the service's own port instead of
        /// saving directly, so the table is written by the process thread. Nothing is sent while no
        /// change is pending.
        /// </summary>
        private void SaveRoutine(object state)
        {
            if (更新cnt > 0)
            {
                udpsend(myEndPoint, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + hostname + "|SERVR|" + version + "|save");
            }
        }

        private void setPurgeTimer()
        {
            // pbegin is the time until tomorrow's midnight plus パージ時刻 hours. With パージ時刻 3, at
            // 22:00 the first purge is 5 hours (18000000 ms) away, and at 01:00 it is 26 hours
            // away. The period of 86400000 ms is one day.
            PurgeCallback = new TimerCallback(PurgeRoutine);
            //次のパージ時刻までのmilisecond
            int pbegin = Convert.ToInt32((System.DateTime.Now.AddDays(1).Date.AddHours(パージ時刻) - System.DateTime.Now).TotalMilliseconds);
            PurgeTimer = new Timer(PurgeCallback, null, pbegin, 86400000);
        }

        private void PurgeRoutine(object state)
        {
            // Like SaveRoutine, this sends the purge through the queue so it runs on the process
            // thread.
            udpsend(myEndPoint, System.DateTime.Now.ToString("MM/dd HH:mm:ss") + "|" + hostname + "|SERVR|" + version + "|purge");
        }

        /// <summary>
        /// 受信メッセージをエンキューするスレッド
        /// 使用条件
        /// UDP.EnableBroadcast = true;  の設定が必要
        /// </summary>
        public void messagereceive()
        {
            try
            {
                log("receiving thread started.");
                done = false;
                UDP.EnableBroadcast = true;
                while (!done)
                {
                    try
                    {
                        // The endpoint is reset before each Receive, which fills it with the
                        // sender's address and port.
                        endPoint.Address = IPAddress.Any;
                        endPoint.Port = 0;
                        Byte[] text = UDP.Receive(ref endPoint);

                        rectext = Encoding.UTF8.GetString(text, 0, text.Length);
                        lock (que)
                        {
                            // The sender is prefixed as "address+port|", so field 0 of every
                            // queued entry is the reply endpoint that udpsend accepts.
                            que.Enqueue(endPoint.Address.ToString() + "+" + endPoint.Port.ToString() + "|" + rectext);
                        }
                        dataEvent.Set();
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        // After a socket error, including the one caused when OnStop closes the
                        // socket, the thread pauses briefly and then rechecks done.
                        Thread.Sleep(50);
                    }
                }
                // After the loop, done is set again and the event is signalled, so a process
                // thread waiting on an empty queue exits; this thread then waits for it to finish.
                done = true;
                dataEvent.Set();
                procedurethread.Join();

                log("receiving thread finished.");

            }
            catch (Exception e1) { errorcall(e1); }
        }

        private void process()
        {
            log("process thread started.");
            // The tracked folder list is loaded once and is used to shorten WATCH paths.
            shortPathList = ShortPathList.createInstance();
            if (File.Exists(savedtable))
            {
                // Loads entries written by saveTable. Expired rows are removed in the DataSet
                // before it is copied into Dic.
                ds.ReadXml(savedtable);
                if (ds.Tables.Count > 0)
                {
                    log("entry count in load file is {0}.", ds.Tables[0].Rows.Count);
                    log("purge count is {0}.", 期限超過分削除inDS());
                    datasetToDic();
                    log("dictionary set count was {0}.", Dic.Count);
                }
                else
                {
                    // When the saved file is missing or has no table, table 0 is created by hand
                    // with the key and value columns that dicToDS and the purge expect.
                    DataTable dt = new DataTable("RcvData");
                    ds.Tables.Add(dt);
                    dt.Columns.Add("key");
                    dt.Columns.Add("value");
                }
            }
            else
            {
                DataTable dt = new DataTable("RcvData");
                ds.Tables.Add(dt);
                dt.Columns.Add("key");
                dt.Columns.Add("value");
            }
            try
            {
                while (!done)
                {
                    // An empty queue blocks on the event. The loop retests done after each wake-up
                    // and drains the queue until it is empty, so several messages signalled by one
                    // Set are all handled.
                    if (que.Count == 0)
                    {
                        dataEvent.WaitOne();
                        continue;
                    }
                    lock (que)
                    {
                        quetext = que.Dequeue();
                    }

                    log("⇒{0}", quetext);

                    コマンド処理(quetext);

                    // Saves after more than 保存までの受信数 changes; with 100, the save happens on the
                    // 101st change. When stopping, any pending change is saved.
                    if (更新cnt > 保存までの受信数 || (done && 更新cnt > 0))
                    {
                        saveTable();
                        更新cnt = 0;
                    }
                }
                if (更新cnt > 0) saveTable();       //停止時は、WaitOneから抜けたまま終わるので、ここで保存する
                log("process thread finished.");
            }
            catch (Exception e1) { errorcall(e1); }
        }

        private void コマンド処理(string quetext)
        {
            // Fields split on "|": 0 is the sender "address+port", 1 the "MM/dd HH:mm:ss" time, 2
            // the sender field, 3 the kind compared with WATCH and COMND, 4 the version, 5 the
            // command, and 6 onward the arguments. A message with fewer than six fields raises an
            // exception that reaches errorcall.
            string[] phrases = quetext.Split('|');
            command = phrases[5];                                           //この先、コマンド=からの読み取りとする
            switch (command)
            {
                case "putLog":
                    // Missing putLog fields are ignored by the empty catch. start adds a login
                    // only once, and fin removes it only if it is present.
                    try
                    {
                        if (phrases[6] == "start")
                        {
                            if (!logined.ContainsKey(phrases[3] + " " + phrases[2])) { logined.Add(phrases[3] + " " + phrases[2], phrases[1] + " " + phrases[4]); }
                        }
                        else if (phrases[6] == "fin")
                        {
                            if (logined.ContainsKey(phrases[3] + " " + phrases[2])) { logined.Remove(phrases[3] + " " + phrases[2]); }
                        }
                    }
                    catch
                    {
                    }
                    break;
                case "logincount":
                    log("logined count are now {0}.", logined.Count);
                    break;
                case "loginname":
                    if (logined.Count == 0)
                    {
                        log("no logined now");
                        break;
                    }
                    foreach (string title in logined.Keys)
                    {
                        log("{0}", title + " " + logined[title]);
                    }
                    log("logined count are now {0}.", logined.Count);
                    break;
                case "putdocumentinfo":
                    if (phrases[3] == "WATCH")
                    {
                        // A WATCH path is replaced by the first configured folder it contains,
                        // upper-cased, and the stored value is the whole message rebuilt with that
                        // short path.
                        phrases[6] = shortPathList.toShortPath(phrases[6]);
                        if (phrases[6] == "")
                        {
                            log("該当の短パスなし");
                            break;
                        }
                        string key = phrases[6] + "|" + phrases[7];
                        try
                        {
                            // A duplicate key makes Add throw, and the catch overwrites the entry,
                            // so a WATCH update always replaces the stored one.
                            Dic.Add(key, deSplit(phrases, "|"));
                        }
                        catch
                        {
                            Dic[key] = deSplit(phrases, "|");
                        }
                        更新cnt++;

                    }
                    else
                    {
                        // Other senders use field 6 unshortened as the path part of the key.
                        string title = phrases[6] + "|" + phrases[7];
                        if (Dic.ContainsKey(title))
                        {
                            if (Dic[title].Split('|')[2] == phrases[2])    //担当者が同じの時のみ、更新する
                            {
                                Dic[title] = quetext;
                                更新cnt++;
                            }
                            else
                            {
                                // The entry belongs to another sender, so it is sent back to the
                                // requester unchanged in Dic. Every occurrence of putdocumentinfo
                                // is renamed statusofput, and the leading endpoint field is cut
                                // off.
                                string senttext = Dic[title];
                                senttext = senttext.Replace("putdocumentinfo", "statusofput");
                                udpsend(phrases[0], senttext.Substring(senttext.IndexOf("|") + 1));
                            }

                        }
                        else
                        {
                            Dic.Add(title, quetext);
                            更新cnt++;
                        }
                    }
                    break;
                case "getdocumentinfo":
                    foreach (string title in Dic.Keys)
                    {
                        // Matches the same path, a path below it (the stored path followed by a
                        // backslash), or the same name. For example, a stored "C:\A" matches a
                        // request for "C:\A\B". Only the first match in enumeration order is
                        // answered.
                        if (phrases[6] == title.Split('|')[0] || phrases[6].StartsWith(title.Split('|')[0] + @"\") || phrases[7] == title.Split('|')[1])
                        {
                            string senttext = Dic[title];
                            if (phrases[3] == "WATCH")      //監視の場合、返信ポートは暫定ポート
                            {
                                if (phrases[0].Split('+')[1] != "2224")   //障害対応ポートでは変えない
                                {
                                    phrases[0] = phrases[0].Split('+')[0] + "+" + 暫定監視ポート;
                                }
                                // The reply drops the stored leading endpoint, so it starts with
                                // the time field.
                                udpsend(phrases[0], senttext.Substring(senttext.IndexOf("|") + 1));
                            }
                            else
                            {
                                // Requests from senders other than WATCH only get the entry
                                // written to the log.
                                log("{0}", senttext);
                            }
                            break;
                        }

                    }
                    break;
                case "deldocumentinfo":
                    // Needs the path and name in fields 6 and 7. Only the stored sender or a COMND
                    // sender can delete, and a refused attempt logs nothing.
                    if (phrases.Length > 7)
                    {
                        string key = phrases[6] + "|" + phrases[7];
                        if (Dic.ContainsKey(key))
                        {
                            if (Dic[key].Split('|')[2] == phrases[2] || phrases[3] == "COMND")   //運用担当名と一致するか、COMNDからの場合は削除する
                            {
                                Dic.Remove(key);
                                log("deleted");
                                更新cnt++;
                            }
                        }
                        else
                        {
                            log("not deleted ");
                        }
                    }
                    else
                    {
                        log("deldocumentinfoのパラメータ不足です");
                    }
                    break;
                case "chgdocumentname":
                    {
                        bool changeflg = false;
                        foreach (string title in Dic.Keys)
                        {
                            // Matching works as in getdocumentinfo. The first match is re-keyed to
                            // the same path with the name from field 8, and every occurrence of
                            // the old name in the value is replaced.
                            if (phrases[6] == title.Split('|')[0] || phrases[6].StartsWith(title.Split('|')[0] + @"\") || phrases[7] == title.Split('|')[1])
                            {
                                changeflg = true;
                                string org = Dic[title];
                                Dic.Remove(title);
                                try
                                {
                                    // If the new key already exists, the removed entry is not
                                    // added back and only the duplicate is logged.
                                    Dic.Add(title.Split('|')[0] + @"|" + phrases[8], org.Replace(phrases[7], phrases[8]));
                                }
                                catch (ArgumentException)
                                {
                                    log("duplicate key = {0}", title.Split('|')[0] + @"|" + phrases[8]);
                                }
                                更新cnt++;
                                log("changed");
                                // The loop must end right after Dic is changed, because continuing
                                // to enumerate Keys after Remove and Add would throw.
                                break;
                            }
                        }
                        if (!changeflg)
                            log("not changed");
                    }
                    break;
                case "getdocumentname":
                    {
                        foreach (string senttext in Dic.Values)
                        {
                            // Looks for the first entry whose stored field 10 exists, is not empty
                            // and equals the requested name in field 6. The reply goes to the
                            // sender without the stored endpoint field.
                            if (senttext.Split('|').Length > 10 && senttext.Split('|')[10] != "" && phrases[6] == senttext.Split('|')[10])   //文書名が一致する場合
                            {
                                udpsend(phrases[0], senttext.Substring(senttext.IndexOf("|") + 1));
                                break;
                            }
                        }
                    }
                    break;
                case "replacecomment":
                    {
                        bool changeflg = false;
                        foreach (string title in Dic.Keys)
                        {
                            if (phrases[6] == title.Split('|')[0] || phrases[6].StartsWith(title.Split('|')[0] + @"\") || phrases[7] == title.Split('|')[1])
                            {
                                changeflg = true;
                                // Only fields 8 and 9 of the stored entry are replaced with the
                                // request's; all other fields are kept.
                                string[] phr = Dic[title].Split('|');
                                phr[8] = phrases[8];    //命令への提供情報
                                phr[9] = phrases[9];    //暫定コメント
                                Dic[title] = String.Join("|", phr);
                                更新cnt++;
                                log("comment changed");
                                break;
                            }
                        }
                        if (!changeflg)
                            log("no changable comment ");
                    }
                    break;
                case "count":
                    log("table entry count is {0}", Dic.Count);
                    break;
                case "version":
                    log("version is {0}", version);
                    break;
                case "help":
                    log(" stat, terminate, abort, connect, disconnect, list, listkey, count, save, help, deldocumentinfo ff|nn, logincount, loginname, flush, version, purge");
                    break;
                case "abort":
                    log("{0} {1} aborted", System.DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    // process catches this exception, so abort goes through errorcall: pending
                    // changes are saved and a failure mail is sent.
                    throw new Exception("abort");
                case "list":
                    foreach (string value in Dic.Values)
                    {
                        log("{0}", value);
                    }
                    log("");
                    log(" {0} entries listing end", Dic.Count);
                    break;
                case "listkey":
                    foreach (string title in Dic.Keys)
                    {
                        log("{0}", title);
                    }
                    log("");
                    log(" {0} keys listing end", Dic.Count);
                    break;
                case "stat":
                    log("{0} {1} stat", System.DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    break;
                case "connect":
                    connected = true;
                    // From now until disconnect, log lines are also sent to this sender's address
                    // and port.
                    connectedRemotePoint = phrases[0];
                    log("{0} {1} connected", System.DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    break;
                case "disconnect":
                    log("{0} {1} disconnected", System.DateTime.Now.ToString("MM/dd HH:mm:ss"), hostname);
                    connected = false;
                    break;
                case "save":
                    // Makes the threshold check in process save right after this command.
                    更新cnt = 保存までの受信数 + 1;
                    break;
                case "flush":
                    w.Flush();
                    break;
                case "purge":
                    // The purge works on the DataSet: Dic is copied out, expired rows are removed,
                    // and Dic is rebuilt from the remaining rows.
                    dicToDS();
                    log("purge count is {0}.", 期限超過分削除inDS());
                    datasetToDic();
                    log("dictionary entry count is {0}.", Dic.Count);
                    break;
                default:
                    log("command case error!: {0}", command);
                    break;
            }
        }



        /// <summary>
        /// Joins the parts with p between them and no trailing separator; for example, {"a","b"}
        /// gives "a|b", and an empty array gives an empty string.
        /// </summary>
        string deSplit(string[] phrases, string p)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var phrase in phrases)
            {
                sb.Append(phrase);
                sb.Append(p);
            }
            sb.Length -= sb.Length == 0 ? 0 : 1;
            return sb.ToString();
        }

        //(アプリ)ディクショナリ（ソフト）ー＞datatableにコピー
        private void dicToDS()
        {
            // ds.Clear removes the rows of every table but keeps table 0 and its columns, which
            // must already exist.
            ds.Clear();
            DataRow dr;
            foreach (string key in Dic.Keys)
            {
                dr = ds.Tables[0].NewRow();
                dr[0] = key;
                dr[1] = Dic[key];
                ds.Tables[0].Rows.Add(dr);
            }
        }

        //(アプリ)データテーブル(ソフト)ー＞ディクショナリにコピー
        private void datasetToDic()
        {
            Dic.Clear();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                // Duplicate keys in the table are skipped, so the first row wins.
                if (!Dic.ContainsKey(ds.Tables[0].Rows[i][0].ToString()))
                {
                    Dic.Add(ds.Tables[0].Rows[i][0].ToString(), ds.Tables[0].Rows[i][1].ToString());
                }
            }
        }

        private int 期限超過分削除inDS()
        {
            // Uses value field 1, the "MM/dd HH:mm:ss" time of the stored message, which has no
            // year.
            DataRowCollection rows = ds.Tables[0].Rows;
            int deletedcount = 0;
            // Runs backwards so that deleting a row cannot shift rows that are not yet checked.
            for (int i = rows.Count - 1; 0 <= i; i--)
            {
                string value = rows[i]["value"].ToString();
                // データを読み取る
                string 時刻 = value.Split('|')[1];
                string 月日 = 時刻.Remove(5);
                //月を取り出しておく
                string 月 = 月日.Remove(2);
                string 今年 = DateTime.Today.Year.ToString();
                string 昨年 = (DateTime.Today.Year - 1).ToString();
                string 年月日;
                //年付きの文字を作る。
                //もし、取り出した月が先なら、過去に持って行く処理を入れる。
                if (Int16.Parse(月) > DateTime.Today.Month)
                {
                    年月日 = 昨年 + "/" + 月日;
                }
                else
                {
                    年月日 = 今年 + "/" + 月日;
                }

                // A month later than the current one is taken as last year's; for example, month
                // 11 seen in month 2. An entry expires once today is more than 保存日数 days after its
                // day: with 30, an entry from day D is removed from day D+31 on.
                TimeSpan 保存期間 = TimeSpan.FromDays(Int32.Parse(保存日数));

                DateTime jikan = DateTime.Parse(年月日);
                if (DateTime.Today > (jikan + 保存期間))
                {
                    rows[i].Delete();
                    deletedcount++;
                }
            }
            return deletedcount;
        }

        private void saveTable()
        {
            dicToDS();
            // Only table 0 is written, in the layout that process reads back at start.
            ds.Tables[0].WriteXml(savedtable);
            log("saved. entry count was {0}.", ds.Tables[0].Rows.Count);
        }


        /// <summary>
        /// IPaddressAndPort has the form "host+port", and the text parts are joined with "|". A
        /// send failure is logged and not rethrown.
        /// </summary>
        private void udpsend(string IPaddressAndPort, params string[] text)
        {
            try
            {
                Byte[] data = Encoding.UTF8.GetBytes(String.Join("|", text));
                UDP.Send(data, data.Length, IPaddressAndPort.Split('+')[0], int.Parse(IPaddressAndPort.Split('+')[1]));
                log("←{0}←{1}", IPaddressAndPort, String.Join("|", text));
            }
            catch (Exception e)
            {
                log("UDP send exception : " + e.Message + Environment.NewLine);
            }
        }

        private void log(string editstring, params object[] editvalue)
        {
            // Each line is first forwarded to a connected endpoint and then written to the monthly
            // file.
            コマンドマネージャへ転送(editstring, editvalue);

            // The last ten characters of the file name are the year, the two-digit month and
            // ".TXT", so these six digits are compared with today's year and month, with month 3
            // written as "03".
            string 記録有月 = stm.Name.Substring(stm.Name.Length - 10, 6);
            string 記録対象 = DateTime.Today.Year.ToString() + DateTime.Today.Month.ToString("00");
            if (記録有月 == 記録対象)
            {
                w.WriteLine(editstring, editvalue);
            }
            else
            {
                string ログフォルダ = Path.GetDirectoryName(stm.Name);
                w.WriteLine("log file switched");
                w.Dispose();
                stm.Dispose();
                // On a change of month, the old file is closed and the new month's file is opened
                // in the same folder. Then the file from ログ保存月数 months back is deleted (with 3,
                // month 2's file when switching to month 5), along with the start-up file.
                stm = new FileStream(Path.Combine(ログフォルダ, @"messageLog" + DateTime.Today.Year.ToString() + DateTime.Today.Month.ToString("00") + ".TXT"), FileMode.Append);      //ファイル名に日付を付けて、通常のログ
                w = new StreamWriter(stm, Encoding.GetEncoding("Shift-Jis"));
                w.WriteLine(editstring, editvalue);
                File.Delete(Path.Combine(ログフォルダ, @"messageLog" + DateTime.Today.AddMonths(-1 * ログ保存月数).Year.ToString() + DateTime.Today.AddMonths(-1 * ログ保存月数).Month.ToString("00") + ".TXT"));
                File.Delete(Path.Combine(ログフォルダ, @"messageLog000000.TXT"));
            }


        }
        /// <summary>
        /// 暫定的にコマンドマネージャへログを送る。ただし、からの時は返って行かない
        /// </summary>
        private void コマンドマネージャへ転送(string editstring, params object[] editvalue)
        {
            // Sends only while connected, and any exception from formatting or sending is ignored.
            if (connected)
            {
                try
                {

                    Byte[] data = Encoding.UTF8.GetBytes(String.Format(editstring, editvalue));
                    UDP.Send(data, data.Length, connectedRemotePoint.Split('+')[0], int.Parse(connectedRemotePoint.Split('+')[1]));
                }
                catch { }
            }
        }

        /// <summary>
        /// プログラムが落ちずに終わるときは、対象をファイルに保管して、終了する。
        /// </summary>
        private void errorcall(Exception ex)
        {
            // Called from the catch blocks of both threads. It saves pending changes, mails the
            // message and stack trace to 障害通知アドレス, closes the log writer and the socket, then
            // throws, which ends the calling thread.
            if (更新cnt > 0)
            {
                saveTable();
                log("table saved before error fin.");
            }
            List<string> m_to = new List<string>();
            m_to.Add(障害通知アドレス);
            メール.send(m_to, @"文書追跡管理サーバー障害発生！！！！！！！", String.Format("{0}{2}{2}{1}", ex.Message, ex.StackTrace, Environment.NewLine));
            log("　{0}{2}{1}{2}　上記エラーが発生したためメールしました。", ex.Message, ex.StackTrace, Environment.NewLine);
            w.Close();
            UDP.Close();
            throw new Exception("エラー処理後の強制終了");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name under which the service runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "文書追跡管理サービス";
        }
    }
}
