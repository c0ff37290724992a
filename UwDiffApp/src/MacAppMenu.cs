/*
 * The macOS application menu's own actions (hide the app, hide the others, show all) and the
 * refresh of the menu bar after its titles change. Other systems have no such menu, so there the
 * calls do nothing.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace UwDiff.App;

internal static class MacAppMenu
{
    public static void Hide() => SendToApp("hide:");

    public static void HideOthers() => SendToApp("hideOtherApplications:");

    public static void ShowAll() => SendToApp("unhideAllApplications:");

    /// <summary>Sets the menu again so the native menu bar shows the new titles (macOS only).</summary>
    public static void RefreshMenuBar(NativeMenu? menu)
    {
        if (!OperatingSystem.IsMacOS() || menu is null) return;
        var items = menu.Items.ToList();
        menu.Items.Clear();
        foreach (var item in items) menu.Items.Add(item);
    }

    /// <summary>[NSApp selector nil] through the Objective-C runtime.</summary>
    static void SendToApp(string selector)
    {
        if (!OperatingSystem.IsMacOS()) return;
        IntPtr app = objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
        objc_msgSend(app, sel_registerName(selector), IntPtr.Zero);
    }

    const string ObjC = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjC)] static extern IntPtr objc_getClass(string name);
    [DllImport(ObjC)] static extern IntPtr sel_registerName(string name);
    [DllImport(ObjC)] static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);
    [DllImport(ObjC)] static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg);
}
