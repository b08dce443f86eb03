/*
 * Registers an installer that, when setup runs Install, Uninstall or Rollback, calls the runtime's
 * ngen.exe to add or remove a native image of the executable named by ASSEMBLY_TO_NGEN, which sits
 * in the same folder as the assembly given by the "assemblypath" install parameter. Each of the
 * three methods calls the base installer first. It then starts ngen with its output redirected,
 * logs that output through Setup_TraceExceptions and waits for ngen to exit. Exceptions are caught
 * and logged instead of rethrown, so a failed ngen step does not stop the setup. The log is one
 * text file per day beside the executing assembly, written under a static lock.
 */
namespace NgenInstaller
{
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using System.Configuration.Install;

/// <summary>
/// RunInstaller(true) lets installer tools such as InstallUtil or setup custom actions find and run
/// this class.
/// </summary>
[RunInstaller(true)]
public class NgenInstaller1 : System.Configuration.Install.Installer
{
    /// <summary>
    /// Only a file name, with no folder. For example, if assemblypath is C:\App\Setup.dll, ngen
    /// receives C:\App\ followed by this name.
    /// </summary>
    private const string ASSEMBLY_TO_NGEN = "GoogleMapsRipper.exe";

    #region Component Designer generated code

    /// <summary> 
    /// Required designer variable.
    /// </summary>
        private System.ComponentModel.IContainer components = null;

        public NgenInstaller1()
        {
            // This call is required
            // for the Component Designer.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Owned components are released only on an explicit Dispose, not when called from a
            // finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        // <summary> 
        // Required method for Designer support - do not modify 
        // the contents of this method with the code editor.
        // </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    #endregion


        #region Install/Uninstall/Rollback

        /// <summary>
        /// Install()
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                base.Install(stateSaver);
                
                // Taking ngen from the directory of the runtime loaded in this process makes the
                // native image match that runtime version.
                string runtimeDir = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
                string ngen = Path.Combine(runtimeDir, "ngen.exe");
                Process proc = new Process();
                proc.StartInfo.FileName = ngen;
                // Standard output can only be redirected when UseShellExecute is false.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.CreateNoWindow = true;

                // The install framework fills "assemblypath" with the full path of the assembly
                // that holds this installer.
                string assembly_path = Context.Parameters["assemblypath"];
                string assembly_folder = Path.GetDirectoryName(assembly_path);
                assembly_folder = Path.Combine(assembly_folder, ASSEMBLY_TO_NGEN);

                // The path is wrapped in quotes so that folders containing spaces reach ngen as a
                // single argument.
                proc.StartInfo.Arguments = @"install """ + assembly_folder + @"""";
                proc.Start();
                // The output is read to the end before WaitForExit, so ngen cannot block on a full
                // output pipe while this thread waits.
                var output = proc.StandardOutput.ReadToEnd();
                Setup_TraceExceptions(output);
                proc.WaitForExit();    
                proc.Dispose();
            }
            catch (System.Exception ex)
            {
                Setup_TraceExceptions(ex.ToString());
            }
        }


        /// <summary>
        /// Uninstall()
        /// </summary>
        public override void Uninstall(System.Collections.IDictionary stateSaver)
        {
            try
            {
                base.Uninstall(stateSaver);
                string runtimeDir = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
                string ngen = Path.Combine(runtimeDir, "ngen.exe");
                Process proc = new Process();
                proc.StartInfo.FileName = ngen;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.CreateNoWindow = true;

                string assembly_path = Context.Parameters["assemblypath"];
                string assembly_folder = Path.GetDirectoryName(assembly_path);
                assembly_folder = Path.Combine(assembly_folder, ASSEMBLY_TO_NGEN);

                // Uninstall removes the native image that Install registered for the same path.
                proc.StartInfo.Arguments = @"uninstall """ + assembly_folder + @"""";
                proc.Start();
                var output = proc.StandardOutput.ReadToEnd();
                Setup_TraceExceptions( output );
                proc.WaitForExit();    
                proc.Dispose();
            }
            catch (System.Exception ex)
            {
                Setup_TraceExceptions(ex.ToString());
            }

        }


        /// <summary>
        /// Rollback()
        /// </summary>
        public override void Rollback(System.Collections.IDictionary stateSaver)
        {
            try
            {
                base.Rollback(stateSaver);
                string runtimeDir = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
                string ngen = Path.Combine(runtimeDir, "ngen.exe");
                Process proc = new Process();
                proc.StartInfo.FileName = ngen;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.CreateNoWindow = true;

                string assembly_path = Context.Parameters["assemblypath"];
                string assembly_folder = Path.GetDirectoryName(assembly_path);
                assembly_folder = Path.Combine(assembly_folder, ASSEMBLY_TO_NGEN);

                // Rollback also runs ngen uninstall, removing any native image an interrupted
                // Install may already have created.
                proc.StartInfo.Arguments = @"uninstall """ + assembly_folder + @"""";
                proc.Start();
                var output = proc.StandardOutput.ReadToEnd();
                // The "Rollback" prefix tells rollback entries apart from uninstall entries in the
                // shared log.
                Setup_TraceExceptions("Rollback" + output);
                proc.WaitForExit();    
                proc.Dispose();

            }
            catch (System.Exception ex)
            {
                Setup_TraceExceptions("Rollback" + ex.ToString());
            }

        }


        #endregion


        #region Auxiliary methods

        /// <summary>
        /// A single static lock serializes writes from all instances and threads to the same log
        /// file.
        /// </summary>
        private static object Setup_lockOnObject_TraceExceptions = new object();

        private static void Setup_TraceExceptions(string logText)
        {
            var createOutputlogTxtFile = true;

            if (createOutputlogTxtFile)
            {
                StreamWriter StreamWriter_TraceFile;

                DateTime currentDateTime = DateTime.Now;
                // The entry stamp runs from the year down to the second, for example
                // yyyyMMdd-HHmmss. The file prefix keeps only the day plus an underscore, so every
                // call on one day writes to the same file.
                var PrefixDateTimeForLogEntryInTheLogFile = string.Format("{0:yyyyMMdd-HHmmss}", currentDateTime);
                var PrefixDateTimeForLogFile = string.Format("{0:yyyyMMdd_}", currentDateTime);

                var FileNameWithNoPath_TraceFile = PrefixDateTimeForLogFile + "Errors_TraceLog.txt";

                // The log goes beside the executing assembly, which is the installer's own DLL.
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                var path = Path.GetDirectoryName(assemblyLocation);
                var FullFilePath = Path.Combine(path, FileNameWithNoPath_TraceFile);

                lock (Setup_lockOnObject_TraceExceptions)
                {
                    if (File.Exists(FullFilePath))
                    {
                        // Open the log file for appending
                        StreamWriter_TraceFile = File.AppendText(FullFilePath);
                    }
                    else
                    {
                        // Create a new log file
                        StreamWriter_TraceFile = File.CreateText(FullFilePath);
                    }

                    // Write to the log file
                    StreamWriter_TraceFile.WriteLine("[" + PrefixDateTimeForLogEntryInTheLogFile + "]" + logText);

                    // Closing flushes the entry and releases the file, so the next call can open
                    // it again.
                    StreamWriter_TraceFile.Close();
                }
            }
        }

        #endregion

}  
}
