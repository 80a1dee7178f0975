/*
 * Main applies any pending Velopack update at startup. It then extracts the native archive
 * embedded in the assembly to a per-user cache folder named after its hash and adds that folder to
 * the DLL search path. After that it initializes pdfium for the whole run and opens the main
 * window, passing the first command-line argument or null. Update checks begin once the window is
 * shown, and any startup failure is shown in a message box instead of crashing.
 */
namespace TriPDF;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Velopack;

static class Program
{
    /// <summary>
    /// Set once in Main before any window exists; it points to the folder holding the extracted
    /// native files.
    /// </summary>
    internal static string DataFolder;

    [DllImport("kernel32", SetLastError = true)] private static extern bool SetDefaultDllDirectories(uint flags);
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr AddDllDirectory(string path);

    [STAThread]
    static void Main(string[] args)
    {
        VelopackApp.Build().SetAutoApplyOnStartup(true).Run();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            DataFolder = InstallResources();
            // This must come before the first pdfium call, because that call loads the DLL and it
            // has to be found in DataFolder.
            if (!SetDefaultDllDirectories(0x00000C00) || AddDllDirectory(DataFolder) == IntPtr.Zero)
                throw new IOException("Windows ne peut pas charger les composants de lecture.");
            PdfDocument.FPDF_InitLibrary();
            try
            {
                using var window = new MainWindow(args.FirstOrDefault());
                using var updates = new AppUpdates();
                // Démarrage différé jusqu'à l'affichage.
                window.Shown += (_, _) => updates.Start();
                Application.Run(window);
            }
            finally { PdfDocument.FPDF_DestroyLibrary(); }
        }
        catch (Exception error) { MessageBox.Show(error.Message, "TriPDF", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // Le moteur est embarqué dans l’exe : une installation sur clé ne contient
    // ainsi qu’un seul fichier, facile à copier ou remplacer.
    private static string InstallResources()
    {
        using var archive = typeof(Program).Assembly.GetManifestResourceStream("native.zip");
        using var sha = SHA256.Create();
        // The first 24 hex characters of the archive's SHA-256 name the folder, so a changed
        // archive extracts to a new folder instead of mixing with old files.
        var digest = BitConverter.ToString(sha.ComputeHash(archive)).Replace("-", "").Substring(0, 24);
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TriCamion", "Moteur");
        Directory.CreateDirectory(cache);
        var folder = Path.Combine(cache, digest);
        // Serializes extraction between instances in the same session. An abandoned mutex is still
        // acquired, so extraction goes ahead.
        using var mutex = new Mutex(false, @"Local\TriCamion-" + digest);
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        try
        {
            // Hashing read the stream to its end, so it is rewound before unzipping.
            archive.Position = 0;
            using var zip = new ZipArchive(archive, ZipArchiveMode.Read, true);
            Directory.CreateDirectory(folder);
            foreach (var entry in zip.Entries)
            {
                var path = Path.Combine(folder, entry.FullName);
                // A file already present with the entry's exact length counts as extracted, so
                // later starts copy only missing or size-mismatched files.
                if (File.Exists(path) && new FileInfo(path).Length == entry.Length) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Data goes to a ".part" file first, and the final name only ever appears
                // complete.
                var partial = path + ".part";
                using (var source = entry.Open()) using (var target = File.Create(partial)) source.CopyTo(target);
                if (File.Exists(path)) File.Replace(partial, path, null);
                else File.Move(partial, path);
            }
        }
        finally { mutex.ReleaseMutex(); }
        return folder;
    }
}
