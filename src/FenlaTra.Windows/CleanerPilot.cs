using System.Text.Json;
using FenlaTra.Core;
namespace FenlaTra.Windows;

/// <summary>
/// The approved pilot receipt holds the pilot's cleaner journal entries (JSON lines) in the
/// development data, apart from the live journal so the history never lists them twice.
/// </summary>
public static class CleanerPilotReceipt
{
    internal const string FixtureRoot = @"D:\SAUVEGARDE\FENLATRA\.data\cleaner-tests";

    public static ApprovedPilotReceipt ReadValidated()
    {
        var path = Path.Combine(ShieldStorageLocations.DataRoot, "cleaner", "approved-pilot.jsonl");
        if (!File.Exists(path)) return new("Absent", "Aucun reçu de pilote approuvé dans les données de développement.", []);
        try
        {
            var entries = ShieldStorageLocations.ReadVerifiedText(path, 256 * 1024)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => JsonSerializer.Deserialize<CleanerHistoryEntry>(line) ?? throw new JsonException("Entrée vide.")).ToArray();
            // Every entry must be a journal step on a file of the isolated fixture, and at least one
            // result must be present.
            if (entries.Any(x => x.Kind is not ("PREPARED" or "RESULT") || x.Path is null || !CleanerFileSafety.Under(x.Path, FixtureRoot)) || !entries.Any(x => x.Kind == "RESULT"))
                return new("Refused", "Reçu de pilote refusé : entrée hors du jeu isolé ou sans résultat.", []);
            return new("Validated", $"Pilote approuvé · {entries.Count(x => x.Kind == "RESULT")} résultats journalisés dans le jeu isolé {FixtureRoot}.", entries);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or System.ComponentModel.Win32Exception)
        {
            return new("Refused", "Reçu de pilote illisible : " + error.Message, []);
        }
    }
}

public static class FirstPilotPlanner
{
    /// <summary>
    /// Describes the owned files a first pilot would create in the isolated fixture. Nothing is
    /// created and the proposal is never authorised here.
    /// </summary>
    public static FirstPilotProposal Prepare()
    {
        if (!ShieldStorageLocations.IsDevelopment) throw new InvalidOperationException("Pilote réservé aux données de développement.");
        return new(Guid.NewGuid(), Path.Combine(CleanerPilotReceipt.FixtureRoot, "first-pilot"),
        [
            new(".trinity-cleaner-fixture", 0, "Marqueur du jeu isolé exigé par le moteur ; jamais supprimé."),
            new(@"user-temp\owned-pilot.tmp", 96, "Fichier factice créé par le pilote ; seul candidat à la suppression."),
        ], false, "Proposition seulement : aucun fichier créé, rien sur C:, aucune suppression autorisée. Autorisation explicite requise avant tout pilote.");
    }
}
