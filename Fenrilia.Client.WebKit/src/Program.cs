using Velopack;

namespace Fenrilia.Client.WebKit;

internal static class Program
{
    private static void Main()
    {
        ObjC.LoadFrameworks();
        // Velopack's install and update hooks may exit the process, so this precedes the instance
        // lock.
        VelopackApp.Build().Run();
        if (!MacSingleInstance.TryClaim())
        {
            // Another instance holds the lock: ask it to surface, then exit.
            MacSingleInstance.SurfaceExistingInstance();
            return;
        }
        new MacAppHost().Run();
    }
}
