using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace rendavel.RegExpFileRename.Tests
{
    // Starts the built RegExpFileRename.exe under mono, as its users run it, each test in a temp folder of its own.
    public class Module1Tests : IDisposable
    {
        /// <summary>
        /// Four levels up from the tests' bin/&lt;configuration&gt;/&lt;framework&gt; folder is the
        /// repository root.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// The program is taken from the same build configuration as the tests, built for net48.
        /// </summary>
        private static readonly string exe = Path.Combine(root, "src", "RegExpFileRename", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "RegExpFileRename.exe");
        /// <summary>
        /// Key folders are lower-case: "Rename photos" is looked up under "rename photos".
        /// </summary>
        private static readonly string shell = Path.Combine("registry", "ClassesRoot", "directory", "shell");
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh folder, which Dispose
        /// deletes.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private int run(string fileName, string[] arguments, string input, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo(fileName);
            foreach (string argument in arguments)
            {
                // ArgumentList passes each argument unchanged, so values with spaces or quotes
                // need no escaping.
                start.ArgumentList.Add(argument);
            }
            // Relative folders such as -ipics resolve inside the test folder.
            start.WorkingDirectory = folder;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            // Points mono's file-based registry into the test folder, so registry writes land
            // there.
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing stdin after the scripted keys ends the input, so any later prompt reads
                // nothing more.
                process.StandardInput.Close();
                // Reading stdout before waiting keeps a full pipe from blocking the program.
                Task<string> read = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(30000))
                {
                    // Kills the whole tree, because under script the program runs as a child
                    // process.
                    process.Kill(true);
                    Assert.Fail("No exit within 30 seconds: waiting for a key?");
                }
                output = read.Result;
                return process.ExitCode;
            }
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            string output;
            Assert.Equal(0, run("mono", new[] { exe, "-h", "-p" }, "", out output));
            // The trailing space and tab tell the parameter lines apart from other mentions of -s
            // and -p.
            foreach (string parameter in new[] { "-i\"<image folder>\"", "-s ", "-o ", "-r#i", "-r#o", "-e\"<name>\"", "-p\t" })
            {
                Assert.Contains(parameter, output);
            }
            Assert.DoesNotContain("Press Any Key To Continue", output);

            // Without -p the closing prompt is printed. Only the output is checked here.
            run("mono", new[] { exe, "-?" }, "", out output);
            Assert.Contains("-r#i<regular expression>", output);
            Assert.Contains("Press Any Key To Continue", output);
        }

        [Fact]
        public void RenameRenamesMatchingFilesInPlace()
        {
            string pics = Path.Combine(folder, "pics");
            Directory.CreateDirectory(Path.Combine(pics, "sub"));
            foreach (string name in new[] { "IMG_0001.JPG", "STA_0003.JPG", "notes.txt", Path.Combine("sub", "IMG_0004.JPG") })
            {
                File.WriteAllText(Path.Combine(pics, name), name);
            }
            string output;
            // Slot 1 moves the sequence letter to the end: STA_0003.JPG becomes 20003A.jpg. The
            // file contents show that each file was moved rather than recreated.
            Assert.Equal(0, run("mono", new[] { exe, "-ipics", "-r0i^IMG_([0-9]{4})\\.JPG$", "-r0o2$1.jpg", "-r1i^ST(.)_([0-9]{4})\\.JPG$", "-r1o2$2$1.jpg", "-s", "-p" }, "", out output));

            Assert.Equal("IMG_0001.JPG", File.ReadAllText(Path.Combine(pics, "20001.jpg")));
            Assert.Equal("STA_0003.JPG", File.ReadAllText(Path.Combine(pics, "20003A.jpg")));
            Assert.True(File.Exists(Path.Combine(pics, "sub", "20004.jpg")));
            Assert.Equal("notes.txt", File.ReadAllText(Path.Combine(pics, "notes.txt")));
            Assert.Contains("IMG_0001.JPG > RegEx 1 > 20001.jpg", output);
            Assert.Contains("STA_0003.JPG > RegEx 2 > 20003A.jpg", output);
        }

        [Fact]
        public void RenameLeavesSubfoldersOutputOnlyAndTakenTargetsAlone()
        {
            string pics = Path.Combine(folder, "pics");
            Directory.CreateDirectory(Path.Combine(pics, "sub"));
            foreach (string name in new[] { "IMG_0001.JPG", "IMG_0002.JPG", "20002.jpg", Path.Combine("sub", "IMG_0004.JPG") })
            {
                File.WriteAllText(Path.Combine(pics, name), name);
            }
            string output;

            // -o lists the renames and moves nothing
            run("mono", new[] { exe, "-ipics", "-r0i^IMG_([0-9]{4})\\.JPG$", "-r0o2$1.jpg", "-o", "-p" }, "", out output);
            Assert.Contains("IMG_0001.JPG > RegEx 1 > 20001.jpg", output);
            Assert.True(File.Exists(Path.Combine(pics, "IMG_0001.JPG")));
            Assert.False(File.Exists(Path.Combine(pics, "20001.jpg")));

            // without -s sub/ is left alone; a taken target is skipped
            run("mono", new[] { exe, "-ipics", "-r0i^IMG_([0-9]{4})\\.JPG$", "-r0o2$1.jpg", "-p" }, "", out output);
            Assert.True(File.Exists(Path.Combine(pics, "20001.jpg")));
            Assert.DoesNotContain("IMG_0004.JPG", output);
            Assert.True(File.Exists(Path.Combine(pics, "sub", "IMG_0004.JPG")));
            Assert.Contains("Skipped file: target already exists", output);
            // IMG_0002.JPG maps to the existing 20002.jpg, so both files keep their contents.
            Assert.Equal("IMG_0002.JPG", File.ReadAllText(Path.Combine(pics, "IMG_0002.JPG")));
            Assert.Equal("20002.jpg", File.ReadAllText(Path.Combine(pics, "20002.jpg")));

            // an input pattern without its output pattern, an output without its input and one past the last output are passed over
            Assert.Equal(0, run("mono", new[] { exe, "-ipics", "-r0i^IMG_", "-r0oimg_", "-r1i^20001", "-r2o3", "-r3i^2", "-p" }, "", out output));
            Assert.True(File.Exists(Path.Combine(pics, "img_0002.JPG")));
            Assert.True(File.Exists(Path.Combine(pics, "20001.jpg")));
            Assert.True(File.Exists(Path.Combine(pics, "20002.jpg")));
        }

        // the Y/N prompt needs a console: these run in a pseudo-terminal, with MONO_REGISTRY_PATH at a copy of stubs/registry
        [Fact]
        public void ExplorerEntryWritesMenuAndCommandKeys()
        {
            Directory.CreateDirectory(Path.Combine(folder, shell));
            File.Copy(Path.Combine(root, "stubs", shell, "values.xml"), Path.Combine(folder, shell, "values.xml"));
            string output;
            // script gives the prompt a terminal. The single-quoted -e value reaches the program
            // as one argument.
            Assert.Equal(0, run("script", new[] { "-qec", "mono '" + exe + "' '-eRename photos' -ipics -r0ia -r0ob -p", "/dev/null" }, "y", out output));

            Assert.Contains(">Rename photos<", File.ReadAllText(Path.Combine(folder, shell, "rename photos", "values.xml")));
            string command = File.ReadAllText(Path.Combine(folder, shell, "rename photos", "command", "values.xml"));
            // The dropped -ipics leaves extra spaces, hence " *". Quotes are stored XML-escaped.
            Assert.Matches(Regex.Escape(">" + exe + " -i&quot;%1&quot; ") + " *" + Regex.Escape("-r0ia -r0ob -p<"), command);
            Assert.DoesNotContain("-ipics", command);
        }

        [Fact]
        public void ExplorerEntryWritesNothingWhenRefusedUnnamedOrWithoutShellKey()
        {
            Directory.CreateDirectory(Path.Combine(folder, shell));
            File.Copy(Path.Combine(root, "stubs", shell, "values.xml"), Path.Combine(folder, shell, "values.xml"));
            string output;

            run("script", new[] { "-qec", "mono '" + exe + "' '-eRename photos' -r0ia -r0ob -p", "/dev/null" }, "n", out output);
            Assert.DoesNotContain("Creating key", output);
            Assert.False(Directory.Exists(Path.Combine(folder, shell, "rename photos")));

            // A one-letter name is refused before any prompt, so no terminal is needed.
            run("mono", new[] { exe, "-eX", "-p" }, "", out output);
            Assert.Contains("Please supply menu entry name", output);
            Assert.DoesNotContain("[Y]es / [N]o", output);

            // An empty registry has no Directory\shell key.
            Directory.Delete(Path.Combine(folder, "registry"), true);
            Directory.CreateDirectory(Path.Combine(folder, "registry"));
            // The -1 exit code shows as 255 through script.
            Assert.Equal(255, run("script", new[] { "-qec", "mono '" + exe + "' '-eRename photos' -r0ia -r0ob -p", "/dev/null" }, "y", out output));
            Assert.Contains("Failed to open ClassesRoot\\Directory\\shell", output);
        }
    }
}
