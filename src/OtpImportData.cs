/*
 * Pairs an import info kind with its value; the constructor casts the raw uint to
 * VTOtpImportInfoType without checking it names a defined member.
 */
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace SynoLio        
{
	public class OtpImportData
    {
        public VTOtpImportInfoType mType = new VTOtpImportInfoType();
        public object   mValue = null;

        public OtpImportData(uint type, object value)
        {
            mType = (VTOtpImportInfoType)type;
            mValue = value;
        }
	}
}
