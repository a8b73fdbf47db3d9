/*
 * Finds per-user search paths in a CAD profile that point at the other edition of the same install
 * and rewrites them in the registry. The two editions differ only by a " Subscription" suffix on
 * the install folder. Main calls checkIJCAD first, which derives the folder, product and version
 * from the executable's own location into the shared static properties. Both fixIJCAD overloads
 * read those properties, so checkIJCAD must run before them. Without administrator rights,
 * confirming Form1 relaunches the same executable elevated with the same arguments; that instance
 * repeats the check, rewrites the keys and shows Form2.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Globalization;

namespace IJCADStartup
{
    static class Program
    {
        /// <summary>
        /// Folder of the running executable, set by checkIJCAD.
        /// </summary>
        public static string DirName { get; set; } = "";
        /// <summary>
        /// DirName with a leading literal C:\Program Files replaced by %PROGRAMFILES%, or DirName
        /// unchanged when installed elsewhere; it matches ExpandString values read unexpanded.
        /// </summary>
        public static string EnvName { get; set; } = "";
        public static string AppName { get; set; } = "";
        /// <summary>
        /// "R" plus the two characters after the first "20" anywhere in the path, so a folder
        /// ending 2021R01 gives "R21".
        /// </summary>
        public static string VerName { get; set; } = "";
        /// <summary>
        /// True when the path contains "Subscription", with the case exactly as written.
        /// </summary>
        public static bool Subscription { get; set; } = false;


        /// <summary>
        /// Arg check /log
        /// /log Save temp log
        /// Arguments are passed on when restarting as administrator
        /// </summary>
        /// <param name="arguments"></param>
        [STAThread]
        private static void Main(string[] arguments)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Stays null unless /log is given, which is why it is closed only when set.
            var writer = default(StreamWriter);

            // Logging
            if (0 < arguments.Length && 0 == string.Compare(arguments[0], "/log", true))
            {
                // Temp folder
                string fileName = string.Format("IJCADSetup-{0:yyyyMMddTHHmmss}.log", DateTime.Now);
                string filePath = Path.Combine(Path.GetTempPath(), fileName);

                // Create log file; each line is flushed, so a failure keeps what came before it
                writer = new StreamWriter(filePath, true, System.Text.Encoding.Default) { AutoFlush = true };
                // From here on every Console.WriteLine goes to the log file instead of the
                // console.
                Console.SetOut(writer);
            }
            Console.WriteLine("IJCADSetup:開始 {0}", DateTime.Now);

            // Administrator check
            Thread.GetDomain().SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            // The policy set above makes CurrentPrincipal a WindowsPrincipal, so this cast and the
            // role check reflect the real Windows token.
            WindowsPrincipal principal = (WindowsPrincipal)Thread.CurrentPrincipal;
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                Console.WriteLine("IJCADSetup:管理者権限で実行中");
                // Check
                if (checkIJCAD())
                {
                    // Runs only when checkIJCAD returned true, so the static properties it needs
                    // are already filled.
                    fixIJCAD();
                    Form2 frm = new Form2();
                    frm.ShowDialog();
                }
            }
            else
            {
                // Check
                if (checkIJCAD())
                {
                    Form1 frm = new Form1();
                    // Only OK leads to the elevated relaunch; any other result just logs a cancel.
                    if (frm.ShowDialog() == DialogResult.OK)
                    {
                        // Restart as administrator
                        ProcessStartInfo startInfo = new ProcessStartInfo
                        {
                            WorkingDirectory = Environment.CurrentDirectory,
                            FileName = Assembly.GetEntryAssembly().Location,
                            Verb = "RunAs"
                        };
                        // Forwarding the arguments keeps /log, so the elevated instance writes its
                        // own timestamped log file.
                        if (1 <= arguments.Length)
                        {
                            startInfo.Arguments = string.Join(" ", arguments);
                        }
                        // The new process runs on its own; this instance does not wait and goes
                        // straight on to log its end.
                        Process.Start(startInfo);
                    }
                    else
                    {
                        Console.WriteLine("IJCADSetup:キャンセルしました");
                    }
                }
            }

            Console.WriteLine("IJCADSetup:終了 {0}", DateTime.Now);
            Console.WriteLine("----------------------------------------");

            if (null != writer)
            {
                writer.Close();
            }
        }

        /// <summary>
        /// Returns true only when the profile needs rewriting; both early exits return false with
        /// the properties only partly set.
        /// </summary>
        private static bool checkIJCAD()
        {
            bool change = false;
            string subdir = "Subscription";

            // Exe directory
            DirName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Registry directory
            EnvName = DirName.Replace(@"C:\Program Files", "%PROGRAMFILES%");
            Subscription = DirName.Contains(subdir);

            // Version
            // IJCAD2021R01
            int index = DirName.IndexOf("20");
            if (0 <= index)
            {
                VerName = "R" + DirName.Substring(index + 2, 2);
            }
            else
            {
                // Error
                Console.WriteLine("IJCADSetup:バージョンが取得できません");
                return change;
            }

            // Application
            if (DirName.Contains("PRO"))
            {
                AppName = "IJCAD Professional";
            }
            else if (DirName.Contains("STD"))
            {
                AppName = "IJCAD Standard";
            }
            else if (DirName.Contains("LT"))
            {
                AppName = "IJCAD LT";
            }
            else if (DirName.Contains("Arch PLUS"))
            {
                // The PLUS names are tested before the bare Arch and Mechanical names because the
                // shorter name is contained in the longer one and would otherwise match first.
                AppName = "IJCAD Arch PLUS";
            }
            else if (DirName.Contains("Arch"))
            {
                AppName = "IJCAD Arch";
            }
            else if (DirName.Contains("Mechanical PLUS"))
            {
                AppName = "IJCAD Mechanical PLUS";
            }
            else if (DirName.Contains("Mechanical"))
            {
                AppName = "IJCAD Mechanical";
            }
            else
            {
                //Error
                Console.WriteLine("IJCADSetup:製品名が取得できません");
                return change;
            }

            // Check subscription
            string subkey = string.Join("\\", "SOFTWARE", "GaltaTro", AppName, VerName, "ja-jp", "Profiles", "<<Unnamed Profile>>", "General");
            // The profile key is only read, then closed; a missing key reads as an empty GCAD.
            string gcad;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey))
            {
                // A missing profile key yields an empty GCAD, which the checks below treat like a
                // path list with no subscription entries.
                gcad = null == key ? "" : key.GetValue("GCAD", "") as string;
            }
            // A non-subscription install that has any subscription folder in its search path has
            // picked up the other edition's paths.
            if (!Subscription && gcad.ToLower().Contains(subdir.ToLower()))
            {
                // 非サブスクリプションにサブスクリプションの登録がある
                change = true;
            }
            if (Subscription)
            {
                // サブスクリプションに非サブスクリプションの登録はないか
                int cnt = 0;
                // Counts semicolon-separated entries that mention subscription; "x
                // subscription\a;b" gives 1 and an empty GCAD gives 0, both of which flag a change
                // below.
                foreach (string item in gcad.ToLower().Split(';'))
                {
                    if (item.Contains(subdir.ToLower()))
                    {
                        ++cnt;
                    }
                }
                if (cnt <= 1)
                {
                    // Missing subdir
                    change = true;
                }
            }

            // Debug
            Console.WriteLine("IJCADSetup:実行フォルダ {0}", DirName);
            Console.WriteLine("IJCADSetup:環境変数 {0}", EnvName);
            Console.WriteLine("IJCADSetup:製品名 {0}", AppName);
            Console.WriteLine("IJCADSetup:バージョン {0}", VerName);
            Console.WriteLine("IJCADSetup:サブスクリプション {0}", Subscription);
            Console.WriteLine("IJCADSetup:変換必要 {0}", change);

            return change;
        }


        /// <summary>
        /// The same rewrite is applied under the current user and local machine hives; CreateSubKey
        /// opens the key for writing, creating it if absent.
        /// </summary>
        private static void fixIJCAD()
        {
            string keyname = string.Join("\\", "SOFTWARE", "GaltaTro", AppName, VerName, "ja-jp");
            var key = Registry.CurrentUser.CreateSubKey(keyname);
            fixIJCAD(key);
            key.Close();
            key = Registry.LocalMachine.CreateSubKey(keyname);
            fixIJCAD(key);
            key.Close();
        }

        /// <summary>
        /// Walks depth-first, fixing every writable subkey before this key's own values.
        /// </summary>
        private static void fixIJCAD(RegistryKey key)
        {
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey sub = key.OpenSubKey(name, true))
                {
                    fixIJCAD(sub);
                }
            }

            int changecnt = 0;
            TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
            string srcDir = "";
            string srcEnv = "";
            // srcDir is the other edition's folder; for example "...\X 2021 Subscription" gives
            // "...\X 2021", and the non-subscription case appends the suffix instead.
            if (Subscription)
            {
                srcDir = DirName.Replace(" Subscription", "");
                srcEnv = EnvName.Replace(" Subscription", "");
            }
            else
            {
                srcDir = DirName + " Subscription";
                srcEnv = EnvName + " Subscription";
            }

            foreach (string name in key.GetValueNames())
            {
                RegistryValueKind kind = key.GetValueKind(name);
                if (kind == RegistryValueKind.String)
                {
                    string value = key.GetValue(name) as string;

                    // The trailing backslash stops "...\X 2021\" from matching inside "...\X 2021
                    // Subscription\".
                    if (value.ToLower().Contains(srcDir.ToLower() + "\\"))
                    {
                        // The whole value is lowercased so the match ignores case, and DirName is
                        // inserted as written.
                        value = value.ToLower().Replace(srcDir.ToLower() + "\\", DirName + "\\");
                        value = removeExtendcmd(value);
                        // Title-casing restores capitals on the lowercased text; words already all
                        // in upper case keep their case.
                        value = textInfo.ToTitleCase(value);
                        key.SetValue(name, value, kind);
                        ++changecnt;
                        Console.WriteLine("IJCADSetup:Str   名前 {0} 値 {1}", name, value);
                    }
                }
                else if (kind == RegistryValueKind.ExpandString)
                {
                    // DoNotExpandEnvironmentNames keeps %PROGRAMFILES% literal so it can match
                    // srcEnv, and writing back with the same kind keeps the value expandable.
                    string value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;

                    if (value.ToLower().Contains(srcEnv.ToLower() + "\\"))
                    {
                        value = value.ToLower().Replace(srcEnv.ToLower() + "\\", EnvName + "\\");
                        value = removeExtendcmd(value);
                        value = textInfo.ToTitleCase(value);
                        key.SetValue(name, value, kind);
                        ++changecnt;
                        Console.WriteLine("IJCADSetup:ExStr 名前 {0} 値 {1}", name, value);
                    }
                }
            }
            if (0 < changecnt)
            {
                Console.WriteLine("IJCADSetup:変更 {0} キー {1}", changecnt, key.Name);
            }
        }

        /// <summary>
        /// Drops semicolon-separated entries ending exactly in lowercase "extendcmd" and keeps
        /// empty entries; callers pass lowercased text, so "a;b\extendcmd;c" becomes "a;c".
        /// </summary>
        static string removeExtendcmd(string value)
        {
            List<string> dirs = new List<string>();

            foreach (string item in value.Split(';'))
            {
                if (!item.EndsWith("extendcmd"))
                {
                    dirs.Add(item);
                }
            }
            return string.Join(";", dirs);
        }
    }
}
