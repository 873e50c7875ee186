/*
 * Declares Unknown 0, Themed 2, Cover 3, Unassigned 4 and Portrait 5; no member is numbered 1.
 */
using System.Web;

namespace ServerYB.Model
{
    public enum SectionType
    {
        Unknown = 0,
        Themed = 2,
        Cover = 3,
        Unassigned = 4,
        Portrait = 5
    }
}
