/*
 * Mixes bit flags: selection options 1 and 2, plus single-bit module kinds 16–128.
 */
namespace SynoLio
{
	public enum OtpModuleType
	{
		VTOTP_MODULE_OATH_HW = 128,
		VTOTP_MODULE_OATH_SW = 64,
		VTOTP_MODULE_RSA_HW = 32,
		VTOTP_MODULE_RSA_SW = 16,
		/// <summary>
		/// 65520 is 0xFFF0, covering bits 4 and up; ANY has the same value.
		/// </summary>
		VTOTP_MODULE_PARTICULAR_MASK = 65520,
		VTOTP_MODULE_PSQL_SELECTION = 3,
		VTOTP_MODULE_SKIP_OVERRIDDEN = 2,
		VTOTP_MODULE_SKIP_NOT_WORKING = 1,
		VTOTP_MODULE_ANY = 65520
	}
}
