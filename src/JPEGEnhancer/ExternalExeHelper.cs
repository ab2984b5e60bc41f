using System.Diagnostics;

namespace JPEGEnhancer
{
    static class ExternalExeHelper
    {
        /// <summary>
        /// Starts the program with each element of arguments as one argument and waits until it exits.
        /// </summary>
        public static void LaunchExecutableFile(string exe, string[] arguments)
        {
            var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }
    }
}
