/*
 * Checks whether a set of remote data files may be installed and, if so, copies them into the
 * installed program's folder. A timer tick starts SetupProcess once. It finds the install folder
 * in the registry and reads an XML config that gives the file names and a minimum and maximum
 * allowed version. It then downloads and runs a helper executable to get the installed version,
 * which HVSP parses and compares. If the version is within range, the files are downloaded to temp
 * files, copied into the folder and the temp files are deleted. Every outcome ends with a message
 * shown on this form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Xml.Linq;
using System.Diagnostics;
using System.Threading.Tasks;

namespace HashHdsLoader
{
    public partial class Form1 : Form
    {
        private string filename;
        /// <summary>
        /// Set at the start of SetupProcess to the config URL, hashupdate_dir plus "/Download.xml".
        /// </summary>
        private string fileconfig_url;
        private string utility_url;
        const int sleeptime = 5000;
        /// <summary>
        /// Base URL read from application settings; each download URL is this value plus "/" and a
        /// file name.
        /// </summary>
        string hashupdate_dir = Properties.Settings.Default.HashUpdateDir;
        /// <summary>
        /// Raw text that the helper utility prints for "ver", trimmed of spaces and line breaks
        /// before it is parsed.
        /// </summary>
        string HashavshevetCurrentVersion = "";

        public Form1()
        {
            this.InitializeComponent();
            // The designer gives timer1 a 500 ms interval, so SetupProcess starts only once the
            // form exists and the message loop is running.
            this.timer1.Enabled = true;
        }

        /// <summary>
        /// Each failed step calls CloseWithMessage and returns. That method only shows the text;
        /// the form closes when the user clicks the button. Apart from the await on the utility's
        /// output, the downloads and copies run synchronously on the UI thread.
        /// </summary>
        protected async void SetupProcess()
        {
            this.fileconfig_url = this.hashupdate_dir + "/Download.xml";
            this.utility_url = this.hashupdate_dir + "/Wizpss.exe";
            //get hash path
            string Hash7Path = GetHash7Path();
            if (Hash7Path == "")
            {
                this.CloseWithMessage("החיפוש אחר התיקיה שבה הותקנה התוכנה נכשל.");
                return;
            }
            //get version info
            //read remote config file
            List<string> RemoteFilesNameList = new List<string>();
            string hashavshevet_version_min = "";
            string hashavshevet_version_max = "";
            // On failure the version strings usually stay "", which the next checks catch. If only
            // the "name" attribute is missing or empty, both versions are set but the list comes
            // back null; the null-list check further down handles that case.
            GetRemoteHdsNamesByConfig(fileconfig_url, ref hashavshevet_version_min, ref hashavshevet_version_max, ref RemoteFilesNameList);

            if (string.IsNullOrEmpty(hashavshevet_version_min))
            {
                this.CloseWithMessage("מידע על הגרסה לא התקבל");
                return;
            }
            if (string.IsNullOrEmpty(hashavshevet_version_max))
            {
                this.CloseWithMessage("מידע על הגרסה לא התקבל");
                return;
            }
            HVSP hvsp_version_min = new HVSP(hashavshevet_version_min);
            if (hvsp_version_min.IncorrectFormat)
            {
                this.CloseWithMessage("פרטי הגרסה שגויים");
                return;
            }
            HVSP hvsp_version_max = new HVSP(hashavshevet_version_max);
            if (hvsp_version_max.IncorrectFormat)
            {
                this.CloseWithMessage("פרטי הגרסה שגויים");
                return;
            }

            string utility_path = this.DownloadHashUtility(utility_url);
            if (string.IsNullOrEmpty(utility_path))
            {
                this.CloseWithMessage("הורדת כלי השירות Wizpss.exe נכשלה.");
                return;
            }
            //get installed version from the utility
            this.HashavshevetCurrentVersion = await GetHashVersion(utility_path);
            // The whole standard output is taken as the version text. Trimming removes the
            // trailing line break, so "8.33.28 SP2.1 HE\r\n" becomes a string HVSP can parse.
            this.HashavshevetCurrentVersion = this.HashavshevetCurrentVersion.Trim(' ', '\r', '\n');
            if (string.IsNullOrEmpty(this.HashavshevetCurrentVersion))
            {
                this.CloseWithMessage("מידע על הגרסה לא התקבל");
                return;
            }
            HVSP hashavshevet_version = new HVSP(this.HashavshevetCurrentVersion);
            if (hashavshevet_version.IncorrectFormat)
            {
                this.CloseWithMessage("פרטי הגרסה המותקנת שגויים");
                return;
            }
            // Compare returns 2 when the languages differ and -1 when the installed version is
            // older than the minimum. Example: installed "8.33.28 SP2.1 HE" against minimum
            // "8.33.28 SP2 HE" has equal versions and equal sp_first, and sp_second 1 > 0 gives 1,
            // so it passes.
            int cmp_result = HVSP.Compare(hashavshevet_version, hvsp_version_min);
            if (cmp_result == 2)
            {
                this.CloseWithMessage("הגרסה המותקנת אינה מתאימה לעדכון הקבצים. הקבצים לא יותקנו.");
                return;
            }
            if (cmp_result == -1)
            {
                this.CloseWithMessage("הגרסה המותקנת אינה מתאימה לעדכון הקבצים. הקבצים לא יותקנו.");
                return;
            }
            // Together with the minimum check, this accepts only min <= installed <= max with the
            // same language code in all three.
            cmp_result = HVSP.Compare(hashavshevet_version, hvsp_version_max);
            if (cmp_result == 2)
            {
                this.CloseWithMessage("הגרסה המותקנת אינה מתאימה לעדכון הקבצים. הקבצים לא יותקנו.");
                return;
            }
            if (cmp_result == 1)
            {
                this.CloseWithMessage("הגרסה המותקנת אינה מתאימה לעדכון הקבצים. הקבצים לא יותקנו.");
                return;
            }
            //download remote hds files
            if (RemoteFilesNameList == null)
            {
                this.CloseWithMessage("אין קבצים להורדה");
                return;
            }
            // DownloadHdsToTempFile replaces this list with one that is index-aligned with
            // RemoteFilesNameList and holds null for each failed download.
            List<string> ListTempFiles = new List<string>();
            DownloadHdsToTempFile(RemoteFilesNameList, ref ListTempFiles);

            List<string> HdsFilesNotExistOnTemp = new List<string>();

            // Failed downloads are moved to HdsFilesNotExistOnTemp, and their names are set to
            // null so the following loops skip those indexes while keeping the lists aligned.
            for (int i = 0; i < ListTempFiles.Count; i++)
            {
                if (ListTempFiles[i] == null)
                {
                    HdsFilesNotExistOnTemp.Add(RemoteFilesNameList[i]);
                    RemoteFilesNameList[i] = null;
                }
            }
            // Destinations are built by joining the install folder and the remote name. Nulls are
            // kept so index i still matches ListTempFiles[i].
            List<string> DstLocalFullPathList = new List<string>();
            foreach (string x in RemoteFilesNameList)
            {
                if (x == null)
                {
                    DstLocalFullPathList.Add(null);
                }
                else
                    DstLocalFullPathList.Add(Hash7Path + Path.DirectorySeparatorChar + x);
            }
            List<string> HdsFilesNotCopiedOnHashavshevet = new List<string>();
            List<string> HdsFilesCopiedOnHashavshevet = new List<string>();
            for (int i = 0; i < DstLocalFullPathList.Count; i++)
            {
                if (DstLocalFullPathList[i] == null)
                    continue;
                // A name such as "..\x.hds" resolves outside Hash7Path; it is recorded as not
                // copied instead of being written.
                if (!IsInsideFolder(Hash7Path, DstLocalFullPathList[i]))
                {
                    HdsFilesNotCopiedOnHashavshevet.Add(RemoteFilesNameList[i]);
                    continue;
                }
                try
                {
                    // Overwrites an existing file of the same name; any copy error only marks that
                    // one file as failed.
                    File.Copy(ListTempFiles[i], DstLocalFullPathList[i], true);
                    HdsFilesCopiedOnHashavshevet.Add(RemoteFilesNameList[i]);
                }
                catch (Exception)
                {
                    HdsFilesNotCopiedOnHashavshevet.Add(RemoteFilesNameList[i]);
                    continue;
                }
            }
            // Deletion errors are ignored so that one locked temp file does not stop cleanup of
            // the others.
            for (int i = 0; i < ListTempFiles.Count; i++)
            {
                if (ListTempFiles[i] == null)
                    continue;
                try
                {
                    File.Delete(ListTempFiles[i]);
                }
                catch (Exception)
                {
                    continue;
                }
            }
            string message = "";
            // Any failed download or copy gives the failure message. An empty name list (for
            // example a name attribute of only ",;") reaches here with no failures and reports
            // success.
            if (HdsFilesNotExistOnTemp.Count > 0 || HdsFilesNotCopiedOnHashavshevet.Count > 0)
            {
                message = "התקנת הקבצים נכשלה";
            }
            else
                message = "הקבצים הותקנו בהצלחה";

            CloseWithMessage(message);
        }

        /// <summary>
        /// A separator is added after the normalized base so that "C:\App" does not match
        /// "C:\AppX\f.hds". The comparison ignores case, and a path that GetFullPath rejects yields
        /// false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string fullPath)
        {
            try
            {
                string basePath = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string target = Path.GetFullPath(fullPath);
                return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each file goes to its own new temp file from Path.GetTempFileName. The result has one
        /// entry per input name in the same order, null where the download threw. Returns false if
        /// any download failed.
        /// </summary>
        private bool DownloadHdsToTempFile(List<string> filenames, ref List<string>  ListTempFiles)
        {
            bool succesful = true;
            ListTempFiles = new List<string>();
            foreach (string filename in filenames)
            {
                string url = $"{this.hashupdate_dir}/{filename}";
                string downloadpath = Path.GetTempFileName();
                try
                {
                    // Sets the process-wide protocol to TLS 1.2 before each request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    WebClient client = new WebClient();
                    client.Headers.Add(HttpRequestHeader.UserAgent, "Other");
                    client.Headers.Add(HttpRequestHeader.Accept, "application/octet-stream");
                    client.DownloadFile(url, downloadpath);
                    ListTempFiles.Add(downloadpath);
                }
                catch (Exception)
                {
                    ListTempFiles.Add(null);
                    succesful = false;
                }
            }
            return succesful;
        }

        /// <summary>
        /// GetTempFileName creates an empty .tmp file. After the download, that file is renamed to
        /// the same name with ".exe" in the temp folder. Returns that path, or "" after removing
        /// the .tmp file if the download or rename fails.
        /// </summary>
        private string DownloadHashUtility(string utility_url)
        {
            string downloaded_file_path = "";
            string downloaded_file_name = Path.GetTempFileName();
            string downloaded_file_name_change = Path.GetFileNameWithoutExtension(downloaded_file_name);
            string downloaded_dir_path = Path.GetDirectoryName(downloaded_file_name);
            string change_extention_file_name = Path.Combine(downloaded_dir_path, downloaded_file_name_change + ".exe");

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                WebClient client = new WebClient();
                client.Headers.Add(HttpRequestHeader.UserAgent, "Other");
                client.Headers.Add(HttpRequestHeader.Accept, "application/octet-stream");
                client.DownloadFile(utility_url, downloaded_file_name);
                File.Move(downloaded_file_name, change_extention_file_name);
                downloaded_file_path = change_extention_file_name;
            }
            catch (Exception)
            {
                downloaded_file_path = "";
                if (File.Exists(downloaded_file_name))
                    File.Delete(downloaded_file_name);
            }
            return downloaded_file_path;
        }

        /// <summary>
        /// Runs the utility with the argument "ver" and returns all of its standard output. The
        /// output is read to the end before WaitForExit, so a full pipe buffer cannot leave both
        /// sides waiting. The utility file is then deleted and any error from that is ignored.
        /// </summary>
        private static async Task<string> GetHashVersion(string UtilityFilePath)
        {
            Process process = new Process();
            var pinfo = new ProcessStartInfo();
            pinfo.FileName = UtilityFilePath;
            pinfo.Arguments = "ver";
            pinfo.UseShellExecute = false;
            pinfo.RedirectStandardOutput = true;
            process.StartInfo = pinfo;
            process.EnableRaisingEvents = true;
            process.Start();

            var result = await process.StandardOutput.ReadToEndAsync();
            process.WaitForExit();
            process.Dispose();

            try
            {
                File.Delete(UtilityFilePath);
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Uses only the first "hdsfile" element under the XML root. A missing attribute throws
        /// NullReferenceException, which the catch turns into a null list. Version values read
        /// before the throw stay set.
        /// </summary>
        private static void GetRemoteHdsNamesByConfig(string fileconfig_url, ref string hashavshevet_version_min, ref string hashavshevet_version_max, ref List<string> namelist)
        {
            string temppath = Path.GetTempFileName();
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                WebClient client = new WebClient();
                client.Headers.Add(HttpRequestHeader.UserAgent, "Other");
                client.Headers.Add(HttpRequestHeader.Accept, "text/xml");
                client.DownloadFile(fileconfig_url, temppath);
                XElement root = XElement.Load(temppath).Elements("hdsfile").FirstOrDefault();
                if (root == null)
                    namelist = null;
                else
                {
                    hashavshevet_version_min = root.Attribute("hashavshevet-version-min").Value.Trim();
                    hashavshevet_version_max = root.Attribute("hashavshevet-version-max").Value.Trim();
                    if (string.IsNullOrEmpty(hashavshevet_version_min))
                    {
                        namelist = null;
                    }
                    else if (string.IsNullOrEmpty(hashavshevet_version_max))
                    {
                        namelist = null;
                    }
                    else
                    {
                        string names = root.Attribute("name").Value.Trim();
                        if (string.IsNullOrEmpty(names))
                            namelist = null;
                        else
                        {
                            // Names may be separated by commas, spaces or semicolons. For "a.hds,
                            // b.hds;c.hds", the split yields an empty part between "," and " ",
                            // which is dropped, leaving three names.
                            string[] name_parts = names.Split(',', ' ', ';');
                            namelist = new List<string>();
                            foreach (string one_name in name_parts)
                            {
                                string x = one_name.Trim();
                                if (x.Length > 0)
                                    namelist.Add(x);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                namelist = null;
            }
            // The temp file is removed after both success and failure.
            if (File.Exists(temppath))
            {
                File.Delete(temppath);
            }
        }

        /// <summary>
        /// Reads the "Project" value from a fixed key under WOW6432Node in HKLM and removes its
        /// last path segment, so "C:\Prog\Data\proj" becomes "C:\Prog\Data". A missing key or value
        /// throws, and the catch returns "" after showing the error text.
        /// </summary>
        private string GetHash7Path()
        {
            string Hash7Path = "";
            try
            {

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (RegistryKey rKey = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\WizSoft\Hashavsheva"))
                    Hash7Path = rKey.GetValue("Project").ToString();


                int lastSeparatorPos = Hash7Path.LastIndexOf(Path.DirectorySeparatorChar);
                if (lastSeparatorPos != -1)
                {
                    Hash7Path = Hash7Path.Substring(0, lastSeparatorPos);
                }
            }
            catch (Exception er)
            {
                Hash7Path = "";
                labelError.Text = "שגיאה בקביעת תיקיית התוכנה  \n" + er.Message;
                labelError.Update();
                ShowForm();
                this.Update();
            }
            return Hash7Path;
        }

        private void ShowForm()
        {
            this.WindowState = FormWindowState.Normal;
            // Restores the form from its minimized start state and sizes it to the label plus a
            // 60-pixel margin.
            this.Width = labelError.Width + 60;
        }

        private void CloseWithMessage(string message)
        {
            this.labelError.Text = message;
            // Update repaints immediately, because the UI thread may go on to blocking work before
            // the message loop can paint.
            this.labelError.Update();
            this.ShowForm();
            this.Update();
        }
        private void timer1_Tick(object sender, EventArgs e)
        {
            this.labelError.Text = "";
            // The timer is disabled before starting the work so that later ticks cannot run
            // SetupProcess again.
            this.timer1.Enabled = false;
            this.SetupProcess();
        }


        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }

    /// <summary>
    /// Parses version text of the form "&lt;version&gt; [SP&lt;a&gt;[.&lt;b&gt;]] &lt;lang&gt;",
    /// for example "8.33.28 SP2.1 HE" gives Version "8.33.28", sp_first 2, sp_second 1 and Lang
    /// "HE". Parse errors set IncorrectFormat instead of throwing.
    /// </summary>
    public class HVSP
    {
        public int sp_first;
        public int sp_second;
        public string strSP;
        public string Version;
        public string Lang;
        public string fullValue;
        public bool IncorrectFormat;

        private HVSP()
        {
        }
        public HVSP(string fullversionformat)
        {
            //   "8.33.28 SP2.1 HE"
            fullversionformat = fullversionformat.Trim();
            fullValue = fullversionformat;
            // Tokens left empty by repeated spaces are removed from the end backwards, so RemoveAt
            // does not shift indexes that are still to be checked.
            List<string> ParameterList = fullversionformat.Split(' ').ToList();
            for (int i = ParameterList.Count - 1; i >= 0; i--)
            {
                if (ParameterList[i].Trim() == "")
                    ParameterList.RemoveAt(i);
            }
            if (ParameterList.Count < 2 || ParameterList.Count > 3)
            {
                IncorrectFormat = true;
                return;
            }
            Version = ParameterList[0];
            strSP = "";

            if (ParameterList.Count == 2)
            {
                strSP = "";
                Lang = ParameterList[1];
                sp_first = 0;
                sp_second = 0;
                // With two tokens there is no service pack, which counts as SP 0.0; fullValue is
                // rebuilt with a single space.
                fullValue = Version + " " + Lang;
            }
            else
            {
                strSP = ParameterList[1].ToUpper();
                Lang = ParameterList[2];
                if (strSP.Substring(0, 2) != "SP")
                {
                    IncorrectFormat = true;
                    return;
                }
                // "SP" with no number is rejected. "SP2" gives 2.0, and in "SP2.1.5" the third
                // part is ignored.
                string spNumbers = strSP.Substring(2);
                if (spNumbers.Length == 0)
                {
                    IncorrectFormat = true;
                    sp_first = 0;
                    sp_second = 0;
                }
                else
                {
                    string[] spNumbersString = spNumbers.Split('.');
                    if (spNumbersString.Length == 0)
                    {
                        sp_first = 0;
                        sp_second = 0;
                    }
                    else if (spNumbersString.Length == 1)
                    {
                        sp_second = 0;
                        if (this.MyConvertToInt(spNumbersString[0], out sp_first) == false)
                            IncorrectFormat = true;
                    }
                    else
                    {
                        if (this.MyConvertToInt(spNumbersString[0], out sp_first) == false)
                            IncorrectFormat = true;
                        if (this.MyConvertToInt(spNumbersString[1], out sp_second) == false)
                            IncorrectFormat = true;
                    }
                }
            }
            // This check also runs after service-pack errors that did not return; the language
            // token must have exactly two characters.
            if (Lang.Length != 2)
            {
                IncorrectFormat = true;
                return;
            }
        }

        /// <summary>
        /// Convert.ToInt32 throws on text such as "" or "x", which is reported as false with num 0.
        /// For example, "SP.1" splits into "" and "1" and fails on the first part.
        /// </summary>
        private bool MyConvertToInt(string str, out int num)
        {
            bool ret = true;
            try
            {
                num = Convert.ToInt32(str);
            }
            catch (Exception)
            {
                ret = false;
                num = 0;
            }
            return ret;
        }

        /// <summary>
        /// Returns 3 for a null or malformed argument and 2 for different languages, ignoring case.
        /// Otherwise it returns the version comparison, then compares sp_first, then sp_second.
        /// </summary>
        public static int Compare(HVSP h1, HVSP h2)
        {
            /*
             if lang are NOT equal return 2
              */
            if (h1 == null || h2 == null || h1.IncorrectFormat || h2.IncorrectFormat)
                return 3;
            if (h1.Lang.ToUpper() != h2.Lang.ToUpper())
                return 2;
            // System.Version compares each part as a number, so "8.9.1" is less than "8.33.0". If
            // either string does not parse, a lowercase string comparison is used instead.
            int ver_cmp = System.Version.TryParse(h1.Version, out System.Version v1) && System.Version.TryParse(h2.Version, out System.Version v2)
                ? v1.CompareTo(v2) : h1.Version.ToLower().CompareTo(h2.Version.ToLower());
            if (ver_cmp != 0)
                return ver_cmp;
            if (h1.sp_first < h2.sp_first)
                return -1;
            if (h1.sp_first > h2.sp_first)
                return 1;
            if (h1.sp_second < h2.sp_second)
                return -1;
            if (h1.sp_second > h2.sp_second)
                return 1;
            return 0;
        }
    }
}
