using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DravoLix.Core.GameLayer.Impl;

/// <summary>
/// The running processes through System.Diagnostics, with each image path read by
/// QueryFullProcessImageName (limited-query access, which works for most processes without
/// elevation). A process that exits during the walk is skipped.
/// </summary>
public sealed class Win32ProcessSnapshot : IProcessSnapshot
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    public IReadOnlyList<RunningProcessInfo> Snapshot()
    {
        var list = new List<RunningProcessInfo>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var path = ImagePath(process.Id);
                    var exe = path is not null ? Path.GetFileName(path) : process.ProcessName + ".exe";
                    list.Add(new RunningProcessInfo(process.Id, exe, path, process.WorkingSet64));
                }
                catch (InvalidOperationException) { /* exited meanwhile */ }
                catch (System.ComponentModel.Win32Exception) { /* no access */ }
            }
        }
        return list;
    }

    /// <summary>Full image path of a process, or null when it can't be opened.</summary>
    internal static string? ImagePath(int pid)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
