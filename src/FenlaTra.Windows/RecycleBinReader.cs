/*
 * Reads the C: recycle bin on a dedicated background thread and never deletes anything. Totals
 * come from SHQueryRecycleBinW, and a preview of items comes from the Shell.Application COM
 * namespace, filtered to items deleted from a path starting with "C:". A static flag allows only
 * one read at a time, and the thread clears it when it finishes. Results pass through a
 * TaskCompletionSource, and the task returned to the caller stops waiting after 12 seconds.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Immutable;
using FenlaTra.Core;

namespace FenlaTra.Windows;

public static class RecycleBinReader
{
    /// <summary>
    /// The sequential layout matches the native record passed by reference, and Size must be set to
    /// the marshalled size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct QueryInfo { public uint Size; public long Bytes; public long Items; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBinW(string? root, ref QueryInfo info);
    /// <summary>
    /// Holds 1 while a read thread is alive and 0 otherwise, and is changed only through
    /// Interlocked.
    /// </summary>
    private static int running;

    public static Task<RecycleReport> ReadAsync(CancellationToken token)
    {
        // Atomically claims the flag, so a concurrent call throws at once without starting a
        // thread or touching the flag.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0) throw new InvalidOperationException("Une lecture Shell est déjà en cours.");
        var tcs = new TaskCompletionSource<RecycleReport>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            dynamic? app = null, folder = null, items = null;
            try
            {
                token.ThrowIfCancellationRequested();
                var info = new QueryInfo { Size = (uint)Marshal.SizeOf<QueryInfo>() };
                // A non-zero HRESULT becomes an exception; a COMException among these is turned
                // into the unavailable report below.
                var hr = SHQueryRecycleBinW("C:\\", ref info);
                if (hr != 0) Marshal.ThrowExceptionForHR(hr);
                var preview = new List<RecyclePreview>();
                var watch = Stopwatch.StartNew();
                var warning = "Volume C: uniquement ; aperçu Shell jusqu'à 100 éléments. Vidage désactivé : irréversible et non validé sur ce PC.";
                app = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application") ?? throw new IOException("Shell indisponible."));
                folder = app.NameSpace(10); items = folder.Items();
                var count = (int)items.Count;
                // Items from other volumes are skipped but still use up the 100 iterations, so the
                // preview can hold fewer than 100 entries.
                for (var i = 0; i < Math.Min(count, 100); i++)
                {
                    // Whether cancelled or past 8 seconds, the loop stops early and a report is
                    // still built. Only cancellation changes the status to "Partiel".
                    if (token.IsCancellationRequested || watch.Elapsed.TotalSeconds > 8) { warning += " Aperçu interrompu/partiel."; break; }
                    dynamic item = items.Item(i);
                    // A missing origin becomes a placeholder that does not start with "C:", so
                    // that item is skipped. Size stays null if absent or not parseable.
                    try { string origin = (string)(Convert.ToString(item.ExtendedProperty("System.Recycle.DeletedFrom")) ?? "Origine non confirmée"); if (!origin.StartsWith("C:", StringComparison.OrdinalIgnoreCase)) continue; string name = (string)(Convert.ToString(item.Name) ?? "Élément"); object? raw = item.ExtendedProperty("System.Size"); long? size = raw != null && long.TryParse(Convert.ToString(raw), out long parsed) ? parsed : null; preview.Add(new RecyclePreview(name, origin, size)); }
                    finally { if (Marshal.IsComObject(item)) Marshal.ReleaseComObject(item); }
                }
                // The totals cover the whole C: bin, not just the previewed items.
                tcs.TrySetResult(new RecycleReport(DateTimeOffset.UtcNow, info.Items, info.Bytes, preview.ToImmutableArray(), token.IsCancellationRequested ? "Partiel" : "Lecture Shell terminée", warning));
            }
            catch (OperationCanceledException) { tcs.TrySetCanceled(token); }
            catch (Exception exception) when (exception is COMException or IOException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { tcs.TrySetResult(new RecycleReport(DateTimeOffset.UtcNow, null, null, Array.Empty<RecyclePreview>(), "Indisponible", "Lecture Shell non confirmée : " + exception.Message)); }
            finally { foreach (object? raw in new object?[] { items, folder, app }) if (raw != null && Marshal.IsComObject(raw)) Marshal.ReleaseComObject(raw); Interlocked.Exchange(ref running, 0); }
        }) { IsBackground = true, Name = "TRINITY · corbeille lecture seule" };
        // Shell COM objects are used from a single-threaded apartment, so the thread is set to STA
        // before it starts.
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        return AwaitBounded(tcs.Task, token);
    }
    private static async Task<RecycleReport> AwaitBounded(Task<RecycleReport> task, CancellationToken token)
    {
        // On timeout the read thread keeps running and holds the flag, so calls made before it
        // finishes still throw.
        try { return await task.WaitAsync(TimeSpan.FromSeconds(12), token); }
        catch (TimeoutException) { return new RecycleReport(DateTimeOffset.UtcNow, null, null, Array.Empty<RecyclePreview>(), "Délai Shell dépassé", "Aucun total confirmé. Lecture unique en arrière-plan ; aucun vidage."); }
    }
}
