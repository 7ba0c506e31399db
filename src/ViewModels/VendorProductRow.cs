/*
 * Mutable pair of vendor and product strings; both properties have public setters and raise no
 * change notification.
 */
namespace AssetCollector.ViewModels;

internal sealed class VendorProductRow
{
    public VendorProductRow(string vendor, string product)
    {
        Vendor = vendor;
        Product = product;
    }

    public string Vendor { get; set; }

    public string Product { get; set; }
}
