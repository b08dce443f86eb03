/*
 * Runs NgenInstaller1 against copies of its own assembly in fresh temp folders and checks two
 * results: the native image file expected beside each copy and the trace log expected beside the
 * tested assembly.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using NgenInstaller;
using Xunit;

public class NgenInstallerTests
{
    static readonly string Log = Path.Combine(Path.GetDirectoryName(typeof(NgenInstaller1).Assembly.Location),
        DateTime.Now.ToString("yyyyMMdd_") + "Errors_TraceLog.txt");

    /// <summary>
    /// Matches only lines that start with a bracketed eight-digit, dash, six-digit stamp followed
    /// directly by pattern, so a pattern without a leading .* must begin right after the stamp.
    /// </summary>
    static bool Logged(string pattern) =>
        File.ReadAllLines(Log).Any(line => Regex.IsMatch(line, @"^\[\d{8}-\d{6}\]" + pattern));

    // An installer whose assemblypath lies in a fresh folder that holds a copy of the installer
    // assembly under the name that ASSEMBLY_TO_NGEN gives.
    static NgenInstaller1 InstallerBesideTarget(out string target)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // GetRawConstantValue works only on a literal field, so ASSEMBLY_TO_NGEN must stay a
        // non-public static const for this lookup to succeed.
        var name = typeof(NgenInstaller1).GetField("ASSEMBLY_TO_NGEN", BindingFlags.NonPublic | BindingFlags.Static);
        target = Path.Combine(folder, (string)name.GetRawConstantValue());
        File.Copy(typeof(NgenInstaller1).Assembly.Location, target);
        var installer = new NgenInstaller1 { Context = new InstallContext() };
        // Names a file that is never created; the tests rely only on its folder being the one that
        // holds target.
        installer.Context.Parameters["assemblypath"] = Path.Combine(folder, "NgenInstaller.dll");
        return installer;
    }

    [Fact]
    public void FailureIsTracedNotRethrown()
    {
        // No assemblypath parameter is set, yet Install must return normally, with the exception
        // showing up only in the log.
        new NgenInstaller1 { Context = new InstallContext() }.Install(new Hashtable());
        Assert.True(Logged("System.ArgumentNullException"));
    }

    [Fact]
    public void InstallBuildsNativeImage()
    {
        InstallerBesideTarget(out string target).Install(new Hashtable());
        Assert.True(File.Exists(target + ".so"));
        Assert.True(Logged(".*" + Regex.Escape(target)));
    }

    [Fact]
    public void UninstallRemovesNativeImage()
    {
        var installer = InstallerBesideTarget(out string target);
        installer.Install(new Hashtable());
        Assert.True(File.Exists(target + ".so"));
        installer.Uninstall(new Hashtable());
        Assert.False(File.Exists(target + ".so"));
    }

    [Fact]
    public void RollbackRemovesTheImageInstallMade()
    {
        var installer = InstallerBesideTarget(out string target);
        // The same dictionary goes to Install and Rollback, so Rollback works from the state
        // Install saved.
        var state = new Hashtable();
        installer.Install(state);
        Assert.True(File.Exists(target + ".so"));
        installer.Rollback(state);
        Assert.False(File.Exists(target + ".so"));
        Assert.True(Logged("Rollback"));
    }
}
