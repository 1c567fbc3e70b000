/*
 * Launches fuyomi.exe after an optional self-update. The local version is read from data\ver.txt,
 * the server's version list is fetched, and on a mismatch the user may download a new exe before
 * it is started. Main sets the order: instance check, GetLocalVersion (which can switch URL to the
 * beta channel), a wait for the exe to become writable, the version request, DownLoad, then
 * launch. URL and _local_version are static state that GetLocalVersion sets and that Main and
 * DownLoad read, so GetLocalVersion must run first. Errors are caught and shown in message boxes
 * and on the console.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using System.IO;
using System.Net;
using System.Text;

namespace fuyomi_start
{
    static class Program
    {
        /// <summary>
        /// Decides whether the online update runs; Main clears it and sets it back only once
        /// fuyomi.exe can be opened for writing.
        /// </summary>
        static bool _auto = true;
        /// <summary>
        /// Base address for both the version query and downloaded files; GetLocalVersion replaces
        /// it with URL_beta when the stored version starts with "b".
        /// </summary>
        public static string URL = "http://updates.example/app/f/1/";
        public const string URL_beta = "http://updates.example/app/f/b/";
        public const string URL_100 = "http://updates.example/app/f/1/";
        /// <summary>
        /// Stays empty when data\ver.txt cannot be read, so any reply whose first line is not empty
        /// differs from it and is offered as an update.
        /// </summary>
        static string _local_version = "";
        static bool _beta = false;

        public static bool PrevInstance()
        {
            string procName = Process.GetCurrentProcess().ProcessName;
            // The count includes this process, so more than one means another process with the
            // same name as this launcher is running.
            if (Process.GetProcessesByName(procName).Length > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // 起動制御
            if (PrevInstance())
            {
                MessageBox.Show("多重起動はできません。");
                Application.Exit();
                return;
            }

            try
            {
                GetLocalVersion(); // ローカルのバージョンを取得

                const int RETRY_COUNT = 10; // 最大何回試すか

                string fn = "fuyomi.exe";
                // Without the exe the update is skipped, and the later Process.Start fails into
                // its own catch.
                if (!File.Exists(fn))
                {
                    _auto = false;
                    MessageBox.Show("バージョンアップに失敗しました");
                }
                else
                {
                    // 別ソフトが開いているなら先に閉じるのを待つ
                    _auto = false;
                    // Opening for write fails while fuyomi.exe is running, so this polls once a
                    // second, for at most ten tries; if no try succeeds, _auto stays false and the
                    // update is skipped, but the launch is still attempted.
                    for (int i = 0; i < RETRY_COUNT; i++)
                    {
                        try
                        {
                            FileStream fs = new FileStream(fn, FileMode.Open, FileAccess.Write);
                            fs.Close();
                            _auto = true;
                            break;
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }

                if (_auto)
                {
                    // Example: local version 1.2 gives URL + "ver.php?v=1.2"; the first line of
                    // the reply is taken as the newest version.
                    string ver_url = URL + "ver.php?v=" + _local_version;

                    // リスト取得
                    WebClient get_list = new WebClient();
                    get_list.Encoding = System.Text.Encoding.Default;
                    string res = get_list.DownloadString(ver_url);
                    get_list.Dispose();

                    // Splits only on '\n', so each entry keeps any other characters that precede
                    // the newline.
                    string[] lines = res.Split(new Char[] { '\n' });
                    if (lines.Length > 0)
                    {

                        // 最新バージョン取得
                        string new_version = lines[0];

                        // Any difference counts as an update, not only a higher version; this is
                        // plain string inequality.
                        if (_local_version != new_version)
                        {
                            // 更新確認
                            string ask_versions = "\n現在:" + _local_version + " → 最新：" + new_version;
                            string done_versions = "\n" + _local_version + " → " + new_version;
                            DialogResult result =
                               MessageBox.Show("最新バージョンに更新しますか？" + ask_versions,
                                               "バージョンアップ",
                                               MessageBoxButtons.YesNo,
                                               MessageBoxIcon.Question);
                            if (result == DialogResult.Yes)
                            {

                                string target_fn = "";
                                // Sums DownLoad's 0 or 1 results, so any value above zero means at
                                // least one download failed.
                                int ng = 0;
                                int cycle = 0;
                                // 本体更新
                                foreach (string s in lines)
                                {

                                    // 1行目はバージョン情報なのでexe本体を対象にする
                                    if (cycle == 0)
                                    {
                                        target_fn = "fuyomi.exe";
                                    }
                                    else
                                    {
                                        target_fn = s;
                                    }

                                    // ダウンロード
                                    ng += DownLoad(target_fn);

                                    cycle++;
                                    // cycle is at least 1 here, so the loop ends after its first
                                    // pass and only fuyomi.exe is downloaded; later lines of the
                                    // list are not reached.
                                    if (cycle > 0)
                                    {
                                        break;
                                    }


                                }

                                // 新バージョン情報の保存

                                if (ng > 0)
                                {
                                    MessageBox.Show("バージョンアップに失敗しました\n考えられる原因：既にソフトが起動している\n解決策；ソフトを終了する");
                                }
                                else
                                {
                                    // The version file is rewritten only when every download
                                    // succeeded, so a failed update is offered again on the next
                                    // start.
                                    StreamWriter sw = new StreamWriter(@"data\ver.txt", false, System.Text.Encoding.Default);
                                    sw.Write(new_version);
                                    sw.Close();

                                    MessageBox.Show("最新バージョンに更新しました" + done_versions,
                                                    "更新完了",
                                                    MessageBoxButtons.OK);
                                }
                            }
                        }
                        else
                        {
                            // バージョンが最新の場合
                            MessageBox.Show("最新バージョンです。");
                        }


                    }
                }

                // ソフト起動の部分
                try
                {
                    // Runs whether or not an update happened, but an exception in the update steps
                    // above jumps to the outer catch and skips the launch.
                    System.Diagnostics.Process.Start("fuyomi.exe");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    MessageBox.Show("起動できませんでした");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                MessageBox.Show("バージョンアップに失敗しました");
            }

            Application.Exit(); // 一旦起動側は終了して再起動させる
        }


        /// <summary>
        /// Fetches URL + fn into fn.tmp and copies it over the target only after the whole body has
        /// arrived. Returns 0 on success and 1 on any exception, which Main adds into ng.
        /// </summary>
        private static int DownLoad(string fn)
        {
            System.IO.Stream readStream = null;
            System.IO.FileStream writeStream = null;

            try
            {
                string xUrl = URL + fn;
                // A server path such as "data/a.txt" becomes "data\a.txt", which is resolved
                // relative to the working directory.
                string xFileName = fn.Replace("/", @"\");


                System.Net.HttpWebRequest hwrq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(xUrl);
                System.Net.HttpWebResponse hwrp = (System.Net.HttpWebResponse)hwrq.GetResponse();

                readStream = hwrp.GetResponseStream();
                // 途中で切れても本体を壊さないよう、一時ファイルに受け取ってから置き換える
                writeStream =
                  new System.IO.FileStream(xFileName + ".tmp",
                              System.IO.FileMode.Create,
                              System.IO.FileAccess.Write);

                byte[] wbuf = new byte[1024];
                int len;
                while (true)
                {
                    len = readStream.Read(wbuf, 0, wbuf.Length);
                    if (len == 0)
                    {
                        break;
                    }

                    writeStream.Write(wbuf, 0, len);
                }

                // ContentLength is -1 when the server sends no length, so the size check only
                // applies when one is known; a short body throws, the catch returns 1, and the
                // existing file is left as it was.
                if (hwrp.ContentLength >= 0 && writeStream.Length != hwrp.ContentLength)
                {
                    throw new IOException("ダウンロードが途中で切れました");
                }
                writeStream.Close();
                readStream.Close();
                File.Copy(xFileName + ".tmp", xFileName, true);
                File.Delete(xFileName + ".tmp");

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Also runs after the explicit closes on success; closing an already closed stream
                // again has no effect.
                if (writeStream != null) writeStream.Close();
                if (readStream != null) readStream.Close();
            }

            return 0;
        }

        /// <summary>
        /// Reads only the first line of data\ver.txt. A missing file is caught and leaves
        /// _local_version empty. An empty file makes ReadLine return null, so the Length check
        /// throws, is caught, and leaves _local_version null. A leading "b" selects the beta URL.
        /// </summary>
        public static void GetLocalVersion()
        {
            try
            {
                StreamReader sr = new StreamReader(@"data\ver.txt", Encoding.Default);
                _local_version = sr.ReadLine();
                sr.Close();

                if (_local_version.Length > 0)
                {
                    if (_local_version.Substring(0, 1) == "b")
                    {
                        _beta = true;
                        URL = URL_beta;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
