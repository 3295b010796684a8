using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Обновление десктоп-программы автоматически: фоновая проверка, кэш
/// верифицированного ответа помимо повторных сетевых запросов, отмена без
/// влияния на закрытие, безопасный захват результата из фоновых потоков.
/// </summary>
internal sealed class DesktopUpdatePush : IDisposable {
    /// <summary>Расположение, зашитое в сборку: заменить его может только адрес этой машины из SELVEFEN_UPDATE_ADDRESS.</summary>
    internal static readonly Uri OfficialAddress = Uri.TryCreate(Environment.GetEnvironmentVariable("SELVEFEN_UPDATE_ADDRESS"), UriKind.Absolute, out Uri local) && local.IsLoopback && !local.IsFile ? local : new Uri("https://downloads.example/render360/updates/release.json");

    /// <summary>Установленная версия читается из ReleaseInfo.</summary>
    internal static readonly Version InstalledVersion = new Version(ReleaseInfo.ApplicationVersion);

    private readonly string cachePath;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly SemaphoreSlim checks = new SemaphoreSlim(1, 1);

    /// <summary>Момент следующей проверки в формате UTC.</summary>
    private DateTime nextCheck;
    private bool disposed;

    internal OnlineRelease Release { get; private set; }

    internal bool HasUpdate {
        // With no release known, there is never an update.
        get { return Release != null && Release.Desktop.Version > InstalledVersion; }
    }

    internal bool Required {
        get { return HasUpdate && Release.RequiresDesktopUpdate(InstalledVersion); }
    }

    internal DesktopUpdatePush(string directory) {
        cachePath = Path.Combine(directory, "official-release.json");
    }

    /// <summary>Кэш читается с диска только здесь, на пуле потоков, а не в конструкторе на потоке Windows Forms.</summary>
    internal async Task Restore() {
        try {
            OnlineRelease cached = await Task.Run(Read);
            // A network result that arrived before the cache finished loading is newer, so the
            // cached answer only fills an empty slot.
            if (!disposed && Release == null) {
                Release = cached;
            }
        } catch (Exception) {}
    }

    internal async Task CheckIfDue() {
        if (disposed || DateTime.UtcNow < nextCheck) {
            return;
        }
        // The next check is pushed five minutes ahead before awaiting, so calls made while a check
        // is running return at once instead of starting another one.
        nextCheck = DateTime.UtcNow.AddMinutes(5);
        try {
            await CheckNow(stop.Token);
        } catch (OperationCanceledException) {
            /* При выходе из программы просто останавливается. */
        } catch (Exception) {
            /* Следующая попытка позже; без извещений пользователю. */
            nextCheck = DateTime.UtcNow.AddMinutes(2);
        }
    }

    /// <summary>Проверка по сети; проверенный ответ сохраняется в кэш.</summary>
    internal async Task<OnlineRelease> CheckNow(CancellationToken cancellation) {
        // This token fires on either the caller's cancellation or Dispose, and it is disposed on
        // every exit path.
        CancellationTokenSource both = CancellationTokenSource.CreateLinkedTokenSource(cancellation, stop.Token);
        try {
            // Only one network check runs at a time, and later callers wait their turn.
            await checks.WaitAsync(both.Token);
            try {
                OnlineRelease release = await OnlineUpdateFeed.CheckAsync(OfficialAddress, both.Token, SaveVerified);
                if (!disposed) {
                    Release = release;
                }
                return release;
            } finally {
                checks.Release();
            }
        } finally {
            both.Dispose();
        }
    }

    private OnlineRelease Read() { return OnlineUpdateFeed.ReadCachedRelease(cachePath); }

    /// <summary>Уже проверенный ответ — именно его переживает перезапуск программы.</summary>
    private void SaveVerified(byte[] envelope) {
        // A unique temporary name keeps two saves from writing the same file. After the replace or
        // move succeeds, the temp file is gone and the delete in finally does nothing.
        string temp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
            File.WriteAllBytes(temp, envelope);
            if (File.Exists(cachePath)) {
                // File.Replace needs an existing destination, so the first save uses Move instead.
                File.Replace(temp, cachePath, null);
            } else {
                File.Move(temp, cachePath);
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        } finally {
            try { File.Delete(temp); } catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
    }

    public void Dispose() {
        // A repeated Dispose returns early, so Cancel is never called on a source that is already
        // disposed.
        if (disposed) {
            return;
        }
        disposed = true;
        stop.Cancel();
        stop.Dispose();
    }
}
