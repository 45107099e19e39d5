/*
 * Reads the tracked folder names from CommonParameter.xml and maps a full path to the first of
 * those names that it contains.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace 文書追跡管理サービス
{
    class ShortPathList
    {       //共通パラメータファイルから、フォルダ一覧を作る
        /// <summary>
        /// The constructor sets this, so createInstance builds the list once and returns the same
        /// object after that.
        /// </summary>
        static ShortPathList instance;

        readonly string commonFolder = Properties.Settings.Default.commonparameterの場所;
        List<string> list = new List<string>();               //   共通パラメータの場所を指定するときには、指定先/box/app　となる。

        ShortPathList()
        {
            using (DataSet ds = new DataSet())
            {
                // An empty setting means the program's own base folder is used.
                string 場所 = commonFolder == @"" ? System.AppDomain.CurrentDomain.BaseDirectory : commonFolder;
                ds.ReadXml(Path.Combine(場所, @"CommonParameter.xml"));
                for (int i = 0; i < ds.Tables["追跡対象"].Rows.Count; i++)
                {
                    // Takes the second column of each row of table 追跡対象, keeping the order of the
                    // file.
                    list.Add(ds.Tables["追跡対象"].Rows[i].ItemArray[1].ToString());
                }
            }
            instance = this;
        }

        public static ShortPathList createInstance()
        {
            if (instance != null)
                return instance;
            else
            {
                return new ShortPathList();
            }

        }

        /// <summary>
        /// Returns the first entry, in file order, that longPath contains, upper-cased. For
        /// example, entry "Docs" in "C:\Docs\a.txt" gives "DOCS". The test is case-sensitive, and
        /// an empty string means no entry matched.
        /// </summary>
        public string toShortPath(string longPath)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (longPath.Contains(list[i]))     //元データの、距離が短くなる
                    return list[i].ToUpper();
            }
            return "";
        }
    }

}
