using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

class Launcher
{
    /// <summary>
    /// Windows Forms message boxes expect a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // 1. Create a unique temp directory
            string tempDir = Path.Combine(Path.GetTempPath(), "SpdSetup_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            
            // Clean up existing if any (unlikely with GUID but good practice)
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);

            // 2. Extract Payload
            string resourceName = "installer_payload.zip";
            // The manifest resource name must match exactly, case included.
            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    MessageBox.Show("Internal Error: Payload not found in resources.");
                    return;
                }

                string zipPath = Path.Combine(tempDir, "payload.zip");
                using (FileStream fileStream = new FileStream(zipPath, FileMode.Create))
                {
                    resourceStream.CopyTo(fileStream);
                }

                // ExtractToDirectory throws if a target file already exists, so the archive must
                // not contain an entry named payload.zip.
                ZipFile.ExtractToDirectory(zipPath, tempDir);
            }

            // 3. Launch Setup
            string exePath = Path.Combine(tempDir, "SpdFlasherSetup.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = exePath;
            startInfo.WorkingDirectory = tempDir;
            if (args != null && args.Length > 0)
            {
                // Each argument is wrapped in quotes with inner quotes escaped, and the backslashes
                // before an inner or the closing quote doubled, so an argument reaches setup as one
                // argument: a b becomes "a b", and C:\dir\ becomes "C:\dir\\".
                startInfo.Arguments = string.Join(" ", Array.ConvertAll(args, delegate(string arg) { return "\"" + Regex.Replace(arg, @"(\\*)(""|\z)", delegate(Match m) { return m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : ""); }) + "\""; }));
            }
            // Setup is not waited on, so the temp folder must stay in place while it runs from
            // there.
            Process.Start(startInfo);
            
            // We exit now, Setup runs independently from Temp
        }
        catch (Exception ex)
        {
            MessageBox.Show("Launcher Error: " + ex.Message);
        }
    }
}
