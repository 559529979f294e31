/*
 * Selects which open-access display handlers apply; All is 3, with both bits set.
 */
namespace CYRIVO.VisualRPG.Runtime
{
    public enum OpenAccessDspF
    {
        None = 0,
        Wings = 1,
        MobileRPG = 2,
        All = Wings + MobileRPG
    } 
}
