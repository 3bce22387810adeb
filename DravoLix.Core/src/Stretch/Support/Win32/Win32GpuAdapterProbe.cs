/*
 * Lists the machine's video controllers through a WMI Win32_VideoController query and returns each
 * one's Name and AdapterCompatibility, with an empty string wherever a property is null or not a
 * string.
 */
using System.Management;

namespace DravoLix.Core.Stretch.Support;

/// <summary><see cref="IGpuAdapterProbe"/> over WMI Win32_VideoController.</summary>
public sealed class Win32GpuAdapterProbe : IGpuAdapterProbe
{
    public static Win32GpuAdapterProbe Instance { get; } = new();

    private Win32GpuAdapterProbe() { }

    public IReadOnlyList<VideoControllerInfo> ListVideoControllers()
    {
        var list = new List<VideoControllerInfo>();
        using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility FROM Win32_VideoController");
        using var results = searcher.Get();
        foreach (ManagementBaseObject controller in results)
        {
            // Each result object is disposed as soon as its two properties are copied out.
            using (controller)
            {
                list.Add(new VideoControllerInfo(
                    controller["Name"] as string ?? string.Empty,
                    controller["AdapterCompatibility"] as string ?? string.Empty));
            }
        }
        return list;
    }
}
