/*
 * Unpacks an application bundle embedded in this executable into a per-user folder named after the
 * bundle's id, then starts the unpacked program. Main holds a named mutex keyed by the same id so
 * that launchers of one build don't unpack at once. It extracts only when the marker file is
 * missing or stale or either key executable is absent. Extraction runs on a worker thread while
 * the UI thread keeps a small progress window responsive. Settings and data from earlier installs
 * are copied in before the marker is written, so an interrupted run repeats on the next launch.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;

internal static class Program
{
    private const string PayloadId = "b2f0d743159a6ac79d8be244b7a9024fb2b523e83155d75205f6648727177b4a";
    private static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "StarBoat");
    /// <summary>
    /// Each payload id gets its own folder, named from the id's first twelve characters, so a new
    /// build unpacks beside older ones instead of over them; MigrateUserState later reads those
    /// older app-* folders.
    /// </summary>
    private static readonly string TargetDirectory = Path.Combine(InstallRoot, "app-" + PayloadId[..12]);
    private static readonly string LegacyTargetDirectory = Path.Combine(InstallRoot, "app");
    private static readonly string ApplicationPath = Path.Combine(TargetDirectory, "StarBoat.exe");
    private static readonly string CorePath = Path.Combine(
        TargetDirectory,
        "resources",
        "bin",
        "xray",
        "xray.exe");
    /// <summary>
    /// Written last by ExtractPayload, so a missing marker or one with different content means the
    /// install is unfinished or belongs to another payload.
    /// </summary>
    private static readonly string PayloadMarkerPath = Path.Combine(TargetDirectory, ".starboat-payload-id");

    [STAThread]
    private static int Main()
    {
        Form? progressWindow = null;

        try
        {
            // Because the name includes the payload id, only launchers of the same build wait on
            // each other; after two minutes the wait gives up and the error dialog is shown.
            using var mutex = new Mutex(false, $"StarBoat.SingleExe.{PayloadId}");
            try
            {
                if (!mutex.WaitOne(TimeSpan.FromMinutes(2)))
                {
                    throw new InvalidOperationException("Another StarBoat update is in progress.");
                }
            }
            catch (AbandonedMutexException)
            {
                // A launcher killed while holding the mutex hands it on to this one; the extraction
                // check below still finds an unpack it left unfinished by the missing marker.
            }

            try
            {
                if (NeedsPayloadExtraction())
                {
                    progressWindow = CreateProgressWindow();
                    progressWindow.Show();
                    var extraction = Task.Run(ExtractPayload);
                    // Waiting on the task's handle in 50 ms slices while calling DoEvents keeps
                    // the progress window painted; GetResult afterwards rethrows any extraction
                    // failure so the outer catch reports it.
                    while (!((IAsyncResult)extraction).AsyncWaitHandle.WaitOne(50))
                    {
                        Application.DoEvents();
                    }
                    extraction.GetAwaiter().GetResult();
                }
            }
            finally
            {
                // The mutex is released and the window removed on success and failure alike,
                // before either the launch or the error dialog.
                mutex.ReleaseMutex();
                progressWindow?.Close();
                progressWindow?.Dispose();
            }

            Process.Start(new ProcessStartInfo(ApplicationPath)
            {
                UseShellExecute = true,
                WorkingDirectory = TargetDirectory
            });

            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "StarBoat could not start. " + exception.Message,
                "StarBoat",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static bool NeedsPayloadExtraction()
    {
        // Evaluation short-circuits, so the marker is read only when it exists; Trim tolerates
        // trailing whitespace or a newline in it.
        return !File.Exists(PayloadMarkerPath) ||
            File.ReadAllText(PayloadMarkerPath).Trim() != PayloadId ||
            !File.Exists(ApplicationPath) ||
            !File.Exists(CorePath);
    }

    private static void ExtractPayload()
    {
        // The zip is staged on disk inside the target folder, then extracted and deleted.
        Directory.CreateDirectory(TargetDirectory);
        var archivePath = Path.Combine(TargetDirectory, "payload.zip");

        using var payload = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("StarBoat.Payload") ??
            throw new InvalidOperationException("Embedded application payload is missing.");
        using (var archive = File.Create(archivePath))
        {
            payload.CopyTo(archive);
        }

        // Overwrite is on so a rerun after an interrupted extraction replaces files left from the
        // earlier attempt.
        ZipFile.ExtractToDirectory(
            archivePath,
            TargetDirectory,
            true);

        File.Delete(archivePath);
        // Migration runs before the marker is written, so a failure here leaves no marker and the
        // whole extraction reruns next launch.
        MigrateUserState();
        File.WriteAllText(PayloadMarkerPath, PayloadId);
    }

    private static void MigrateUserState()
    {
        if (!Directory.Exists(InstallRoot))
        {
            return;
        }

        var existingInstallations = new List<string>();
        if (Directory.Exists(LegacyTargetDirectory))
        {
            existingInstallations.Add(LegacyTargetDirectory);
        }
        existingInstallations.AddRange(Directory.GetDirectories(InstallRoot, "app-*"));

        // Sources are visited newest last-write time first, and each item is copied only when
        // still absent at the destination. So the newest install holding an item supplies it. For
        // example, if folders A and B both hold guiNDB.db and B was written later, B's copy is
        // taken and A's skipped.
        foreach (var source in existingInstallations
            .Where(path => !string.Equals(path, TargetDirectory, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(Directory.GetLastWriteTimeUtc))
        {
            foreach (var directoryName in new[] { "guiConfigs", "guiLogs" })
            {
                var sourceDirectory = Path.Combine(source, directoryName);
                var destination = Path.Combine(TargetDirectory, directoryName);
                if (Directory.Exists(sourceDirectory) && !Directory.Exists(destination))
                {
                    try
                    {
                        CopyDirectory(sourceDirectory, destination);
                    }
                    catch
                    {
                        // A partly copied folder is removed, so the retry copies it again as a whole.
                        // A folder that was never created is left alone, so the copy's own error is shown.
                        if (Directory.Exists(destination))
                        {
                            Directory.Delete(destination, true);
                        }
                        throw;
                    }
                }
            }

            foreach (var fileName in new[] { "guiNConfig.json", "guiNDB.db" })
            {
                var sourceFile = Path.Combine(source, fileName);
                var destination = Path.Combine(TargetDirectory, fileName);
                if (File.Exists(sourceFile) && !File.Exists(destination))
                {
                    File.Copy(sourceFile, destination);
                }
            }
        }
    }

    /// <summary>
    /// Creates the destination, then recurses into each subfolder. With overwrite off, any existing
    /// file makes it throw; MigrateUserState then deletes the partial result.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: false);
        }

        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(
                directory,
                Path.Combine(destination, Path.GetFileName(directory)));
        }
    }

    private static Form CreateProgressWindow()
    {
        // Called before any control is created, so the form and label are drawn with visual
        // styles.
        Application.EnableVisualStyles();

        // Fixed size, topmost and without a control box, so the user cannot close it during
        // extraction; Main closes it itself.
        return new Form
        {
            Text = "StarBoat",
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            ClientSize = new Size(350, 118),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            TopMost = true,
            ShowInTaskbar = true,
            Controls =
            {
                new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Microsoft YaHei UI", 10f),
                    Text = "StarBoat 正在准备运行组件…" + Environment.NewLine + "首次启动最多需要一分钟，请稍候。"
                }
            }
        };
    }
}
