/*
 * Finds the open Explorer window whose folder matches the given directory and returns that
 * window's items as full file paths, in display order. TryGetAsync hands the work to a background
 * STA thread and passes the result back through a TaskCompletionSource. Cancellation becomes a
 * cancelled task and any other error becomes null. ReadViewOrder walks the shell windows, compares
 * normalized folder paths, skips windows that throw, and releases every window object. ReadItems
 * goes from the window to its browser, then the active view, then the item array, using the
 * hand-declared COM interfaces at the end. Those interfaces use PreserveSig, so each step checks
 * an HRESULT instead of catching exceptions.
 */
using System.Runtime.InteropServices;

namespace GlassVideoPlayer;

/// <summary>
/// Reads the item order of an open File Explorer window through the Shell
/// COM objects (Shell.Application windows → top-level browser → active view).
/// The shell objects live in a single-threaded apartment, so the work runs on
/// its own STA thread. Null when no Explorer window shows the folder.
/// </summary>
internal static class ExplorerFolderOrder
{
    /// <summary>
    /// Combined with the next flag in the Items call, this asks for all items in the order the view
    /// displays them.
    /// </summary>
    private const uint SvgioAllView = 0x00000002;
    private const uint SvgioFlagViewOrder = 0x80000000;
    /// <summary>
    /// Display-name kind that asks each item for its file-system path.
    /// </summary>
    private const uint SigdnFileSysPath = 0x80058000;
    /// <summary>
    /// Service id passed to QueryService to reach the window's top-level browser.
    /// </summary>
    private static readonly Guid SidTopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");

