using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Brirarel.Tests.RunCmd
{
    public class RunCmdTests
    {
        private static int Run(params string[] args)
        {
            var exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RunCmd.exe");
            // The arguments are joined with single spaces, so an argument containing a space must
            // bring its own quotes, as "\"two words\"" does.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void StartsTheFileWithSpacedArgumentsQuoted()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var script = Path.Combine(dir, "run.sh");
            var outFile = Path.Combine(dir, "out.txt");
            File.WriteAllText(script, "#!/bin/sh\nfor a in \"$@\"; do echo \"[$a]\"; done > \"" + outFile + "\"\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

            Assert.Equal(0, Run(script, "one", "\"two words\""));
            // The script may still be running when RunCmd exits. The loop waits up to 5 s (100 ×
            // 50 ms) for out.txt, then 100 ms more for the write to finish.
            for (int i = 0; i < 100 && !File.Exists(outFile); i++) Thread.Sleep(50);
            Thread.Sleep(100);
            Assert.Equal("[one]\n[two words]\n", File.ReadAllText(outFile));
        }

        [Fact]
        public void MissingFileExitsZero()
        {
            // A file that does not exist still gives exit code 0.
            Assert.Equal(0, Run("/nonexistent/file"));
        }
    }
}
