/*
 * Runs the shipped installer with --check in a temporary folder that holds only the installer and
 * employee-connection.json, with no runtime files. It expects exit code 1, no pass marker on
 * standard output, and a changed-file line for the CLI runtime on standard error.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Engineering.Tests {
    public class InstallerTests {
        [Fact]
        public void CheckRefusesAPackageWithoutTheGenuineRuntime() {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try {
                string here = System.AppDomain.CurrentDomain.BaseDirectory;
                File.Copy(Path.Combine(here, "安装或更新.exe"), Path.Combine(dir, "安装或更新.exe"));
                File.Copy(Path.Combine(here, "employee-connection.json"), Path.Combine(dir, "employee-connection.json"));
                // The working directory is the copy folder, so the check looks at the stripped
                // package, not the test output folder.
                var start = new ProcessStartInfo(Path.Combine(dir, "安装或更新.exe"), "--check") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
                using (var p = Process.Start(start)) {
                    // Both streams are read to the end before waiting, so the exit code is read
                    // only after all output is collected.
                    string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    Assert.Equal(1, p.ExitCode);
                    Assert.DoesNotContain("PACKAGE_CHECK_PASSED", output);
                    Assert.Contains("FILE_CHANGED: easytier/easytier-cli.exe", error);
                }
            } finally { Directory.Delete(dir, true); }
        }
    }
}
