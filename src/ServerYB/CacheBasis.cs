/*
 * Declares three values, Store, Book and User, numbered 0 to 2.
 */
using System.Web;

namespace ServerYB
{
    public enum CacheBasis
    {
        Store,
        Book,
        User
    }
}
