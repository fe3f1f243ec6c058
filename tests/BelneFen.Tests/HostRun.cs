using System;
using System.Diagnostics;
using System.IO;

namespace BelneFen.Tests
{
    /// <summary>
    /// Starts the game through the host program (stubs/AresHost), as a player would, with typed
    /// commands on standard input; each run is its own process with its own save folder.
    /// </summary>
    public class HostRun : IDisposable
    {
        public readonly string SaveFolder = Path.Combine(Path.GetTempPath(), "belnefen-" + Guid.NewGuid().ToString("N"));

        /// <summary>The data folder the runs load: the game's own until SetData makes a copy.</summary>
        string _DataFolder = Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>Writes a data file (e.g. "gameconfig.json") over a copy of the game's data, for this object's runs.</summary>
        public void SetData(string asFile, string asJson)
        {
            string copy = Path.Combine(SaveFolder, "data");
            if (_DataFolder != copy)
            {
                foreach (string file in Directory.GetFiles(_DataFolder, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(copy, Path.GetRelativePath(_DataFolder, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                _DataFolder = copy;
            }
            File.WriteAllText(Path.Combine(copy, asFile), asJson);
        }

        /// <summary>asSettings: config "path=value" settings for the host's --set.</summary>
        public string Run(string asCommands, string asPlatform = "pc", params string[] asSettings)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AresHost.dll"));
            start.ArgumentList.Add("--platform");
            start.ArgumentList.Add(asPlatform);
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(_DataFolder);
            start.ArgumentList.Add("--save");
            start.ArgumentList.Add(SaveFolder);
            foreach (string setting in asSettings)
            {
                start.ArgumentList.Add("--set");
                start.ArgumentList.Add(setting);
            }
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(asCommands.Replace(";", "\n") + "\nquit\n");
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(SaveFolder))
                Directory.Delete(SaveFolder, true);
        }
    }
}
