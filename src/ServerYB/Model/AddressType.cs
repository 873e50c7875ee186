using System.Web;

namespace ServerYB.Model
{
    /// <summary>
    /// None is 0, the default for an unset AddressType field.
    /// </summary>
    public enum AddressType
    {
        None = 0,
        Payment = 1,
        Shipping = 2
    }
}
