using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace TriPDF {
  // Surveille les mises à jour en silence, toutes les quatre heures.
  // En cas d'échec, rien ne s'affiche : l'application reste utilisable.
  sealed class AppUpdates : IDisposable {
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private Timer timer;
    /// <summary>
    /// Set while a check runs, so an overlapping timer tick returns at once instead of starting a
    /// second check.
    /// </summary>
    private int running;

    public void Start() {
      var token = lifetime.Token;
      // A due time of zero runs the first check right away, then every four hours.
      timer = new Timer(async _ => await Check(token), null,
        TimeSpan.Zero, TimeSpan.FromHours(4));
    }

    private async Task Check(CancellationToken token) {
      if (token.IsCancellationRequested || Interlocked.Exchange(ref running, 1) != 0) return;
      try {
        var source = new SimpleWebSource("https://updates.example/downloads/tricamion/windows/");
        var manager = new UpdateManager(source);
        if (!manager.IsInstalled) return;
        var update = await manager.CheckForUpdatesAsync();
        if (update == null || token.IsCancellationRequested) return;

        // Une mise à jour déjà téléchargée, au moins aussi récente, n'est pas téléchargée de nouveau.
        var pending = manager.UpdatePendingRestart;
        if (pending != null && pending.Version.CompareTo(update.TargetFullRelease.Version) >= 0) return;

        await manager.DownloadUpdatesAsync(update, null, token);
      } catch (OperationCanceledException) {
      } catch (Exception ex) {
        Trace.TraceWarning("Mise à jour indisponible : {0}", ex.GetType().Name);
      } finally {
        // Cleared in finally so a failed check never blocks later ticks.
        Interlocked.Exchange(ref running, 0);
      }
    }

    /// <summary>
    /// The timer goes first so no new tick starts, then cancellation stops a download in progress.
    /// </summary>
    public void Dispose() {
      timer?.Dispose();
      lifetime.Cancel();
    }
  }
}
