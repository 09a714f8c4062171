/*
 * Provides the path and file checks the cleaner relies on: path normalisation and containment,
 * parent-folder pinning with owner checks, identity stamps read from open handles, rejection of
 * special files, and journal opening. Every native open uses Native for the \\?\ form and opens
 * reparse points themselves, so links are examined rather than followed. Inspect and InspectHandle
 * build a FileStamp from three handle queries plus the final path; callers compare stamps to
 * detect a file changed or swapped between scan and deletion. Failure and Unreadable turn native
 * codes into IOException or UnauthorizedAccessException, while Inspect's open keeps Win32Exception
 * for callers that test codes 2 and 3.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using FenlaTra.Core;
using Microsoft.Win32.SafeHandles;
namespace FenlaTra.Windows;

public static class CleanerFileSafety
{
    /// <summary>
    /// Bit flags for PinAncestors' owners argument; they combine with |.
    /// </summary>
    public static class AllowedOwners { public const uint Elevation = 1; public const uint LimitedUser = 2; }

    const uint FileTraverse = 0x20, FileReadAttributes = 0x80, ReadControl = 0x20000, GenericRead = 0x80000000, GenericWrite = 0x40000000;
    const uint ShareRead = 1, ShareWrite = 2, ShareDelete = 4, OpenExisting = 3, OpenAlways = 4;
    const uint BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000, OpenNoRecall = 0x00100000;
    const uint AttributeSystem = 0x4, AttributeDirectory = 0x10, AttributeDevice = 0x40, AttributeReparsePoint = 0x400, AttributeOffline = 0x1000,
        AttributeEncrypted = 0x4000, AttributeRecallOnOpen = 0x40000, AttributePinned = 0x80000, AttributeUnpinned = 0x100000, AttributeRecallOnDataAccess = 0x400000;
    const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>
    /// Makes the path absolute and drops a trailing separator, so C:\Temp\ and C:\Temp compare
    /// equal; a root such as C:\ keeps its separator.
    /// </summary>
    public static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    /// <summary>
    /// A null or blank path on either side never counts as Same, even when both sides are blank.
    /// </summary>
    public static bool Same(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(Full(left), Full(right), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Strictly below root: a path equal to root gives false, and the added separator stops
    /// C:\Temp2 from matching root C:\Temp.
    /// </summary>
    public static bool Under(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        string full = Full(path), prefix = Full(root);
        if (!Path.EndsInDirectorySeparator(prefix)) prefix += Path.DirectorySeparatorChar;
        return full.Length > prefix.Length && full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Handles are opened without FILE_SHARE_DELETE and with FILE_TRAVERSE (a data access right, so
    /// the share mode is enforced): while held, no ancestor can be renamed, moved or replaced.
    /// </summary>
    public static List<SafeFileHandle> PinAncestors(string path, uint owners = AllowedOwners.Elevation | AllowedOwners.LimitedUser)
    {
        // The stack is filled from the immediate parent up to the volume root, so enumeration
        // opens the root first and walks down.
        var chain = new Stack<string>();
        for (var current = Path.GetDirectoryName(Full(path)); current is not null; current = Path.GetDirectoryName(current)) chain.Push(current);
        // The current user's SID is fetched only when LimitedUser ownership is allowed.
        var user = (owners & AllowedOwners.LimitedUser) != 0 ? CurrentUser() : null;
        var handles = new List<SafeFileHandle>();
        try
        {
            foreach (var directory in chain)
            {
                // A share root (\\server\share) opens as a directory only with its trailing separator.
                var target = Path.GetDirectoryName(directory) is null && !Path.EndsInDirectorySeparator(directory) ? directory + Path.DirectorySeparatorChar : directory;
                // The share mode allows read and write but not delete. Backup semantics let a
                // directory be opened, and open-reparse-point opens a link itself.
                var handle = CreateFileW(Native(target), FileTraverse | FileReadAttributes | ReadControl, ShareRead | ShareWrite, 0, OpenExisting, BackupSemantics | OpenReparsePoint, 0);
                if (handle.IsInvalid)
                {
                    int error = Marshal.GetLastPInvokeError(); handle.Dispose();
                    // The first missing level ends the chain: nothing below it exists.
                    if (error is 2 or 3) break;
                    throw Failure(error);
                }
                handles.Add(handle);
                var basic = Query<FileBasicInfo>(handle, 0);
                if ((basic.FileAttributes & AttributeReparsePoint) != 0) throw new IOException("Dossier parent redirigé refusé : " + directory);
                if ((basic.FileAttributes & AttributeDirectory) == 0) throw new IOException("Parent qui n'est pas un dossier : " + directory);
                // Every check runs on the handle just added, so the folder that was checked is the
                // same one that stays held.
                if (!OwnerAllowed(handle, owners, user)) throw new IOException("Propriétaire de dossier parent non autorisé : " + directory);
            }
            // The caller owns the returned handles and must dispose them. On any failure, the
            // handles opened so far are disposed before the exception is rethrown.
            return handles;
        }
        catch { foreach (var handle in handles) handle.Dispose(); throw; }
    }
    /// <summary>
    /// Checks the whole chain once and releases it immediately; nothing stays pinned afterwards.
    /// </summary>
    public static void VerifyAncestors(string path) { foreach (var handle in PinAncestors(path)) handle.Dispose(); }

    /// <summary>
    /// Journal readers allow other readers and writers, and a missing journal is an error for them.
    /// </summary>
    public static FileStream OpenJournalRead(string path) => Open(path, GenericRead, ShareRead | ShareWrite, OpenExisting, FileAccess.Read);
    /// <summary>
    /// The writing handle shares read only, so a second writer is refused; OpenAlways creates the
    /// file if it is absent.
    /// </summary>
    public static FileStream OpenJournal(string path) => Open(path, GenericRead | GenericWrite, ShareRead, OpenAlways, FileAccess.ReadWrite);

    public static FileStamp Inspect(string path)
    {
        // Opened with attribute-read access only, full sharing and no-recall, so inspecting an
        // offline file does not bring its data back.
        using var handle = CreateFileW(Native(Full(path)), FileReadAttributes, ShareRead | ShareWrite | ShareDelete, 0, OpenExisting, BackupSemantics | OpenReparsePoint | OpenNoRecall, 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return InspectHandle(handle);
    }
    public static FileStamp InspectHandle(SafeFileHandle handle)
    {
        // The volume serial plus the two file-id halves identify the file independently of its
        // path; the other two queries add times, size, attributes and link count.
        var id = Query<FileIdInfo>(handle, 18);
        var basic = Query<FileBasicInfo>(handle, 0);
        var standard = Query<FileStandardInfo>(handle, 1);
        return new FileStamp(FinalPath(handle), id.VolumeSerialNumber, id.FileIdLow, id.FileIdHigh, basic.CreationTime, basic.LastWriteTime, basic.ChangeTime,
            standard.EndOfFile, standard.AllocationSize, basic.FileAttributes, standard.NumberOfLinks);
    }
    /// <summary>
    /// Checks run in order and the first match decides the reason; null means the stamp raises no
    /// objection here.
    /// </summary>
    public static string? RejectStamp(FileStamp stamp)
    {
        var a = stamp.Attributes;
        if ((a & AttributeReparsePoint) != 0) return "Point de réanalyse (lien ou jonction) : conservé.";
        if ((a & AttributeDirectory) != 0) return "Dossier : seuls les fichiers sont admis.";
        // A link count above 1 means the same data is reachable under another name.
        if (stamp.Links > 1) return "Fichier à plusieurs liens physiques : conservé.";
        if ((a & (AttributeOffline | AttributeRecallOnOpen | AttributeRecallOnDataAccess | AttributePinned | AttributeUnpinned)) != 0) return "Fichier nuage ou hors ligne : jamais rapatrié, conservé.";
        if ((a & AttributeSystem) != 0) return "Fichier système : conservé.";
        if ((a & AttributeEncrypted) != 0) return "Fichier chiffré : conservé.";
        if ((a & AttributeDevice) != 0) return "Périphérique : refusé.";
        return null;
    }
    /// <summary>
    /// Each missing level is created from the top down. Every level, existing or new, is refused if
    /// it is a link or a file.
    /// </summary>
    public static void CreateOwnedDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new IOException("Dossier de données non défini.");
        var chain = new Stack<string>();
        // The loop stops before the volume root, which is neither created nor checked.
        for (string? current = Full(path); current is not null && Path.GetDirectoryName(current) is not null; current = Path.GetDirectoryName(current)) chain.Push(current);
        foreach (var directory in chain)
        {
            if (!Directory.Exists(directory) && !File.Exists(directory)) Directory.CreateDirectory(directory);
            // GetAttributes reads the link itself, so a junction or symbolic link is seen, not followed.
            var attributes = File.GetAttributes(directory);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Dossier redirigé refusé : " + directory);
            if ((attributes & FileAttributes.Directory) == 0) throw new IOException("Un fichier occupe l'emplacement du dossier : " + directory);
        }
    }

    static FileStream Open(string path, uint access, uint share, uint disposition, FileAccess mode)
    {
        // disposition decides whether a missing file is an error or is created. The stamp check
        // below runs on the opened handle before a FileStream wraps it.
        var handle = CreateFileW(Native(Full(path)), access, share, 0, disposition, OpenReparsePoint | OpenNoRecall, 0);
        if (handle.IsInvalid) { int error = Marshal.GetLastPInvokeError(); handle.Dispose(); throw Failure(error); }
        try
        {
            var stamp = InspectHandle(handle);
            // A directory, a link, or a file with several links is refused, and the catch disposes
            // the handle.
            if ((stamp.Attributes & (AttributeReparsePoint | AttributeDirectory)) != 0 || stamp.Links > 1) throw new IOException("Fichier redirigé ou lié refusé : " + path);
            // On success the FileStream takes ownership of the handle.
            return new FileStream(handle, mode, 4096);
        }
        catch { handle.Dispose(); throw; }
    }
    static bool OwnerAllowed(SafeFileHandle handle, uint owners, SecurityIdentifier? user)
    {
        // Reads the owner SID from the handle. The returned descriptor is released by LocalFree in
        // finally, even when the check returns early.
        uint error = GetSecurityInfo(handle, 1, 1, out var owner, 0, 0, 0, out var descriptor);
        if (error != 0) throw Failure((int)error);
        try
        {
            // A null owner pointer is treated as not allowed.
            if (owner == 0) return false;
            var sid = new SecurityIdentifier(owner);
            // Elevation accepts Administrators, LocalSystem or the TrustedInstaller constant;
            // LimitedUser accepts only the current user's SID.
            return (owners & AllowedOwners.Elevation) != 0 && (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.Value == TrustedInstaller)
                || user is not null && sid == user;
        }
        finally { LocalFree(descriptor); }
    }
    static SecurityIdentifier? CurrentUser() { using var identity = WindowsIdentity.GetCurrent(); return identity.User; }
    static string FinalPath(SafeFileHandle handle)
    {
        // Starts with 512 characters. When the path is longer, the call returns the size it needs,
        // and the loop retries with a buffer of that length.
        var buffer = new char[512];
        while (true)
        {
            uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
            if (length == 0) throw Unreadable(Marshal.GetLastPInvokeError());
            if (length < buffer.Length)
            {
                var path = new string(buffer, 0, (int)length);
                // \\?\UNC\server\share\f becomes \\server\share\f and \\?\C:\f becomes C:\f, so
                // the result compares with Full paths in Same.
                return path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + path[8..] : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
            }
            buffer = new char[length];
        }
    }
    /// <summary>
    /// T must have the layout the requested information class returns, since sizeof(T) is passed as
    /// the buffer size.
    /// </summary>
    static unsafe T Query<T>(SafeFileHandle handle, int type) where T : unmanaged
    {
        T value;
        if (!GetFileInformationByHandleEx(handle, type, &value, (uint)sizeof(T))) throw Unreadable(Marshal.GetLastPInvokeError());
        return value;
    }
    /// <summary>
    /// C:\a becomes \\?\C:\a, \\srv\s\a becomes \\?\UNC\srv\s\a, and a path already in \\?\ form is
    /// kept as it is.
    /// </summary>
    internal static string Native(string full) => full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full : full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..] : @"\\?\" + full;
    // Only the types every caller catches: GetExceptionForHR alone gives ArgumentException for 87
    // and COMException for unmapped codes; -1 ignores stale COM error info on the thread.
    static Exception Failure(int error) => Marshal.GetExceptionForHR(unchecked((int)0x80070000 | error), -1) is { } mapped and (IOException or UnauthorizedAccessException) ? mapped : Unreadable(error);
    // A query on an open handle: never a Win32Exception, so error 3 (volume without a drive letter
    // in GetFinalPathNameByHandleW) is not read as "file vanished" by callers testing 2 and 3.
    static IOException Unreadable(int error) => new(new Win32Exception(error).Message, unchecked((int)0x80070000 | error));

    /// <summary>
    /// Sequential layouts matching the native records that Query reads; field order and types must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct FileBasicInfo { public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime; public uint FileAttributes; }
    [StructLayout(LayoutKind.Sequential)] struct FileStandardInfo { public long AllocationSize, EndOfFile; public uint NumberOfLinks; public byte DeletePending, Directory; }
    [StructLayout(LayoutKind.Sequential)] struct FileIdInfo { public ulong VolumeSerialNumber, FileIdLow, FileIdHigh; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern unsafe bool GetFileInformationByHandleEx(SafeFileHandle handle, int informationClass, void* information, uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, [Out] char[] path, uint length, uint flags);
    [DllImport("advapi32.dll")]
    static extern uint GetSecurityInfo(SafeFileHandle handle, int objectType, uint information, out nint owner, nint group, nint dacl, nint sacl, out nint descriptor);
    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint memory);
}
