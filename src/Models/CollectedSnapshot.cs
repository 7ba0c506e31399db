/*
 * Groups one collection pass: the installed software, the hardware details and the installed
 * Windows updates.
 */
using System.Collections.Generic;

namespace AssetCollector.Models;

internal sealed class CollectedSnapshot
{
    /// <summary>
    /// The lists are stored by reference, so later changes to a mutable list passed in show through
    /// here.
    /// </summary>
    public CollectedSnapshot(IReadOnlyList<CollectedSoftware> software, CollectedHardware hardware, IReadOnlyList<CollectedWindowsUpdate> windowsUpdates)
    {
        Software = software;
        Hardware = hardware;
        WindowsUpdates = windowsUpdates;
    }

    public IReadOnlyList<CollectedSoftware> Software { get; }
    public CollectedHardware Hardware { get; }
    public IReadOnlyList<CollectedWindowsUpdate> WindowsUpdates { get; }
}
