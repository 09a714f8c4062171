/*
 * Deletes one file or folder through the Windows Shell's IFileOperation COM object, optionally
 * sending it to the Recycle Bin. Delete creates the operation object, turns the path into an
 * IShellItem, sets the flags, queues a single deletion, runs it, and then asks whether anything
 * was aborted. Both COM references are released in the finally block whether the call succeeds or
 * throws.
 */
using System.Runtime.InteropServices;

namespace FenlaTra.Windows;

internal static class ShellFileOperation
{
    internal static void Delete(string path, bool recycle)
    {
        object? operation = null;
        IShellItem? item = null;
        try
        {
            // The COM class is created from its class id; the null-forgiving operators mean a
            // missing registration surfaces as an exception here rather than a null.
            operation = Activator.CreateInstance(Type.GetTypeFromCLSID(new("3AD05575-8857-4850-9277-11B85BDB8E09"))!)!;
            Guid iid = typeof(IShellItem).GUID;
            // A failing HRESULT, such as one for a path the shell cannot parse, becomes an
            // exception; item may still be null then, which the finally block allows for.
            Marshal.ThrowExceptionForHR(CreateItem(path, 0, ref iid, out item));
            IFileOperation fileOperation = (IFileOperation)operation;
            // The recycle bit is OR-ed in only when recycle is true; the other bits are always
            // set.
            fileOperation.SetOperationFlags((uint)(0x414 | (recycle ? 0x80000 : 0) | 0x100000));
            fileOperation.DeleteItem(item, 0);
            fileOperation.PerformOperations();
            fileOperation.GetAnyOperationsAborted(out bool aborted);
            // An aborted operation throws, so a cancelled delete is never reported to the caller
            // as success.
            if (aborted) throw new IOException("Opération Shell interrompue.");
        }
        finally
        {
            if (item != null) Marshal.ReleaseComObject(item);
            if (operation != null) Marshal.ReleaseComObject(operation);
        }
    }
    [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode)]
    private static extern int CreateItem(string path, nint binding, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem item);
    /// <summary>
    /// For an IUnknown-based interop interface the declaration order must match the native vtable,
    /// so the unused members stay declared to keep DeleteItem, PerformOperations and
    /// GetAnyOperationsAborted in their slots.
    /// </summary>
    [ComImport, Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        void Advise(nint sink, out uint cookie);
        void Unadvise(uint cookie);
        void SetOperationFlags(uint flags);
        void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
        void SetProgressDialog(nint dialog);
        void SetProperties(nint properties);
        void SetOwnerWindow(nint owner);
        void ApplyPropertiesToItem(IShellItem item);
        void ApplyPropertiesToItems(nint items);
        void RenameItem(IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name, nint sink);
        void RenameItems(nint items, [MarshalAs(UnmanagedType.LPWStr)] string name);
        void MoveItem(IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? name, nint sink);
        void MoveItems(nint items, IShellItem destination);
        void CopyItem(IShellItem item, IShellItem destination,
            [MarshalAs(UnmanagedType.LPWStr)] string? name, nint sink);
        void CopyItems(nint items, IShellItem destination);
        void DeleteItem(IShellItem item, nint sink);
        void DeleteItems(nint items);
        void NewItem(IShellItem destination, uint attributes,
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string? template, nint sink);
        void PerformOperations();
        void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }
    /// <summary>
    /// Only passed back to IFileOperation as an opaque item, but declared in vtable order for the
    /// same reason.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint binding, ref Guid handler, ref Guid iid, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, out nint name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
}
