// Stand-in for the .NET Framework's ngen.exe, which Mono lacks. "install" builds the native image
// with Mono's ahead-of-time compiler (mono --aot writes <assembly>.so beside the assembly);
// "uninstall" deletes that image.
using System;
using System.Diagnostics;
using System.IO;

static class Ngen
{
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "install")
        {
            var aot = Process.Start(new ProcessStartInfo("mono", "--aot \"" + args[1] + "\"") { UseShellExecute = false });
            aot.WaitForExit();
            return aot.ExitCode;
        }
        if (args.Length == 2 && args[0] == "uninstall")
        {
            string image = args[1] + ".so";
            if (!File.Exists(image))
            {
                Console.WriteLine("error: no native image " + image);
                return 1;
            }
            File.Delete(image);
            Console.WriteLine("Uninstalled native image " + image);
            return 0;
        }
        Console.WriteLine("usage: ngen install|uninstall <assembly>");
        return 1;
    }
}
