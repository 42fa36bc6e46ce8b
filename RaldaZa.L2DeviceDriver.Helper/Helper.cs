using System;

namespace RaldaZa.L2DeviceDriver.Helper
{
    /// <summary>
    /// Helper functions for dll
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Get the Product Version Registry Path
        /// </summary>
        public static string GetProductVersionRegPath()
        {
            Interop.PMLProductInfo.ProductRegInfoClass productRegInfoClass = new Interop.PMLProductInfo.ProductRegInfoClass();
            return productRegInfoClass.get_Key("");
        }
    }
}
