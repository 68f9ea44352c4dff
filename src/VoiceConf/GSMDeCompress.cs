using VoiceConfTypes;

namespace VoiceConf
{
	/// <summary>
	/// Summary description for GSMDeCompress.
	/// </summary>
	class GSMDeCompress : DeCompress
	{
		/// <summary>
		/// Only sets identifying fields; the DeCompress base is expected to use them when building
		/// the decoder format.
		/// </summary>
		public GSMDeCompress()
		{
			codecname		= "Microsoft GSM 6.10";
			wFormatTagID			= 0x31;
			formaterType	= SoundFormatterType.GSM_6_10;
		}
	}
}
