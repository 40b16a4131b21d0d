/*
 * Tests the CreateJarBook program by running its Main through a MainRunner that lives in a
 * separate AppDomain, then checking what it printed, what it appended to jar.log and the jar it
 * built. RunMain records the log's length before each run and reads only the bytes added after
 * that point. NewDir rebuilds the argument folders under the program's folder before each test.
 * The combinepath helper is called directly by reflection, and the packing test compares jar
 * entries with the class files embedded in the program assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace CreateJarBook.Tests
{
    // Runs Main in a domain of its own whose ApplicationBase, like the program's, ends in a separator
    // (the test host's does not), and returns what it printed.
    public class MainRunner : MarshalByRefObject
    {
        public string Run(string[] args)
        {
            var console = new StringWriter();
            // The redirect stays in place after Run returns, and each later call replaces it, so
            // every call captures only its own output.
            Console.SetOut(console);
            // Main is non-public, so it is reached by reflection, and it is loaded by name so it
            // resolves from this domain's ApplicationBase.
            Assembly.Load("CreateJarBook").GetType("CreateJarBook.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            return console.ToString();
        }
    }

    // One class, so the tests that share jar.log run one after another.
    public class ProgramTests
    {
        /// <summary>
        /// This copy lives in the test domain and is used only for combinepath and the embedded
        /// resources, not for running Main.
        /// </summary>
        static readonly Assembly program = Assembly.Load("CreateJarBook");
        // Main resolves relative arguments and writes jar.log against this folder.
        static readonly string startupPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        static readonly string logFile = startupPath + "jar.log";
        /// <summary>
        /// This is created once and shared by all tests. Because MainRunner derives from
        /// MarshalByRefObject, a proxy is returned and Run executes inside the new domain.
        /// </summary>
        static readonly MainRunner runner = (MainRunner)AppDomain.CreateDomain("CreateJarBook", null,
            new AppDomainSetup { ApplicationBase = startupPath })
            .CreateInstanceAndUnwrap(typeof(MainRunner).Assembly.FullName, typeof(MainRunner).FullName);

        // Runs Main as the program does and returns what it added to jar.log.
        static string RunMain(out string console, params string[] args)
        {
            // A missing log counts as length 0, so a log created by this run is read from its
            // start.
            long before = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            console = runner.Run(args);
            if (!File.Exists(logFile))
            {
                return "";
            }
            using (var fs = File.OpenRead(logFile))
            {
                // For example, if the log held 120 bytes and Main appends 40, reading from 120
                // returns just those 40.
                fs.Seek(before, SeekOrigin.Begin);
                return new StreamReader(fs).ReadToEnd();
            }
        }

        // A fresh folder in the program's folder, named as it is passed to Main.
        static string NewDir(string name)
        {
            string dir = startupPath + name;
            if (Directory.Exists(dir))
            {
                // Leftovers from earlier runs are deleted recursively, so every test starts with
                // an empty folder.
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void FewerThanFourArgumentsPrintsHelpAndLogs()
        {
            string logged = RunMain(out string console, "out", "x.jar", "book");

            // Exactly one line: the message, then a bracketed yyyy/MM/dd HH:mm:ss stamp and one
            // more token, ending in a single \n.
            Assert.Matches(@"^输入的参数个数小于4个!-\[\d{4}/\d\d/\d\d \d\d:\d\d:\d\d \S+\]\n$", logged);
            Assert.Contains("[输入jar文件目录] [输出jar文件名] [要打包的文件夹] [书名]", console);
        }

        [Theory]
        [InlineData("no_such_out", "x.jar", "check_book", "书", "输出目录错误!")]
        [InlineData("check_out", "a/b.jar", "check_book", "书", "输出jar文件名中含有非法字符[/]")]
        [InlineData("check_out", "x.jar", "no_such_book", "书", "要打包的文件夹不存在!")]
        [InlineData("check_out", "x.jar", "check_book", "a/b", "输入的书名含有非法字符[/]")]
        public void WrongInputIsLoggedAndMakesNoJar(string outDir, string jarName, string bookDir, string title, string message)
        {
            // Both valid folders exist in every case, so only the named bad argument can cause the
            // failure.
            string output = NewDir("check_out");
            string book = NewDir("check_book");
            File.WriteAllText(Path.Combine(book, "1.txt"), "text");

            // StartsWith is used because the logged line ends with the timestamp suffix.
            Assert.StartsWith(message, RunMain(out _, outDir, jarName, bookDir, title));
            // An empty output folder and a book folder still holding only 1.txt show that Main
            // stopped before packing or copying anything.
            Assert.Empty(Directory.GetFileSystemEntries(output));
            Assert.Single(Directory.GetFileSystemEntries(book));
        }

        [Theory]
        [InlineData(@"C:\a\b\", @"..\..\c", @"C:\c")]
        [InlineData(@"C:\a\b", "c", @"C:\a\b\c")]
        [InlineData(@"C:\a\b\", @".\c", @"C:\a\b\c")]
        [InlineData(@"C:\a\b\", @"\c", @"C:\a\b\c")]
        [InlineData(@"C:\a\b\", @"D:\c", @"D:\c")]
        public void CombinepathResolvesAgainstTheProgramFolder(string appPath, string relPath, string expected)
        {
            // These cases cover a base with and without a trailing separator, a climb of two
            // levels, a leading separator kept under the base, and a drive path that is returned
            // unchanged.
            Assert.Equal(expected, program.GetType("CreateJarBook.Program")
                .GetMethod("combinepath", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { appPath, relPath }));
        }

        [Fact]
        public void PacksBookWithReaderClassesAndManifest()
        {
            string output = NewDir("pack_out");
            string book = NewDir("pack_book");
            File.WriteAllText(Path.Combine(book, "1.txt"), "第一章");
            Directory.CreateDirectory(Path.Combine(book, "sub"));
            File.WriteAllText(Path.Combine(book, "sub", "2.txt"), "第二章");
            Directory.CreateDirectory(Path.Combine(book, "empty"));

            RunMain(out _, "pack_out", "测试.jar", "pack_book", "测试书");

            string[] classes = { "BookMidlet", "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m" };
            using (var jar = new ZipFile(Path.Combine(output, "测试.jar")))
            {
                // Paths inside the jar use forward slashes, and an empty folder appears as its own
                // entry ending in a slash. The names are sorted, so entry order does not matter.
                var expected = new[] { "1.txt", "sub/2.txt", "empty/", "META-INF/MANIFEST.MF" }
                    .Concat(classes.Select(c => c + ".class"));
                Assert.Equal(expected.OrderBy(n => n), jar.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));
                foreach (string c in classes)
                {
                    var embedded = new MemoryStream();
                    program.GetManifestResourceStream("CreateJarBook.res." + c + ".class").CopyTo(embedded);
                    var packed = new MemoryStream();
                    jar.GetInputStream(jar.GetEntry(c + ".class")).CopyTo(packed);
                    Assert.Equal(embedded.ToArray(), packed.ToArray());
                    // The class files and the manifest are expected to remain in the book folder
                    // after packing.
                    Assert.True(File.Exists(Path.Combine(book, c + ".class")));
                }
                string manifest = new StreamReader(jar.GetInputStream(jar.GetEntry("META-INF/MANIFEST.MF"))).ReadToEnd();
                // Manifest lines end in CRLF, and the title is written into both MIDlet entries.
                Assert.Contains("MIDlet-1: 测试书, , BookMidlet\r\n", manifest);
                Assert.Contains("MIDlet-Name: 测试书\r\n", manifest);
            }
            Assert.True(File.Exists(Path.Combine(book, "META-INF", "MANIFEST.MF")));
        }

        [Fact]
        public void PackErrorIsLoggedAndMainReturns()
        {
            NewDir("pack_out");
            NewDir("pack_book");
            // A folder already holding the jar's path makes writing the jar fail. If Main threw
            // instead of logging, Invoke would rethrow and fail the test.
            Directory.CreateDirectory(startupPath + "pack_out/dir.jar");

            Assert.StartsWith("创建出错:", RunMain(out _, "pack_out", "dir.jar", "pack_book", "书"));
        }
    }
}
