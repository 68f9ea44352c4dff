/*
 * Sets the base compressor's codec name, format tag and formatter type for MS-ADPCM.
 */
using VoiceConfTypes;

namespace VoiceConf
{
	class MsAdpcmCompress : Compress
	{
		public MsAdpcmCompress()
		{
			codecname		= "MS-ADPCM";
			wFormatTagID			= 0x2;
			formaterType	= SoundFormatterType.MS_ADPCM;
		}
	}
}
