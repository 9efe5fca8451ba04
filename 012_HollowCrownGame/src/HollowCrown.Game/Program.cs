using Lornera.Engine.Framework;
using Lornera.Engine.Platform.Desktop;

namespace HollowCrown.Game;

/// <summary>Starts Hollow Crown in a desktop window: the local G0 match, or <c>online &lt;ws-url&gt; &lt;name&gt;</c> for the online muster.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Application? app = args switch
        {
            [] => new HollowCrownApp(),
            ["online", var url, var name] => new HollowCrownOnlineApp(url, name),
            _ => null,
        };
        if (app is null)
        {
            Console.Error.WriteLine("usage: HollowCrown.Game [online <ws://host:port/path> <name>]");
            return 2;
        }
        DesktopHost.RunWindowed(app, "Hollow Crown", 1280, 720);
        return 0;
    }
}
