/*
 * Status values of an edited data sample. Valid and Invalid are 0 and 1, while the manual and
 * automatic states run from 10 to 14.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.WebApi.DataEdit
{
	[DataContract(
		Namespace = "http://schemas.example/influx/web/1.0.0",
		Name = "DataEditSampleStatus")]
	public enum DataEditSampleStatus
	{
		[EnumMember]
		Valid = 0,
		[EnumMember]
		Invalid = 1,
		[EnumMember]
		ManuallyInvalidated = 10,
		[EnumMember]
		ManuallyValidated = 11,
		[EnumMember]
		ManuallyModified = 12,
		[EnumMember]
		ManuallyHidden = 13,
		[EnumMember]
		AutoCorrected = 14,
	}
}
