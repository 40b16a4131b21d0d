/*
 * Packs a folder of book files into a Java ME MIDlet jar from the command line. Main reads four
 * arguments, resolves the two folder arguments against the executable's folder with combinepath,
 * and checks that the folders exist and that the names hold no invalid file-name characters. It
 * then copies embedded class resources into the source folder with outputClassFile, writes
 * META-INF\MANIFEST.MF with createManifest, and zips the whole folder into the jar with
 * SharpZipLib. Messages go to the console and, through log, to jar.log beside the executable, so
 * logFile must be set before the first log call.
 */
using System;
using System.IO;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using System.Text;

namespace CreateJarBook
{
    class Program
    {
        /// <summary>
        /// Path of the append-only log; Main sets it first thing, before any call to log.
        /// </summary>
        static string logFile;

        static void Main(string[] args)
        {
            // The application base can come back with a "file:\" prefix, which is stripped so the
            // result works as a plain file-system path for the log file and for combinepath.
            string startupPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            string startupPathStart = @"file:\";
            if (startupPath.StartsWith(startupPathStart))
            {
                startupPath = startupPath.Substring(startupPathStart.Length);
            }
           
            logFile = startupPath + "jar.log";

            // Arguments in order: jar output folder, jar file name, folder to pack, book name.
            // Validation failures return early and leave the exit code at 0; only a packing
            // failure sets it to 1.
            if (args.Length < 4)
            {
                log("输入的参数个数小于4个!");
                showhelp();
                return;
            }

            string jarDir = args[0];
            string jarName = args[1];
            string sourceDir = args[2];
            string bookName = args[3];


            
            try
            {
                // Relative folders resolve against the executable's folder rather than the current
                // directory, for example "..\out" with base "C:\app\" becomes "C:\out".
                sourceDir = combinepath(startupPath,sourceDir );
                jarDir = combinepath(startupPath, jarDir);
            }
            catch(Exception ex)
            {
                string output = "组合路径出错! ["+sourceDir+","+jarDir+"]" + ex.ToString();
                Console.WriteLine(output);
                log(output);
                return;
            }
            // Later code builds paths by plain string concatenation (sourceDir + "META-INF\",
            // jarDir + jarName), so both folders need a trailing backslash.
            if (!sourceDir.EndsWith(@"\"))
            {
                sourceDir += @"\";
            }

            if (!jarDir.EndsWith(@"\"))
            {
                jarDir = jarDir + @"\";
            }
            if(false==Directory.Exists(jarDir))
            {
                string output="输出目录错误! ["+jarDir+"],不存在！";
                Console.WriteLine(output);
                log(output);
                showhelp();
                return;
            }
            // Backslash is among the invalid file-name characters on Windows, so jarName must be a
            // bare file name and cannot point into a subfolder.
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            foreach(char invalidChar in invalidChars)
            {
                foreach(char c in jarName)
                {
                    if (c == invalidChar)
                    {
                        string output = "输出jar文件名中含有非法字符[" + c + "]-" + jarName;
                        Console.WriteLine(output);
                        log(output);
                        return;
                    }
                }
            }

            if (false == Directory.Exists(sourceDir))
            {
                string  output="要打包的文件夹不存在! ["+sourceDir+"]";
                Console.WriteLine(output);
                log(output);
                showhelp();
                return;
            }


            foreach (char invalidChar in invalidChars)
            {
                foreach (char c in bookName)
                {
                    if (c == invalidChar)
                    {
                        string output="输入的书名含有非法字符[" + c + "]-" + bookName ;
                        Console.WriteLine(output);
                        log(output);
                        return;
                    }
                }
            }
   
            

            // Embedded class resources copied into the source folder before zipping;
            // "BookMidlet.class" is the class that the manifest's MIDlet-1 entry names.
            string[] resNames = new string[]{
             "BookMidlet.class"
            ,"a.class"
            ,"b.class"
            ,"c.class"
            ,"d.class"
            ,"e.class"
            ,"f.class"
            ,"g.class"
            ,"h.class"
            ,"i.class"
            ,"j.class"
            ,"k.class"
            ,"l.class"
            ,"m.class"
            };

            try
            {
                // The class files and manifest must be written before CreateZip runs, or they
                // would be missing from the jar. Any exception here is logged and rethrown by the
                // helper and ends up in the catch below.
                foreach (string resName in resNames)
                {
                    outputClassFile(sourceDir, resName);
                }

                createManifest(sourceDir, bookName);
                string installFile = jarDir + jarName;

                FastZip fastZip = new FastZip();
                fastZip.CreateEmptyDirectories = true;
                // Recursion is on, so subfolders such as META-INF go into the archive with paths
                // relative to sourceDir.
                fastZip.CreateZip(installFile, sourceDir, true,"");

            }
            catch (Exception e)
            {
                // Errors from packing are shown and logged, and the process ends with exit code 1.
                string output = "创建出错:" + e.ToString();
                Console.WriteLine(output);
                log(output);
                Environment.ExitCode = 1;
            }
        }

        static void showhelp()
        {
            Console.WriteLine("输入参数个数如下：");
            Console.WriteLine("[输入jar文件目录] [输出jar文件名] [要打包的文件夹] [书名]");
            Console.WriteLine("如:CreateJarBook  D:\\book\\ 斗罗大陆.jar D:\\book\\斗罗大陆\\ 斗罗大陆");
            Console.WriteLine("意思为把[D:\\book\\斗罗大陆\\]目录下的所有文件，打包进[斗罗大陆.jar]，生成的jar文件放在[D:\\book\\]目录下，最后一个参数书名-安装到手机上显示的程序名称");

        }

        /// <summary>
        /// Writes the manifest line by line as UTF-8 with CRLF endings. bookName fills both
        /// MIDlet-1 and MIDlet-Name; the MIDlet-1 value has the form "name, icon, class" with the
        /// icon left empty.
        /// </summary>
        static void createManifest(string sourceDir, string bookName)
        {
            string metaDir = sourceDir + @"META-INF\";
            if (false == Directory.Exists(metaDir))
            {
                Directory.CreateDirectory(metaDir);
            }

            string manifestFile = metaDir + "MANIFEST.MF";

            FileStream fs = null;

            try
            {

                // An existing manifest is truncated so no bytes from a longer earlier file remain
                // after the new content.
                if (File.Exists(manifestFile))
                {
                    fs = File.Open(manifestFile, FileMode.Truncate);
                }
                else
                {
                    fs = File.Open(manifestFile, FileMode.Create);
                } 

                byte[] bb = Encoding.UTF8.GetBytes("Manifest-Version: 1.0\r\n");
                fs.Write(bb, 0, bb.Length);

                bb = Encoding.UTF8.GetBytes("MIDlet-Vendor: examplevendor\r\n");
                fs.Write(bb, 0, bb.Length);


                bb = Encoding.UTF8.GetBytes("MIDlet-Version: 1.1.0\r\n");
                fs.Write(bb, 0, bb.Length);


                bb = Encoding.UTF8.GetBytes("MicroEdition-Configuration: CLDC-1.0\r\n");
                fs.Write(bb, 0, bb.Length);

               
              
                bb= Encoding.UTF8.GetBytes("MIDlet-1: ");
                fs.Write(bb, 0, bb.Length);

                bb = Encoding.UTF8.GetBytes(bookName);
                fs.Write(bb, 0, bb.Length);

                bb = Encoding.UTF8.GetBytes(", , BookMidlet\r\n");
                fs.Write(bb, 0, bb.Length);
             
            
                bb = Encoding.UTF8.GetBytes("Created-By: 1.6.0_07 (Sun Microsystems Inc.)\r\n");
                fs.Write(bb, 0, bb.Length);


                bb = Encoding.UTF8.GetBytes("MIDlet-Name: ");
                fs.Write(bb, 0, bb.Length);

                bb = Encoding.UTF8.GetBytes(bookName);
                fs.Write(bb, 0, bb.Length);

                bb = Encoding.UTF8.GetBytes("\r\n");
                fs.Write(bb, 0, bb.Length);

                bb = Encoding.UTF8.GetBytes("MicroEdition-Profile: MIDP-1.0\r\n");
                fs.Write(bb, 0, bb.Length);

            }
            catch (Exception e)
            {
                string output="创建Manifest文件出错:" + e.ToString();
                Console.WriteLine(output);
                log(output);
                // The error is shown and logged here, then rethrown so Main's catch stops packing
                // and sets exit code 1.
                throw ;
            }
            finally
            {

                // fs stays null if File.Open failed, so only an opened stream is flushed and
                // closed.
                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                }
            }

        }

        /// <summary>
        /// Copies one embedded resource, named "CreateJarBook.res." plus resName, byte for byte
        /// into sourceDir under resName, replacing any file already there.
        /// </summary>
        static void outputClassFile(string sourceDir,string resName)
        {
            FileStream fs = null;
           
       
            try
            {    
                string file=sourceDir+resName;

                if(File.Exists(file))
                {
                    fs = File.Open(file, FileMode.Truncate);
                }
                else
                {
                    fs = File.Open(file, FileMode.Create);
                }



                //读res目下的文件
                using (Stream myRes = Assembly.GetCallingAssembly().GetManifestResourceStream("CreateJarBook.res." + resName))
                {
                    int len = (int)myRes.Length;
                    byte[] bb = new byte[len];
                    myRes.Read(bb, 0, len);

                    fs.Write(bb, 0, bb.Length);
                }


            }
            catch (Exception e)
            {
                string output="输出class文件出错:"+e.ToString();
                Console.WriteLine(output);
                log(output);
                throw ;
            }
            finally
            {
                

                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Appends the message with a timestamp to logFile. Failures are only printed to the
        /// console, so logging never stops the program.
        /// </summary>
        static void log(string msg)
        {
            FileStream fs = null;
            try
            {
                if (File.Exists(logFile))
                {
                    fs = File.Open(logFile, FileMode.Append);
                }
                else
                {
                    fs = File.Open(logFile, FileMode.Create);
                }
                // The format gives year/month/day with a 12-hour clock and an AM/PM designator.
                string timeStr = DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss tt");
                msg += "-[" + timeStr + "]\n";
                byte[] bb = UTF8Encoding.UTF8.GetBytes(msg);
                fs.Write(bb, 0, bb.Length);
                fs.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("error:"+e.ToString());
            }
            finally
            {
                

                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Resolves relPath against appPath: a path holding ":\" is returned unchanged, a plain
        /// name is appended, and a leading ".\" or "\" is dropped before appending, so "\book" with
        /// base "C:\app\" gives "C:\app\book", not the drive root.
        /// </summary>
        static string combinepath(string appPath, string relPath)
        {
            // parentPath takes appPath before the trailing backslash is added, for use by the
            // "..\" loop.
            string parentPath = appPath;
            if (false == appPath.EndsWith(@"\"))
            {
                appPath += @"\";
            }


            if (-1 != relPath.IndexOf(@":\"))
            {
                return relPath;
            }

            // Anything starting with "." but not ".\" or "..\" (for example ".x") falls through to
            // the parent-folder loop, which leaves relPath as is and joins it to parentPath.
            if (false == relPath.StartsWith(".") && false == relPath.StartsWith("\\"))
            {
                return appPath + relPath;
            }



            if (0 == relPath.IndexOf(@".\"))
            {
                return appPath + relPath.Substring(2);
            }
            else if (0 == relPath.IndexOf("\\"))
            {
                return appPath + relPath.Substring(1);
            }

            // parentPath keeps the unpadded base so the trailing backslash can be stripped here
            // before trimming folders for each "..\".
            if (parentPath.EndsWith(@"\"))
            {
                parentPath = parentPath.Substring(0, parentPath.Length - 1);
            }
            // Each leading "..\" drops one folder from parentPath. For example, base "C:\a\b\" and
            // "..\..\x" give "C:\a" and then "C:", returning "C:\x". Once no backslash is left,
            // parentPath stays as it is.
            while (0 == relPath.IndexOf("..\\"))
            {
                relPath = relPath.Substring(3);
                int index = parentPath.LastIndexOf(@"\");
                if (-1 != index)
                {
                    parentPath = parentPath.Substring(0, index);
                }
                
            }


            return parentPath + @"\" + relPath;
        }
    }
}
