/*
 * Probe results: '>' gives BL_New, 'B' BL_Old, else BL_Unk.
 */
namespace BrateVan
{
    enum BootLoaderVer
    {
        BL_Old,
        BL_New,
        BL_Unk,
        BL_Err


    }
}
