/*
 * Tests the setup program by copying its built exe into temp folders named like installs, loading
 * each copy and calling its private static methods by reflection with Console.Out captured, then
 * checking the return value, static properties, printed lines and registry values. The constructor
 * calls Dispose first to clear leftovers, and Dispose restores the working folder and the console
 * and removes the temp tree and the seeded keys. Get reads the type that the last Run loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace StartupTests
{
    /// <summary>
    /// Runs Program's own private code from a copy of the exe in a folder named like an install,
    /// with the profile seeded in the registry. One class, so the tests run one at a time: they
    /// share the current directory, Console.Out and the registry.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string Product = @"SOFTWARE\GaltaTro\IJCAD Professional";
        /// <summary>
        /// Profile key the tests seed; the check is expected to report R99 as the version and the
        /// last segment of Product as the app name.
        /// </summary>
        const string Key = Product + @"\R99\ja-jp";
        const string General = @"Profiles\<<Unnamed Profile>>\General";

        /// <summary>
        /// The type is looked up with throwOnError, so a missing reference makes every test fail
        /// with an exception instead of leaving a null path.
        /// </summary>
        static readonly string built = Type.GetType("IJCADStartup.Program, IJCADStartup", true).Assembly.Location;
        Type program;
        readonly string root = Path.Combine(Path.GetTempPath(), "StartupTests");
        readonly string oldDir = Directory.GetCurrentDirectory();
        readonly TextWriter oldOut = Console.Out;
        object result;

        public ProgramTests()
        {
            // Clears what a run that stopped before Dispose left behind, so each test starts with
            // no folder and no keys.
            Dispose();
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // Reset first because Run leaves the working folder at root, and Windows will not
            // delete a folder that is a process's current directory.
            Directory.SetCurrentDirectory(oldDir);
            Console.SetOut(oldOut);
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                hive.DeleteSubKeyTree(Product + @"\R99", false);
                // Walks up from the product key to the company key, deleting each one only while
                // it has no subkeys and no values; the first key that is missing or not empty
                // stops the walk, so keys of other products stay.
                foreach (string name in new[] { Product, @"SOFTWARE\GaltaTro" })
                {
                    using (RegistryKey key = hive.OpenSubKey(name))
                    {
                        if (key == null || 0 < key.SubKeyCount + key.ValueCount)
                        {
                            break;
                        }
                    }
                    hive.DeleteSubKey(name);
                }
            }
        }

        // Calls the private method of the exe in <temp>/StartupTests/<folder>, started from another
        // working folder, and returns what it printed.
        string Run(string folder, string method, params object[] args)
        {
            // The folder name is the part the program reads, e.g. <temp>\StartupTests\CAD 2099
            // PRO\<exe>; the copy is made once and reused by later runs in the same test.
            string exe = Path.Combine(root, folder, Path.GetFileName(built));
            if (!File.Exists(exe))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.Copy(built, exe);
            }
            program = Assembly.LoadFile(exe).GetType("IJCADStartup.Program", true);
            Directory.SetCurrentDirectory(root);
            var output = new StringWriter();
            Console.SetOut(output);
            // The overload is chosen by the runtime types of args, so no argument may be null;
            // Main's string[] is passed cast to object so it becomes the single argument rather
            // than the params array.
            MethodInfo info = program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static, null, args.Select(a => a.GetType()).ToArray(), null);
            // An exception from the method arrives wrapped in TargetInvocationException and skips
            // the restore below, and Dispose then puts Console.Out back.
            result = info.Invoke(null, args);
            Console.SetOut(oldOut);
            return output.ToString();
        }

        object Get(string property) => program.GetProperty(property).GetValue(null);

        // A registered path inside the install folder, written as the program matches it.
        string Inside(string folder, string name) => Path.Combine(root, folder) + "\\" + name;

        /// <summary>
        /// Change is expected exactly when one of the two GCAD paths lies in the other edition's
        /// folder; the third case shows that a Subscription path counts as other for the perpetual
        /// folder although its name starts with the same text.
        /// </summary>
        [Theory]
        [InlineData("CAD 2099 PRO Subscription", "CAD 2099 PRO Subscription", "CAD 2099 PRO", true)]
        [InlineData("CAD 2099 PRO Subscription", "CAD 2099 PRO Subscription", "CAD 2099 PRO Subscription", false)]
        [InlineData("CAD 2099 PRO", "CAD 2099 PRO Subscription", "CAD 2099 PRO", true)]
        [InlineData("CAD 2099 PRO", "CAD 2099 PRO", "CAD 2099 PRO", false)]
        public void CheckDecidesFromFolderAndProfile(string folder, string first, string second, bool change)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key + "\\" + General))
            {
                key.SetValue("GCAD", Inside(first, "support") + ";" + Inside(second, "fonts"));
            }

            string output = Run(folder, "checkIJCAD");

            Assert.Equal(change, result);
            Assert.Equal("R99", Get("VerName"));
            Assert.Equal("IJCAD Professional", Get("AppName"));
            Assert.Equal(folder.EndsWith("Subscription"), Get("Subscription"));
            // The bool in this line is printed as True or False.
            Assert.Contains("IJCADSetup:変換必要 " + change, output);
        }

        /// <summary>
        /// A folder name with no version number, or with an unknown word after it, must print just
        /// one error line and make the check return false.
        /// </summary>
        [Theory]
        [InlineData("CAD PRO", "IJCADSetup:バージョンが取得できません")]
        [InlineData("CAD 2099 XYZ", "IJCADSetup:製品名が取得できません")]
        public void CheckStopsOnUnknownFolder(string folder, string line)
        {
            Assert.Equal(line + Environment.NewLine, Run(folder, "checkIJCAD"));
            Assert.Equal(false, result);
        }

        [Theory]
        [InlineData("CAD 2099 PRO Subscription", "CAD 2099 PRO")]
        [InlineData("CAD 2099 PRO", "CAD 2099 PRO Subscription")]
        public void FixRewritesOtherFolderInBothHives(string folder, string other)
        {
            var hives = new[] { Registry.CurrentUser, Registry.LocalMachine };
            foreach (RegistryKey hive in hives)
            {
                using (RegistryKey key = hive.CreateSubKey(Key))
                using (RegistryKey sub = key.CreateSubKey(General))
                {
                    // A path already inside this folder stays as it is.
                    key.SetValue("A", Inside(folder, "support") + ";" + Inside(other, "fonts") + ";" + Inside(other, "extendcmd"));
                    // A path outside both folders and a DWORD value must come back unchanged.
                    key.SetValue("C", @"C:\other\support");
                    key.SetValue("D", 1);
                    sub.SetValue("B", Inside(other, "fonts"), RegistryValueKind.ExpandString);
                }
            }

            Run(folder, "checkIJCAD");
            Run(folder, "fixIJCAD");

            foreach (RegistryKey hive in hives)
            {
                using (RegistryKey key = hive.OpenSubKey(Key))
                using (RegistryKey sub = key.OpenSubKey(General))
                {
                    // Compared ignoring case: the other folder's fonts path is expected under this
                    // folder and its extendcmd path is expected to be dropped.
                    Assert.Equal(Inside(folder, "support") + ";" + Inside(folder, "fonts"), (string)key.GetValue("A"), true);
                    Assert.Equal(@"C:\other\support", key.GetValue("C"));
                    Assert.Equal(1, key.GetValue("D"));
                    Assert.Equal(Inside(folder, "fonts"), (string)sub.GetValue("B", null, RegistryValueOptions.DoNotExpandEnvironmentNames), true);
                    Assert.Equal(RegistryValueKind.ExpandString, sub.GetValueKind("B"));
                }
            }
        }

        [Fact]
        public void LogWritesTheSameLinesToTheTempFolder()
        {
            // No profile in a perpetual folder: nothing to rewrite, so no dialog shows.
            string[] before = Directory.GetFiles(Path.GetTempPath(), "IJCADSetup-*.log");
            string console = Run("CAD 2099 PRO", "Main", (object)new string[0]);
            Run("CAD 2099 PRO", "Main", (object)new[] { "/log" });
            string log = Directory.GetFiles(Path.GetTempPath(), "IJCADSetup-*.log").Except(before).Single();
            string text = File.ReadAllText(log, Encoding.Default);
            File.Delete(log);

            Assert.Contains("IJCADSetup:変換必要 False", text);
            // Removes what follows the start and end markers up to the line end, where the two
            // runs differ by their timestamps.
            Func<string, string> dateless = s => Regex.Replace(s, "(開始|終了) .*", "$1");
            Assert.Equal(dateless(console), dateless(text));
        }
    }
}
