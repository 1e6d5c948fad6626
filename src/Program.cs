using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace lpatcher
{
    /// <summary>
    /// Runs once per launch; expects exactly three arguments, and any other count only prints a
    /// message and waits for input.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Starting update process...");
            /**
            The first argument is accepted but not used.
            The second argument is the update directory. The downloaded update archive is always named "update.zip", so it can be hardcoded here
            The third argument is the TRO Launcher directory. This is the directory where the update will be installed
            */
            if (args.Length == 3)
            {
                // Any exception stops the loop, so files already moved stay installed and the
                // update folder is kept.
                try
                {
                    // filesPath is read but never used.
                    String filesPath = args[0];
                    String updatePath = args[1];
                    String installPath = args[2];
                    // Get the files that are inside the update directory
                    String[] files = Directory.GetFiles(updatePath);
                    // Every process named "launcher" is killed so its files are unlocked before
                    // they are replaced.
                    Process[] launcherProcess = Process.GetProcessesByName("launcher");
                    // Loop through background processes and kill it if found
                    foreach (Process process in launcherProcess)
                    {
                        process.Kill();
                        // Kill only starts the termination; wait until the process has exited
                        process.WaitForExit();
                    }
                    //Wait two seconds before doing anything else
                    Thread.Sleep(2000);
                    // Loop through the files in the update folder
                    foreach (string sourcePath in files)
                    {
                        //Get the file name
                        String fileName = Path.GetFileName(sourcePath);
                        // Skip the patcher itself
                        if (fileName != "lpatcher.exe")
                        {
                            // destPath is the new file's path in the installation
                            string destPath = Path.Combine(installPath, fileName);
                            // If the file already exist in the current installtion
                            if (File.Exists(destPath))
                            {
                                // Remove it
                                Console.WriteLine("Removing old file: " + fileName);
                                // Delete and Move are not atomic together: a failure between them
                                // leaves the installed file missing.
                                File.Delete(destPath);
                            }
                            // Move the update file to the main installation path
                            Console.WriteLine("Copying: " + fileName);
                            // File.Move does not overwrite on this framework, so the old copy must
                            // be deleted first; otherwise Move throws and the catch ends the
                            // update partway.
                            File.Move(sourcePath, destPath);
                        }
                    }
                    // Deletes the downloaded temp zip file since it is not needed anymore.
                    System.IO.File.Delete(Path.Combine(installPath, "update.zip"));
                    // remove the temp update directory.
                    System.IO.Directory.Delete(updatePath, true);
                    // Reached only when every file moved and both cleanup deletes succeeded.
                    Console.WriteLine("Update Complete! Press any key to exit and then restart TRO Launcher.");
                    // Waits two seconds, then blocks on ReadLine, so Enter is needed to exit.
                    Thread.Sleep(2000);
                    Console.ReadLine();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.Message);
                    Console.ReadLine();
                }
            }
            else
            {
                Console.WriteLine("Invalid number of parameters for utility lpatcher.exe (" + args.Length + ")");
                Console.WriteLine("Press any button to continue.");
                Console.ReadLine();
            }
        }
    }
}
