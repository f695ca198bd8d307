/*
 * Numbers six import-information kinds from 0 to 5, each value assigned explicitly.
 */
namespace SynoLio
{
	public enum OtpImportInfoType
	{
		VTOTP_IMP_RSA_DELETE_SDTID = 5,
		VTOTP_IMP_OATH_SEQUENCE = 4,
		VTOTP_IMP_OATH_SEED = 3,
		VTOTP_IMP_RSA_PASSWORD = 2,
		VTOTP_IMP_RSA_SOURCE = 1,
		VTOTP_IMP_RSA_CTKIP = 0
	}
}
