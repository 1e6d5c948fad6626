/*
 * Each test runs the built lpatcher.dll through dotnet as a child process, sends it one empty
 * line, captures its console output and then checks that output and the files left in temporary
 * folders. Each test gets its own temporary root. Folder fills that root with sample update and
 * install folders, and Run starts the patcher with the given arguments. Dispose deletes the root
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace lpatcher.Tests
{
    /// <summary>
    /// Runs the built lpatcher.dll as its own process, presses Enter and reads its console output.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own temporary root, and
        /// Dispose removes it recursively.
        /// </summary>
        private readonly String root = Directory.CreateTempSubdirectory("lpatcher").FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private static String Run(params String[] args)
        {
            // Standard input is redirected so that Enter can be sent, and standard output is
            // redirected so that it can be returned.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "lpatcher.dll"));
            foreach (String arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (Process patcher = Process.Start(info))
            {
                // The empty line works as pressing Enter, and closing the stream means any later
                // read from standard input sees end of input.
                patcher.StandardInput.WriteLine();
                patcher.StandardInput.Close();
                // Reading the output to the end before WaitForExit keeps the child from blocking
                // on a full output pipe.
                String output = patcher.StandardOutput.ReadToEnd();
                patcher.WaitForExit();
                return output;
            }
        }

        private String Folder(String name, params String[] files)
        {
            String path = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            // The files array alternates names and contents, for example ("a.txt", "x") writes
            // a.txt containing x, so an odd-length array throws on files[i + 1].
            for (int i = 0; i < files.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(path, files[i]), files[i + 1]);
            }
            return path;
        }

        [Fact]
        public void AppliesUpdate()
        {
            String update = Folder("update", "new.txt", "new", "game.dll", "v2", "lpatcher.exe", "patcher");
            String install = Folder("install", "game.dll", "v1", "other.txt", "keep", "update.zip", "zip");
            String launcherPath = Path.Combine(root, "launcher");
            // A copy of /bin/sleep named launcher stands in for a running process that sleeps 600
            // seconds.
            File.Copy("/bin/sleep", launcherPath);
            using (Process launcher = Process.Start(launcherPath, "600"))
            {
                try
                {
                    String output = Run("unused", update, install);
                    Assert.Contains("Removing old file: game.dll", output);
                    Assert.Contains("Update Complete!", output);
                    // The sleep cannot finish in five seconds by itself, so the test expects the
                    // patcher run to end it.
                    Assert.True(launcher.WaitForExit(5000));
                }
                finally
                {
                    // Killing the launcher here keeps it from outliving a failed test.
                    if (!launcher.HasExited)
                    {
                        launcher.Kill();
                    }
                }
            }
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "new.txt")));
            Assert.Equal("v2", File.ReadAllText(Path.Combine(install, "game.dll")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(install, "other.txt")));
            // The patcher file from the update folder is expected not to be copied, and the old
            // update.zip is expected to be removed.
            Assert.False(File.Exists(Path.Combine(install, "lpatcher.exe")));
            Assert.False(File.Exists(Path.Combine(install, "update.zip")));
            Assert.False(Directory.Exists(update));
        }

        [Fact]
        public void RejectsWrongArgumentCount()
        {
            Assert.Contains("Invalid number of parameters for utility lpatcher.exe (2)", Run("unused", root));
        }

        [Fact]
        public void ErrorStopsUpdate()
        {
            String install = Folder("install", "game.dll", "v1", "update.zip", "zip");
            // The update folder here does not exist.
            String output = Run("unused", Path.Combine(root, "missing"), install);
            Assert.Contains(Environment.NewLine + "Error: ", output);
            Assert.DoesNotContain("Update Complete!", output);
            // After the error, the install folder must still hold only its two original files.
            Assert.Equal(2, Directory.GetFiles(install).Length);
            Assert.Equal("v1", File.ReadAllText(Path.Combine(install, "game.dll")));
            Assert.True(File.Exists(Path.Combine(install, "update.zip")));
        }
    }
}
