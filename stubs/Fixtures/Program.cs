// Stand-in game install and CDN content writer, used only for runs and tests here; not part of the launcher.
using FO3Launcher.Stubs;

if (args.Length == 3 && args[0] == "install")
{
    FakeGame.WriteInstall(args[1], args[2]);
    return 0;
}
if (args.Length == 2 && args[0] == "cdn")
{
    FakeGame.WriteCdn(args[1]);
    return 0;
}
Console.Error.WriteLine("usage: Fixtures install <gameDir> <fifazfScript>");
Console.Error.WriteLine("       Fixtures cdn <cdnDir>");
return 2;
