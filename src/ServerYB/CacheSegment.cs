/*
 * Declares three values, Common, Personal and Management, numbered 0 to 2.
 */
using System.Web;

namespace ServerYB
{
    public enum CacheSegment
    {
        Common,
        Personal,
        Management
    }
}
