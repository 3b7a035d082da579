/*
 * Punch hole layouts with values 0 to 9, each under two or three names, several declared before
 * the member they copy.
 */
namespace Contracts
{
    /// <summary>
    /// Converting a shared value to text yields one of its names, not necessarily the one used in
    /// code, so compare values rather than strings.
    /// </summary>
    public enum Punching
    {
        None = 0,
        Undefined = None,
        JP2EU2 = 1,
        TwoHolesLeft = JP2EU2,
        TopLeft = JP2EU2,
        ThreeHolesLeft = JP3EU2,
        JP3EU2 = 2,
        TopBoth = JP3EU2,
        FourHolesLeft = EU4EU2,
        TopCenter = EU4EU2,
        EU4EU2 = 3,
        TwoHolesRight = JP2EU3,
        JP2EU3 = 4,
        BottomLeft = JP2EU3,
        JP3EU3 = 5,
        ThreeHolesRight = JP3EU3,
        BottomRight = JP3EU3,
        EU4EU3 = 6,
        FourHolesRight = EU4EU3,
        BottomBoth = EU4EU3,
        TwoHolesTop = JP2EU4,
        JP2EU4 = 7,
        Left = JP2EU4,
        ThreeHolesTop = JP3EU4,
        RightBoth = JP3EU4,
        JP3EU4 = 8,
        FourHolesTop = EU4EU4,
        EU4EU4 = 9,
        Right = EU4EU4
    }
}
