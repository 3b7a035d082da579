/*
 * Folding styles with values 0 to 4, each reachable under several names, some declared before the
 * member they copy.
 */
namespace Contracts
{
    public enum Folding
    {
        None = 0,
        Undefined = None,
        Magazine = 1,
        Bi = Magazine,
        BiN = CenterFold,
        Folding_DoublePage = CenterFold,
        CenterFold = 2,
        C = Trifold,
        Folding_C = Trifold,
        Trifold = 3,
        Z = ZFold,
        ZFold = 4,
        Folding_Z = ZFold
    }
}
