/*
 * Edit, Run and Read are used in that order on one instance: Edit changes the copied inputs, Run
 * executes the program on them and returns the log, and Read opens outputs that the run wrote. The
 * constructor finds the project folder by climbing up from the test assembly's folder and copies
 * four inputs into a folder that belongs to this instance alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DHI.Generic.MikeZero.DFS;

namespace PassingVessel.Tests
{
    /// <summary>Copies example/ into a temporary folder and starts PassingVessel.exe on it under mono.</summary>
    public sealed class ExampleRun
    {
        public readonly string Folder;

        public ExampleRun()
        {
            string example = Path.Combine(FindRoot(), "example");
            // A new GUID-named folder for each instance keeps runs apart, so a test can edit its
            // copy without touching another test's inputs or outputs.
            Folder = Path.Combine(Path.GetTempPath(), "PassingVessel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string name in new[] { "setup.pfs", "hull.grd", "domain.mesh", "track.dfs0" })
            {
                File.Copy(Path.Combine(example, name), Path.Combine(Folder, name));
            }
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>Replaces text in one of the copied input files; the text must be there.</summary>
        public void Edit(string name, string oldText, string newText)
        {
            string text = File.ReadAllText(PathOf(name));
            if (!text.Contains(oldText))
            {
                throw new ArgumentException(name + " does not hold " + oldText);
            }
            File.WriteAllText(PathOf(name), text.Replace(oldText, newText));
        }

        /// <summary>Runs the program on setup.pfs and gives the run log.</summary>
        public string Run()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PassingVessel.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + PathOf("setup.pfs") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Both streams are read to the end before the two-minute wait starts. Their text
                // only goes into the timeout message, and the log that is returned is setup.log
                // from the copied folder.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("PassingVessel.exe did not end: " + output);
                }
            }
            return File.ReadAllText(PathOf("setup.log"));
        }

        /// <summary>Reads one item of an output file once, as its values at each time step.</summary>
        public double[][] Read(string name, int item)
        {
            // The cast holds because this text-form reader always gives double data. The item
            // number is 1-based, and the steps run from 0 to NumberOfTimeSteps - 1.
            IDfsFile file = DfsFileFactory.DfsGenericOpen(PathOf(name));
            return Enumerable.Range(0, file.FileInfo.TimeAxis.NumberOfTimeSteps)
                .Select(step => ((IDfsItemData<double>)file.ReadItemTimeStep(item, step)).Data).ToArray();
        }

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // If no folder up to the root holds the project file, GetDirectoryName returns null
            // and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "PassingVessel.csproj")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }
    }
}
