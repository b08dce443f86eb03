// Does the host's part for an installer assembly, as a setup program's custom action or InstallUtil
// does: creates each [RunInstaller(true)] installer, hands it its context and calls it.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

static class InstallHost
{
    static int Main(string[] args)
    {
        // Anything but exactly two arguments leaves action null, so this check also rejects wrong
        // argument counts before args[1] is read.
        string action = args.Length == 2 ? args[0] : null;
        if (action != "install" && action != "uninstall" && action != "rollback")
        {
            Console.WriteLine("usage: InstallHost install|uninstall|rollback <installer assembly>");
            return 1;
        }
        // Made absolute so the assemblypath handed to each installer does not depend on the
        // current directory.
        string path = Path.GetFullPath(args[1]);
        foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes())
        {
            var run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            // Only public subclasses of Installer whose attribute says true are run; a type marked
            // RunInstaller(false) or not marked at all is skipped.
            if (!type.IsSubclassOf(typeof(Installer)) || run == null || !run.RunInstaller)
                continue;
            var installer = (Installer)Activator.CreateInstance(type);
            installer.Context = new InstallContext();
            installer.Context.Parameters["assemblypath"] = path;
            // Each installer gets its own empty state, so uninstall sees nothing from an earlier
            // install, and the rollback action installs first so that Rollback gets what Install
            // saved.
            var state = new Hashtable();
            if (action == "uninstall")
            {
                installer.Uninstall(state);
                continue;
            }
            installer.Install(state);
            if (action == "install")
                installer.Commit(state);
            else
                installer.Rollback(state);
        }
        return 0;
    }
}
