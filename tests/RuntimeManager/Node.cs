/*
 * Builds a throwaway node in a new temporary folder for the runtime manager tests and removes it
 * afterwards. The constructor writes a system configuration and an INI that point the manager at
 * that folder, with the RuntimeProcess program's folder as BIN. It also sets TORLEREN_IPC_DIR to
 * the folder's ipc subfolder for the whole test process. Static helpers pump window messages until
 * a condition holds and reach non-public members by reflection. Dispose kills each process
 * recorded in the ipc folder before deleting the folder.
 */
namespace Tests.RuntimeManager
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// A node of the test's own: an INI file, a project whose system configuration names the
    /// components, the stand-in runtime processes as its BIN folder, and a message folder.
    /// </summary>
    internal sealed class Node : IDisposable
    {
        public Node(string components, bool multiProcess = true, string ini = "")
        {
            // A GUID in N format, 32 hex digits, keeps the folders of different tests apart.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("TORLEREN_IPC_DIR", Path.Combine(Folder, "ipc"));
            string bin = Path.GetDirectoryName(typeof(Torleren.Stubs.RuntimeProcess.Program).Assembly.Location);
            // bool.ToString gives True or False, so it is lowercased to true or false for the XML
            // attribute. The OTHER node holds a component that must not be run by the manager
            // under test.
            File.WriteAllText(Path.Combine(Folder, "SystemConfiguration.xml"),
                "<SystemConfiguration><Node Name=\"TESTNODE\" MultiProcess=\"" + multiProcess.ToString().ToLowerInvariant() + "\">" + components + "</Node>" +
                "<Node Name=\"OTHER\"><Server Type=\"Trend\" Cluster=\"C1\" Name=\"Trend9\" /></Node></SystemConfiguration>");
            IniPath = Path.Combine(Folder, "Torleren.ini");
            // Text passed as ini is appended after the [LAN] section, so it can open sections of
            // its own such as [RuntimeManager].
            File.WriteAllText(IniPath, "[CTEDIT]\nRUN=" + Folder + "\nBIN=" + bin + "\nLASTDATABASE=Test\n[LAN]\nNode=TESTNODE\n" + ini);
        }

        public string Folder { get; }

        public string IniPath { get; }

        public string Argument
        {
            // The path is quoted so that a temporary path containing spaces stays one argument.
            get { return "-i\"" + IniPath + "\""; }
        }

        /// <summary>Runs the window messages of the test's thread until the condition holds.</summary>
        public static void Pump(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // The condition is tested before any pumping, so one that already holds returns at
            // once; otherwise queued messages are run every 20 ms for up to 30 seconds.
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(30))
                    throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static object Call(object target, string method, params object[] arguments)
        {
            // A Type target selects a static method on that type; any other target selects an
            // instance method of its runtime type. GetMethod throws if the name is overloaded and
            // returns null if there is no such method.
            var type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Invoke(target is Type ? null : target, arguments);
        }

        public static void Set(object target, string field, object value)
        {
            // GetField on the runtime type does not find private fields declared in a base class.
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public void Dispose()
        {
            string messages = Path.Combine(Folder, "ipc");
            // Each process-<PID> file gives a PID after the eight-character prefix, for example
            // process-4711 gives 4711. A missing ipc folder means there is nothing to kill.
            foreach (string file in Directory.Exists(messages) ? Directory.GetFiles(messages, "process-*") : new string[0])
            {
                try
                {
                    // A process that has already ended makes GetProcessById throw
                    // ArgumentException, which is ignored.
                    Process.GetProcessById(int.Parse(Path.GetFileName(file).Substring(8))).Kill();
                }
                catch (ArgumentException)
                {
                }
            }

            Directory.Delete(Folder, true);
        }
    }
}
