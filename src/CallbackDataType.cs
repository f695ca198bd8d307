/*
 * Numeric codes naming which kind of data a callback carries.
 */
namespace SynoLio
{
    public enum CallbackDataType
    {
        CDT_COUNT   = 4,
        CDT_TIME    = 9,
        CDT_IMAGE   = 5,
        CDT_UI_TEXT = 3,
        CDT_PERCENTAGE= 8
    }
}
