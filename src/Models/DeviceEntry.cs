/*
 * Represents a known device for data binding. Identity and model fields are fixed at construction,
 * while the last-seen time, display name and location can change and raise PropertyChanged so
 * bound views refresh. DisplayLabel falls back to the hostname when no display name is set.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AssetCollector.Models;

internal sealed class DeviceEntry : INotifyPropertyChanged
{
    private string _lastSeenUtc;
    private string _displayName;
    private string _location;

    /// <summary>
    /// Only the first five arguments are required. The rest default to empty strings, which
    /// ManufacturerModel and DisplayLabel treat as missing.
    /// </summary>
    public DeviceEntry(
        string deviceId,
        string hostname,
        string serialNumber,
        string machineGuid,
        string lastSeenUtc,
        string displayName = "",
        string location = "",
        string deviceType = "",
        string manufacturer = "",
        string modelNumber = "",
        string modelName = "")
    {
        DeviceId = deviceId;
        Hostname = hostname;
        SerialNumber = serialNumber;
        MachineGuid = machineGuid;
        _lastSeenUtc = lastSeenUtc;
        _displayName = displayName;
        _location = location;
        DeviceType = deviceType;
        Manufacturer = manufacturer;
        ModelNumber = modelNumber;
        ModelName = modelName;
    }

    public string DeviceId { get; }
    public string Hostname { get; }
    public string SerialNumber { get; }
    public string MachineGuid { get; }
    public string DeviceType { get; }
    public string Manufacturer { get; }
    public string ModelNumber { get; }
    public string ModelName { get; }

    /// <summary>製造元と製品名をスペース区切りで結合した表示用。</summary>
    public string ManufacturerModel => string.Join("  ",
        new[] { Manufacturer, ModelName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public string LastSeenUtc
    {
        get => _lastSeenUtc;
        set => SetField(ref _lastSeenUtc, value);
    }

    public string DisplayName
    {
        get => _displayName;
        // Also raises a change for DisplayLabel, because that label is derived from DisplayName
        // and would otherwise show stale text. Assigning an equal value raises nothing.
        set
        {
            if (Equals(_displayName, value))
            {
                return;
            }

            _displayName = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayLabel)));
        }
    }

    public string Location
    {
        get => _location;
        set => SetField(ref _location, value);
    }

    /// <summary>
    /// Whitespace-only names count as missing, so a DisplayName of a single space shows the
    /// Hostname instead.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(DisplayName) ? Hostname : DisplayName;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with object.Equals, so assigning the same string again raises no event.
    /// CallerMemberName fills propertyName with the calling property, for example Location.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
