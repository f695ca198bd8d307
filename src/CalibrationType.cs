/*
 * Names calibration kinds; the one listed has value 0.
 */
namespace SynoLio
{
    public enum CalibrationType
    {
        CT_TURBOMODE_CALIBRATION = 0
    }
}
