/*
 * Feed state codes: eOk is 0 and eNoFeedSelected is 1.
 */
namespace BribeRo.datacontracts.enumerations
{
    public enum EFeedStatus
    {
        eOk = 0,
        eNoFeedSelected
    }
}
