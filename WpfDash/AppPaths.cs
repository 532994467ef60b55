using System;
using System.IO;

// Name of the Documents folder the app keeps its files in.
//
// It used to be Documents\Apex Dash. An install that still has that folder
// and no RaceVisor folder keeps using it, so its settings and data carry
// over; otherwise the RaceVisor folder is used.
namespace WpfDash;

public static class AppPaths
{
    public const string BrandFolder = "RaceVisor";
    public const string LegacyFolder = "Apex Dash";

    private static string? _brand;

    public static string Brand
    {
        get
        {
            if (_brand != null) return _brand;
            try
            {
                var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                bool hasBrand = Directory.Exists(Path.Combine(docs, BrandFolder));
                bool hasLegacy = Directory.Exists(Path.Combine(docs, LegacyFolder));
                _brand = !hasBrand && hasLegacy ? LegacyFolder : BrandFolder;
            }
            catch { _brand = BrandFolder; }
            return _brand;
        }
    }
}
