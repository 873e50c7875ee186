namespace VellevanX.Core.Helpers
{
    public static class SKUUtil
    {
        /// <summary>Whether the SKU is a printed or electronic yearbook (SKUs of yearbooks start with YB).</summary>
        public static bool IsYearbook(string sku)
        {
            return sku != null && sku.StartsWith("YB");
        }
    }
}
