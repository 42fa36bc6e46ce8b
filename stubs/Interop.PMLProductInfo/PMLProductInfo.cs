/*
 * Stand-in for the host product's COM library PMLProductInfo (its interop assembly), which exists
 * only where the product is installed. It holds just the members that the installer's parts call.
 * Every value comes from an environment variable (listed in the README); one that is not set
 * throws an exception naming it.
 */
using System;

namespace Interop.PMLProductInfo
{
    internal static class Settings
    {
        internal static string Get(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
                throw new InvalidOperationException("PMLProductInfo stand-in: the setting " + name + " is not set.");
            return value;
        }
    }

    /// <summary>The product's folders: Location is the install folder.</summary>
    public class ProductDirectories
    {
        public string Location { get { return Settings.Get("PML_LOCATION"); } }
        public string System { get { return Settings.Get("PML_SYSTEM"); } }
        public string User { get { return Settings.Get("PML_USER"); } }
    }

    public class ProductDirectoriesClass : ProductDirectories
    {
    }

    public interface IProductInfo
    {
        string ProductVersion { get; }
        int ServicePackVersion { get; }
        /// <summary>OLE DB connection string of ION_Network.</summary>
        string NOMConnectionString { get; }
        /// <summary>OLE DB connection string of ION_Data.</summary>
        string IONConnectionString { get; }
    }

    public class ProductInfo : IProductInfo
    {
        public string ProductVersion { get { return Settings.Get("PML_PRODUCT_VERSION"); } }
        public int ServicePackVersion { get { return int.Parse(Settings.Get("PML_SERVICE_PACK")); } }
        public string NOMConnectionString { get { return Settings.Get("PML_NOM_CONNECTION"); } }
        public string IONConnectionString { get { return Settings.Get("PML_ION_CONNECTION"); } }
    }

    public class ProductInfoClass : ProductInfo
    {
    }

    public class VersionInfoClass
    {
        public string ProductVersion { get { return Settings.Get("PML_PRODUCT_VERSION"); } }
    }

    public class ProductRegInfoClass
    {
        /// <summary>The product's key under HKEY_LOCAL_MACHINE, or the named key beneath it.</summary>
        public string get_Key(string name)
        {
            string key = Settings.Get("PML_REG_KEY");
            return string.IsNullOrEmpty(name) ? key : key + "\\" + name;
        }
    }
}
