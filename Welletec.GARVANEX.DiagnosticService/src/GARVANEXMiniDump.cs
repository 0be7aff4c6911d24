/*
 * Takes minidumps of running programs named in the watched process list. The constructor snapshots
 * matching processes and their info. Callers may prune ProcessesInfo, then RunCollectors writes
 * one dump per remaining entry, and Dispose releases the process objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Welletec.GARVANEX.DiagnosticService;

namespace Welletec.GARVANEX.MiniDump
{
    /// <summary>
    /// Минидампы запущенных программ из списка DiagnosticEventWatcher.WelletecProcesses
    /// </summary>
    public class GARVANEXMiniDump : IDisposable
    {
        // MiniDumpWithDataSegs | MiniDumpWithHandleData | MiniDumpWithUnloadedModules | MiniDumpWithThreadInfo
        private const uint DumpType = 0x1025;

        /// <summary>
        /// Kept open until Dispose because RunCollectors needs their handles.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();

        /// <summary>
        /// По процессу: [идентификатор, имя из списка, отображаемое имя]
        /// </summary>
        public List<object[]> ProcessesInfo { get; } = new List<object[]>();

        public string MinidumpPath { get; set; }

        public List<string> OtputMessages { get; } = new List<string>();

        public GARVANEXMiniDump()
        {
            // Distinct stops a name listed twice from producing duplicate entries and dumps.
            foreach (string name in DiagnosticEventWatcher.WelletecProcesses.Distinct())
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    processes.Add(p);
                    string displayName = "";
                    try
                    {
                        displayName = DiagnosticEventWatcher.GetProcessDisplayName(p.Id);
                    }
                    catch (Exception ex)
                    {
                        // A failed display name lookup leaves an empty string, and the process is
                        // still listed.
                        OtputMessages.Add($"Нет сведений о версии процесса {name} ({p.Id}): {ex.Message}");
                    }
                    ProcessesInfo.Add(new object[] { p.Id, name, displayName });
                }
        }

        /// <summary>
        /// Пишет MinidumpPath\&lt;имя&gt;_&lt;идентификатор&gt;.dmp для каждого процесса из ProcessesInfo
        /// </summary>
        public void RunCollectors()
        {
            Directory.CreateDirectory(MinidumpPath);
            foreach (object[] info in ProcessesInfo)
            {
                // E.g. name app and id 1234 give app_1234.dmp, the pattern CollectDump moves into
                // MiniDumps.
                string file = Path.Combine(MinidumpPath, $"{info[1]}_{info[0]}.dmp");
                try
                {
                    // First throws if no snapshot process has this id; the catch below records it.
                    Process p = processes.First(x => x.Id == Convert.ToInt32(info[0]));
                    // FileMode.Create overwrites an earlier dump of the same name.
                    using (FileStream fs = new FileStream(file, FileMode.Create))
                        if (!MiniDumpWriteDump(p.Handle, (uint)p.Id, fs.SafeFileHandle, DumpType, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                    OtputMessages.Add("Создан минидамп " + file);
                }
                catch (Exception ex)
                {
                    // Removes a partly written file; the failure is recorded as a message and the
                    // next process is tried.
                    File.Delete(file);
                    OtputMessages.Add($"Минидамп процесса {info[1]} ({info[0]}) не создан: {ex.Message}");
                }
            }
        }

        public void Dispose()
        {
            processes.ForEach(p => p.Dispose());
        }

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeFileHandle hFile, uint dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
    }
}
