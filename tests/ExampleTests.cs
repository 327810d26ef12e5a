/*
 * Runs the built example under mono in a new temporary folder and checks its exit code, its output
 * and whether the proxy DLL gets written. NewFolder copies in the two built files and a template
 * text, which may be altered. Run starts the process and collects standard output followed by
 * standard error, and its one-argument form also requires a zero exit code. The tests cover a
 * first run, rebuilding when the template's write time changes, and three failing setups.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test runs the example, which does the host's part, with mono in a fresh folder.
    /// </summary>
    public class ExampleTests
    {
        /// <summary>
        /// Each forwarded call is expected to print its call name followed by this text.
        /// </summary>
        private const string Values = "AnschlussPunktGehweg_V2021 f0cc1774369542499768c8ebbc5a1f2b 13.0.1361.0";
        /// <summary>
        /// The test checks for this file in the run folder after a successful build.
        /// </summary>
        private const string ProxyDll = "f0cc1774369542499768c8ebbc5a1f2b_Proxy.dll";
        private const string TemplateFile = "ProxyDllTemplate.tpl";
        // xunit shadow-copies the test assembly, so the built files are found from the base folder.
        private static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Read once and shared by all tests, which make variants of it with string Replace.
        /// </summary>
        private static readonly string Template = File.ReadAllText(Path.Combine(BuildFolder, TemplateFile));

        private static string NewFolder(string template)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Only these files and the template are copied, so the folder starts without a proxy
            // DLL and the run has to build it.
            foreach (string file in new[] { "Example.exe", "AnschlussPunktGehweg_V2021.dll" })
                File.Copy(Path.Combine(BuildFolder, file), Path.Combine(folder, file));
            File.WriteAllText(Path.Combine(folder, TemplateFile), template);
            return folder;
        }

        private static string Run(string folder, out int exitCode)
        {
            var start = new ProcessStartInfo("mono", "Example.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read, so a
                // full pipe cannot stall the child process; the returned text puts all of stdout
                // before all of stderr.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        private static string Run(string folder)
        {
            string output = Run(folder, out int exitCode);
            // The run's output is the failure message, so a failed assertion shows what the
            // process printed.
            Assert.True(exitCode == 0, output);
            return output;
        }

        [Fact]
        public void FreshFolderBuildsTheProxyAndForwardsTheFourCalls()
        {
            string folder = NewFolder(Template);

            // One line per call, in the order Main makes them, with a trailing newline.
            string expected = string.Join(Environment.NewLine, "GetLogicalNames " + Values, "GetInputParameters " + Values,
                "GetOutputParameters " + Values, "Draw " + Values) + Environment.NewLine;
            Assert.Equal(expected, Run(folder));
            Assert.True(File.Exists(Path.Combine(folder, ProxyDll)));
        }

        [Fact]
        public void ChangedTemplateIsCompiledOnlyWhenWrittenAfterTheDll()
        {
            string folder = NewFolder(Template);
            Run(folder);
            string tplFile = Path.Combine(folder, TemplateFile);
            DateTime dllTime = File.GetLastWriteTime(Path.Combine(folder, ProxyDll));
            File.WriteAllText(tplFile, Template.Replace("Write(\"Draw\")", "Write(\"Changed\")"));

            // With the template dated a minute before the DLL, the existing DLL is reused and the
            // old text is still printed.
            File.SetLastWriteTime(tplFile, dllTime.AddMinutes(-1));
            Assert.Contains("Draw " + Values, Run(folder));

            // A template newer than the DLL is recompiled, so only the changed text appears.
            File.SetLastWriteTime(tplFile, dllTime.AddMinutes(1));
            string output = Run(folder);
            Assert.Contains("Changed " + Values, output);
            Assert.DoesNotContain("Draw ", output);
        }

        [Fact]
        public void BrokenTemplateOrMissingTemplateFailsTheRun()
        {
            // Dropping the semicolon makes the compile fail with CS1002.
            string folder = NewFolder(Template.Replace("Write(\"Draw\");", "Write(\"Draw\")"));
            string output = Run(folder, out int exitCode);
            Assert.NotEqual(0, exitCode);
            Assert.Matches(@"Failed to compile assembly from source!\r?\n.*: error CS1002:", output);
            // A failed compile leaves no DLL behind.
            Assert.False(File.Exists(Path.Combine(folder, ProxyDll)));

            // A proxy DLL without the proxy type fails with the load's cause.
            output = Run(NewFolder(Template.Replace("CivilRuntime", "Runtime")), out exitCode);
            Assert.NotEqual(0, exitCode);
            Assert.Contains("TypeLoadException", output);

            // A proxy DLL that is there without its template is left unloaded.
            folder = NewFolder(Template);
            Run(folder);
            // The second run finds the DLL but no template and must fail.
            File.Delete(Path.Combine(folder, TemplateFile));
            Run(folder, out exitCode);
            Assert.NotEqual(0, exitCode);
        }
    }
}
