/*
 * Keeps one running copy per executable path on macOS by holding an exclusive flock on a per-key
 * lock file, and lets later launches ask the running copy to come forward through a distributed
 * notification. Callers run TryClaim first. If it returns false, they call SurfaceExistingInstance
 * and exit. The copy that holds the lock calls ObserveSurface so those posts reach it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Fenrilia.Abstractions;

namespace Fenrilia.Client.WebKit;

internal static class MacSingleInstance
{
    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags, int mode);
    [DllImport("libc", SetLastError = true)]
    private static extern int flock(int fd, int operation);

    private const int O_RDWR = 0x0002;
    private const int O_CREAT = 0x0200;
    private const int LockFileMode = 420; // 0644
    private const int LOCK_EX = 2;
    private const int LOCK_NB = 4;

    /// <summary>
    /// Kept open and never closed here, so the lock lasts until the process exits.
    /// </summary>
    private static int s_fd = -1;

    private static string Key => SingleInstanceKey.Derive(Environment.ProcessPath ?? "");
    public static string SurfaceNotification => "com.fenrilia.surface." + Key;

    private static string LockPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                   "Library", "Application Support", "Fenrilia");
            // open with O_CREAT does not create parent folders, so the folder must exist first.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "instance-" + Key + ".lock");
        }
    }

    /// True if this is the only instance of the same app.
    public static bool TryClaim()
    {
        try
        {
            s_fd = open(LockPath, O_CREAT | O_RDWR, LockFileMode);
            if (s_fd < 0) return true; // can't lock — don't block startup
            // LOCK_NB makes flock fail at once instead of waiting when another process holds the
            // lock, so this returns false.
            return flock(s_fd, LOCK_EX | LOCK_NB) == 0;
        }
        catch { return true; }
    }

    /// Asks the already-running instance to surface itself.
    public static void SurfaceExistingInstance()
    {
        try
        {
            nint center = ObjC.Msg(ObjC.Cls("NSDistributedNotificationCenter"), "defaultCenter");
            if (center == 0) return;
            // Posts with a nil object, nil userInfo and deliverImmediately set to YES, so a
            // suspended listener still receives it.
            ObjC.SendV(center, ObjC.Sel("postNotificationName:object:userInfo:deliverImmediately:"),
                ObjC.Str(SurfaceNotification), 0, 0, 1);
        }
        catch { }
    }

    /// The running instance listens for surface requests from later launches.
    public static void ObserveSurface(nint observer, string selector)
    {
        try
        {
            nint center = ObjC.Msg(ObjC.Cls("NSDistributedNotificationCenter"), "defaultCenter");
            if (center == 0) return;
            ObjC.SendV(center, ObjC.Sel("addObserver:selector:name:object:"),
                observer, ObjC.Sel(selector), ObjC.Str(SurfaceNotification), 0);
        }
        catch { }
    }
}