    public static Task<IReadOnlyList<string>?> TryGetAsync(string directory, CancellationToken cancellationToken)
    {
        // Off Windows, or for a blank directory, the method returns a finished null task without
        // starting a thread.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(directory))
            return Task.FromResult<IReadOnlyList<string>?>(null);

        // RunContinuationsAsynchronously keeps the awaiting code from running on the STA thread
        // inside TrySetResult.
        var completion = new TaskCompletionSource<IReadOnlyList<string>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(ReadViewOrder(directory, cancellationToken));
            }
            catch (OperationCanceledException)
            {
                completion.TrySetCanceled(cancellationToken);
            }
            catch (Exception)
            {
                // Any other failure of the shell objects is reported as "no order" rather than as
                // an exception.
                completion.TrySetResult(null);
            }
        })
        {
            // As a background thread, it cannot keep the process alive if the shell call hangs.
            IsBackground = true,
            Name = "Explorer view order"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // WaitAsync lets the caller stop waiting as soon as cancellation is requested. The thread
        // itself only stops at its next token check.
        return completion.Task.WaitAsync(cancellationToken);
    }

    private static IReadOnlyList<string>? ReadViewOrder(string directory, CancellationToken cancellationToken)
    {
        Type? shellType = Type.GetTypeFromProgID("Shell.Application");
        // Without a registered Shell.Application there is nothing to query, so the result is null.
        if (shellType == null) return null;

        string target = NormalizeDirectory(directory);
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic windows = shell.Windows();
            int count = windows.Count;
            // The first matching window whose items can be read wins. The remaining windows are
            // not inspected.
            for (int index = 0; index < count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                object? window = windows.Item(index);
                if (window == null) continue;
                try
                {
                    // Browser windows have no shell folder: skip them.
                    string? path = ((dynamic)window).Document.Folder.Self.Path;
                    // Both paths are normalized and compared case-insensitively, so C:\Videos\ and
                    // c:\videos match.
                    if (string.IsNullOrWhiteSpace(path) ||
                        !string.Equals(NormalizeDirectory(path), target, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A null here means that window's view could not be read, so the loop moves on
                    // to the next matching window.
                    IReadOnlyList<string>? order = ReadItems(window, cancellationToken);
                    if (order != null) return order;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                }
                finally
                {
                    // Each window object is released here, whether it matched, was skipped or
                    // threw.
                    Marshal.ReleaseComObject(window);
                }
            }
            return null;
        }
        finally
        {
            // FinalReleaseComObject drops the shell object entirely once the search ends, whatever
            // the outcome.
            Marshal.FinalReleaseComObject(shell);
        }
    }

    private static IReadOnlyList<string>? ReadItems(object window, CancellationToken cancellationToken)
    {
        Guid service = SidTopLevelBrowser;
        Guid browserId = typeof(IShellBrowser).GUID;
        // With PreserveSig, QueryService returns the HRESULT. Any non-zero value ends the attempt
        // with null.
        if (((IComServiceProvider)window).QueryService(ref service, ref browserId, out object browserObject) != 0)
            return null;

        var browser = (IShellBrowser)browserObject;
        if (browser.QueryActiveShellView(out object view) != 0 || view is not IFolderView folderView)
            return null;

        Guid arrayId = typeof(IShellItemArray).GUID;
        // A failed Items call returns an empty, non-null list. ReadViewOrder accepts that as the
        // answer and stops searching other windows.
        if (folderView.Items(SvgioAllView | SvgioFlagViewOrder, ref arrayId, out object itemsObject) != 0)
            return Array.Empty<string>();

        var items = (IShellItemArray)itemsObject;
        if (items.GetCount(out uint count) != 0) return null;

        // GetCount's count only sets the capacity. Items that fail, or have no file-system path,
        // are left out, so the list can be shorter.
        var paths = new List<string>((int)count);
        for (uint index = 0; index < count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (items.GetItemAt(index, out IShellItem item) != 0) continue;
            // Paths go through GetFullPath so they have the same form as paths built elsewhere
            // with it.
            if (item.GetDisplayName(SigdnFileSysPath, out string? path) == 0 && !string.IsNullOrEmpty(path))
                paths.Add(Path.GetFullPath(path));
        }
        return paths;
    }

    private static string NormalizeDirectory(string directory) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));

    /// <summary>
    /// The COM service-provider interface. QueryService returns its HRESULT instead of throwing.
    /// </summary>
    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IComServiceProvider
    {
        [PreserveSig]
        int QueryService(ref Guid service, ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out object value);
    }

    // Only QueryActiveShellView is called; the methods before it hold their vtable slots.
    [ComImport]
    [Guid("000214E2-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        void GetWindow();
        void ContextSensitiveHelp();
        void InsertMenusSB();
        void SetMenuSB();
        void RemoveMenusSB();
        void SetStatusTextSB();
        void EnableModelessSB();
        void TranslateAcceleratorSB();
        void BrowseObject();
        void GetViewStateStream();
        void GetControlWindow();
        void SendControlMsg();
        [PreserveSig]
        int QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object view);
    }

    /// <summary>
    /// The five placeholder methods fill the vtable slots ahead of Items. Removing or reordering
    /// them would make calls land on the wrong native method.
    /// </summary>
    [ComImport]
    [Guid("CDE725B0-CCC9-4519-917E-325D72FAB4CE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFolderView
    {
        void GetCurrentViewMode();
        void SetCurrentViewMode();
        void GetFolder();
        void Item();
        void ItemCount();
        [PreserveSig]
        int Items(uint flags, ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out object items);
    }

    /// <summary>
    /// The four placeholders come before GetCount and GetItemAt, matching the native slot order.
    /// </summary>
    [ComImport]
    [Guid("B63EA76D-1F85-456F-A19C-48159EFA858B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        void BindToHandler();
        void GetPropertyStore();
        void GetPropertyDescriptionList();
        void GetAttributes();
        [PreserveSig]
        int GetCount(out uint count);
        [PreserveSig]
        int GetItemAt(uint index, out IShellItem item);
    }

    /// <summary>
    /// BindToHandler and GetParent hold their slots so that GetDisplayName lands on the third
    /// method.
    /// </summary>
    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler();
        void GetParent();
        [PreserveSig]
        int GetDisplayName(uint kind, [MarshalAs(UnmanagedType.LPWStr)] out string? name);
    }
}
