using VoiceConfTypes;

namespace VoiceConf
{
	/// <summary>
	/// Summary description for MsAdpcmDeCompress.
	/// </summary>
	class MsAdpcmDeCompress : DeCompress
	{
		/// <summary>
		/// Must stay in step with MsAdpcmCompress, which sets the same tag, name and formatter
		/// type.
		/// </summary>
		public MsAdpcmDeCompress()
		{
			codecname		= "MS-ADPCM";
			wFormatTagID			= 0x2;
			formaterType	= SoundFormatterType.MS_ADPCM;
		}
	}
}
