/*
 * Numbers module-information kinds from 0 to 12 without gaps. Members are listed in descending
 * order, but each value is explicit, so reordering them keeps every value.
 */
namespace SynoLio
{
	public enum OtpModuleInfoType
	{
		VTOTP_MOD_OATH_GENERATE_SEED = 12,
		VTOTP_MOD_IMPORT_VENDOR_LOGO = 11,
		VTOTP_MOD_IMPORT_DESCRIPTION = 10,
		VTOTP_MOD_TYPE = 9,
		VTOTP_MOD_OVERRIDE = 8,
		VTOTP_MOD_REQUIREMENT = 7,
		VTOTP_MOD_SUPPORT = 6,
		VTOTP_MOD_ICON_48 = 5,
		VTOTP_MOD_ICON_32 = 4,
		VTOTP_MOD_ICON_16 = 3,
		VTOTP_MOD_PRIORITY = 2,
		VTOTP_MOD_DESCRIPTION = 1,
		VTOTP_MOD_NAME = 0
	}
}
