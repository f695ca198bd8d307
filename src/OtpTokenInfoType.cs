/*
 * Numbers token-information kinds from 0 to 19 without gaps, each value assigned explicitly.
 */
namespace SynoLio
{
	public enum OtpTokenInfoType
	{
		VTOTP_TOK_PIN = 19,
		VTOTP_TOK_REMAINING_TIME = 18,
		VTOTP_TOK_DEATH_DATE = 17,
		VTOTP_TOK_BIRTH_DATE = 16,
		VTOTP_TOK_LAST_NAME = 15,
		VTOTP_TOK_FIRST_NAME = 14,
		VTOTP_TOK_USERID = 13,
		VTOTP_TOK_URL = 12,
		VTOTP_TOK_PIN_REQUIRED = 11,
		VTOTP_TOK_DIGITS = 10,
		VTOTP_TOK_INTERVAL = 9,
		VTOTP_TOK_SERIAL_NUMBER = 8,
		VTOTP_TOK_SEQUENCE_NUMBER = 7,
		VTOTP_TOK_TIMEBASED = 6,
		VTOTP_TOK_ICON_48 = 5,
		VTOTP_TOK_ICON_32 = 4,
		VTOTP_TOK_ICON_16 = 3,
		VTOTP_TOK_ID = 2,
		VTOTP_TOK_NAME = 1,
		/// <summary>
		/// A member appended below without an explicit value would get 1, duplicating
		/// VTOTP_TOK_NAME.
		/// </summary>
		VTOTP_TOK_MODULE = 0
	}
}
