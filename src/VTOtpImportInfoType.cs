namespace SynoLio
{
	public enum VTOtpImportInfoType
	{
		/// <summary>
		/// Native import attribute codes, the same numbers as OtpImportInfoType.
		/// </summary>
		IMPORT_INFO_RSA_SEED = 5,
		IMPORT_INFO_HOTP_COUNTER = 4,
		IMPORT_INFO_HOTP_ALGO = 3,
		IMPORT_INFO_RSA_NEXTCODE = 2,
		IMPORT_INFO_RSA_CLIENTKEY = 1,
		IMPORT_INFO_RSA_PIN = 0
	}
}
