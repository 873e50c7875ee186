/*
 * Declares three values: none 0, matte 1 and gloss 2.
 */
namespace ServerYB.Model
{
    public enum LaminationType
    {
        none = 0,
        matte = 1,
        gloss = 2
    }
}
