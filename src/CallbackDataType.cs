namespace SynoLio
{
    public enum CallbackDataType
    {
        /// <summary>
        /// CDT_COUNT and CDT_IMAGE share the value 4, so a value of 4 cannot tell them apart.
        /// </summary>
        CDT_COUNT   = 4,
        CDT_TIME    = 9,
        CDT_IMAGE   = 4,
        CDT_UI_TEXT = 3,
        CDT_PERCENTAGE= 8
    }
}
