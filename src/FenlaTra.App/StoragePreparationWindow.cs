/*
 * Lists each copy of each duplicate group in a LargeSpaceReport as a checkbox and turns the ticked
 * paths into a revalidated proposal through StorageActionPreparation. The proposal is registered
 * with a StorageReviewService rooted under the data folder and saved as JSON, and the copies are
 * moved only once consent is ticked. The window's state lives in constructor locals: the proposal,
 * a busy flag and the checkbox-to-path map. Changing the selection clears the proposal and
 * consent, so the move acts only on a manifest built from the current ticks. Restore reads the
 * service's receipts and opens a StorageRestorationWindow for the chosen one, which runs a single
 * restore and exposes its Outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;

/// <summary>Exact-copy preview and lifecycle, with every destructive action left behind consent.</summary>
internal sealed class StoragePreparationWindow : Window
{
    internal StoragePreparationWindow(LargeSpaceReport report)
    {
        Title = LocalText.Display("TRINITY · préparer les copies", false); Width = 790; Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Background");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text");
        // One service instance is shared by prepare, move and restore, so the receipts offered for
        // restoration come from the same storage-actions folder the moves use.
        StorageReviewService service = new(Path.Combine(ShieldStorageLocations.DataRoot, "storage-actions"));
        // A null proposal means nothing may be moved. It is set only by a successful prepare and
        // cleared by any selection change, failure or completed move.
        StorageActionProposal? proposal = null;
        bool busy = false;
        StackPanel content = new() { Margin = new Thickness(24) };
        content.Children.Add(new TextBlock { Text = LocalText.Display("Copies exactes · sélection contrôlée", false), FontSize = 23 });
        content.Children.Add(new TextBlock { Text = LocalText.Display("Choisissez les copies à mettre à l'écart. Au moins une copie reste en place. Le déplacement est réversible et ne libère aucun espace. La restauration reste disponible après réouverture, sans nouvelle analyse.", false), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        content.Children.Add(new TextBlock { Text = LocalText.Get("TrialPaidActions"), TextWrapping = TextWrapping.Wrap });
        // Each key is a checkbox and its value the exact copy path it stands for. SetBusy also
        // walks the keys to lock them during work.
        Dictionary<CheckBox, string> rows = [];
        // With a null report, the null-conditional count compares as false, so the restore-only
        // hint is shown instead of the selection prompt.
        TextBlock status = new() { Name = "StorageStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12), Text = LocalText.Display(report?.Duplicates.Count > 0 ? "Sélectionnez les copies à revalider." : "Pour préparer des copies, analysez d'abord un dossier contenant des doublons. Vous pouvez restaurer une mise à l'écart existante.", false) };
        CheckBox consent = new() { Name = "StorageMoveConsent", Content = LocalText.Display("Je confirme le déplacement des seules copies du manifeste vers le dossier de revue indiqué", false), IsChecked = false, Margin = new Thickness(0, 12, 0, 12) };
        Button move = new() { Name = "StorageMove", Content = LocalText.Display("METTRE À L'ÉCART CE MANIFESTE", false), IsEnabled = false };
        Button restore = new() { Name = "StorageRestore", Content = LocalText.Display("RESTAURER UNE MISE À L'ÉCART", false), Margin = new Thickness(0, 12, 0, 0) };
        // A null report builds no rows, which leaves prepare disabled while restore stays usable.
        if (report is not null)
            foreach (var group in report.Duplicates)
            {
                content.Children.Add(new TextBlock { Text = LocalText.Display($"{CleanerViewModel.Size(group.BytesPerCopy)} · SHA256 {group.Sha256}", false), Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Cyan"), Margin = new Thickness(0, 12, 0, 6) });
                foreach (var copy in group.Copies)
                {
                    CheckBox check = new() { Content = LocalText.Display(copy.Path, false), IsChecked = false, Margin = new Thickness(0, 4, 0, 4) };
                    rows.Add(check, copy.Path);
                    content.Children.Add(check);
                    // Ticking or unticking any copy drops the prepared proposal and consent, so a
                    // manifest that no longer matches the ticks cannot be moved.
                    check.Checked += (_, _) => { proposal = null; consent.IsChecked = false; Sync(); };
                    check.Unchecked += (_, _) => { proposal = null; consent.IsChecked = false; Sync(); };
                }
            }
        // Created after the rows are built so its enabled state can use rows.Count. For example, a
        // report with zero duplicate groups yields zero rows and a disabled button.
        Button prepare = new() { Name = "StoragePrepare", Content = LocalText.Display("REVALIDER ET PRÉPARER LE MANIFESTE", false), Margin = new Thickness(0, 14, 0, 0), IsEnabled = rows.Count > 0 };
        void Sync()
        {
            // Move becomes clickable only when three conditions hold together: no action is
            // running, a proposal exists and consent is ticked.
            move.IsEnabled = !busy && proposal is not null && consent.IsChecked is true;
        }
        // Locks or unlocks every input together and then recomputes the move button, so no second
        // action can start while one is awaited.
        void SetBusy(bool value)
        {
            busy = value;
            prepare.IsEnabled = !value && rows.Count > 0;
            restore.IsEnabled = !value;
            foreach (CheckBox check in rows.Keys) check.IsEnabled = !value;
            consent.IsEnabled = !value;
            Sync();
        }
        prepare.Click += async (_, _) =>
        {
            if (report is null) return;
            SetBusy(true);
            // Consent and proposal are reset before the await, so a failed preparation leaves
            // nothing that could be moved.
            consent.IsChecked = false;
            proposal = null;
            try
            {
                // Only ticked rows are passed. CancellationToken.None means the call runs to
                // completion, and the Closing handler keeps the window open meanwhile.
                proposal = await StorageActionPreparation.PrepareAsync(report, rows.Where(x => x.Key.IsChecked == true).Select(x => x.Value).ToArray(), CancellationToken.None);
                service.Prepare(proposal);
                // The same proposal is also written as indented JSON to
                // storage-proposals/<Id>.json under the data root.
                ShieldStorageLocations.WriteVerifiedText(Path.Combine(ShieldStorageLocations.DataRoot, "storage-proposals", $"{proposal.Id}.json"), JsonSerializer.Serialize(proposal, new JsonSerializerOptions { WriteIndented = true }));
                // Shows each copy to move beside the copy that stays, followed by the review
                // folder from the service.
                status.Text = LocalText.Display(string.Join("\n", proposal.Copies.Select(x => $"DÉPLACER · {x.SelectedPath}\nCONSERVER · {x.KeptPath}")) + $"\nDossier de revue : {service.Destination(proposal)}\nAucune suppression ; espace inchangé.", false);
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // Clearing the proposal here ensures a half-prepared manifest never enables the
                // move button.
                proposal = null;
                status.Text = LocalText.Display("Préparation refusée : " + error.Message, false);
            }
            finally { SetBusy(false); }
        };
        move.Click += async (_, _) =>
        {
            // The enabled state is rechecked so a click that slips through cannot act without a
            // proposal and consent.
            if (proposal is null || !move.IsEnabled) return;
            SetBusy(true);
            try
            {
                // Awaited before ExecuteAsync, so an exception thrown here ends the handler before
                // the service is asked to move anything.
                await HubCommercialPolicy.RequireAsync();
                var outcome = await service.ExecuteAsync(proposal, consented: true);
                // The freed space is reported as zero because copies are moved to the review
                // folder, not deleted.
                status.Text = LocalText.Display($"{outcome.Moved} copies déplacées · {outcome.Failed} échecs. Espace libéré : 0 octet.\n" + string.Join("\n", outcome.Details), false);
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                status.Text = LocalText.Display("Action non entièrement confirmée : " + error.Message, false);
            }
            finally
            {
                // Runs on success and failure alike, so the same proposal cannot be executed twice
                // from this window; a new move needs a fresh prepare.
                proposal = null;
                consent.IsChecked = false;
                SetBusy(false);
            }
        };
        // Restore does not call SetBusy because the dialogs it opens are modal to this window.
        restore.Click += (_, _) =>
        {
            try
            {
                IReadOnlyList<StorageReviewReceipt> receipts = service.ReadReceipts();
                // With no receipts on disk, the handler only reports that there is nothing to
                // restore and opens no dialog.
                if (receipts.Count == 0)
                {
                    status.Text = LocalText.Display("Aucune copie à restaurer dans les manifestes locaux.", false);
                    return;
                }
                Window choose = new() { Owner = this, Title = LocalText.Display("TRINITY · restauration", false), Width = 700, Height = 450, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, Foreground = Foreground };
                StackPanel list = new() { Margin = new Thickness(20) };
                foreach (StorageReviewReceipt receipt in receipts)
                {
                    // Each receipt gets its own button labelled with its id, copy count and root.
                    Button choice = new() { Name = "StorageReceipt", Content = LocalText.Display($"{receipt.Id} · {receipt.Copies.Count} copies · {receipt.Root}", false), Margin = new Thickness(0, 8, 0, 8) };
                    list.Children.Add(choice);
                    // The chooser stays open after a restore, so several receipts can be handled
                    // in turn. Outcome stays null if the confirmation window is closed without
                    // running.
                    choice.Click += (_, _) =>
                    {
                        StorageRestorationWindow window = new(service, receipt) { Owner = choose };
                        window.ShowDialog();
                        if (window.Outcome is not null) status.Text = LocalText.Display($"{window.Outcome.Restored} restaurées · {window.Outcome.Failed} échecs\n" + string.Join("\n", window.Outcome.Details), false);
                    };
                }
                choose.Content = new ScrollViewer { Content = list };
                choose.ShowDialog();
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                status.Text = LocalText.Display("Restauration indisponible : " + error.Message, false);
            }
        };
        consent.Checked += (_, _) => Sync();
        consent.Unchecked += (_, _) => Sync();
        // Closing is cancelled while an action is awaited, so the window cannot vanish mid-move.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        content.Children.Add(prepare);
        content.Children.Add(status);
        content.Children.Add(consent);
        content.Children.Add(move);
        content.Children.Add(restore);
        Button close = new() { Content = LocalText.Display("FERMER", false), Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        content.Children.Add(close);
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}

/// <summary>
/// Modal confirmation for one receipt: it shows every review-to-original pair, requires its own
/// consent and allows a single restore attempt.
/// </summary>
internal sealed class StorageRestorationWindow : Window
{
    internal StorageRestorationWindow(StorageReviewService service, StorageReviewReceipt receipt)
    {
        Title = LocalText.Display("TRINITY · confirmer la restauration", false); Width = 720; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Background");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text");
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = LocalText.Display("Restaurer ces copies", false), FontSize = 23 });
        panel.Children.Add(new TextBox { Name = "StorageRestoreManifest", Text = LocalText.Display(string.Join("\n", receipt.Copies.Select(x => x.Review + " → " + x.Original)) + "\nAucun original existant ne sera écrasé.", false), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        CheckBox consent = new() { Name = "StorageRestoreConsent", Content = LocalText.Display("Je confirme la restauration de ce manifeste exact", false), IsChecked = false, Margin = new Thickness(0, 12, 0, 12) };
        Button run = new() { Name = "StorageRestoreExecute", Content = LocalText.Display("RESTAURER", false), IsEnabled = false };
        TextBlock status = new() { Name = "StorageRestoreStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        // consumed marks the window as spent once a restore has been attempted, whether it
        // succeeded or failed.
        bool busy = false, consumed = false;
        // Ticking consent enables restore only if no call is running and none has been attempted
        // yet.
        consent.Checked += (_, _) => run.IsEnabled = !busy && !consumed;
        // Unticking consent disables restore at once, without rechecking busy or consumed.
        consent.Unchecked += (_, _) => run.IsEnabled = false;
        run.Click += async (_, _) =>
        {
            // The button and consent are disabled before the await, so a second click cannot start
            // a parallel restore.
            busy = true; run.IsEnabled = false; consent.IsEnabled = false;
            try
            {
                // Storing the result in Outcome lets the owning window read it after ShowDialog
                // returns.
                Outcome = await service.RestoreAsync(receipt, consented: true);
                consumed = true;
                consent.Content = LocalText.Display("Cette restauration manifestée n'est disponible qu'une seule fois.", false);
                status.Text = LocalText.Display($"{Outcome.Restored} restaurées · {Outcome.Failed} échecs\n" + string.Join("\n", Outcome.Details), false);
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // A handled failure also consumes the window, so the same receipt is not retried
                // from this dialog.
                consumed = true;
                consent.Content = LocalText.Display("Cette restauration manifestée n'est disponible qu'une seule fois.", false);
                status.Text = LocalText.Display("Restauration refusée ou interrompue : " + error.Message, false);
            }
            finally { busy = false; run.IsEnabled = !consumed; consent.IsEnabled = !consumed; }
        };
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        panel.Children.Add(consent);
        panel.Children.Add(run);
        panel.Children.Add(status);
        Button close = new() { Content = LocalText.Display("FERMER", false) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// Null until RestoreAsync returns. It is set only on success and read by the caller once the
    /// dialog closes.
    /// </summary>
    internal StorageReviewOutcome? Outcome { get; private set; }
}
