using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace rendavel.RegExpFileRename.Tests
{
    // Starts the built RegExpFileRename.exe under mono, as its users run it, each test in a temp folder of its own.
    public class Module1Tests : IDisposable
    {
        private static readonly string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "C++", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "RegExpFileRename.exe"));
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
                start.ArgumentList.Add(argument);
            }
            start.WorkingDirectory = folder;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                Task<string> read = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(30000))
                {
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
            foreach (string parameter in new[] { "-i\"<image folder>\"", "-s ", "-o ", "-r#i", "-r#o", "-e\"<name>\"", "-p\t" })
            {
                Assert.Contains(parameter, output);
            }
            Assert.DoesNotContain("Press Any Key To Continue", output);

            run("mono", new[] { exe }, "", out output);
            Assert.Contains("-r#i<regular expression>", output);
        }
    }
}
