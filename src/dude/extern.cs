/*
 * COM-visible enums with fixed GUIDs for script type, DUDE language and transport protocol;
 * protocol values start at 1.
 */
using System;
using System.Runtime.InteropServices;

namespace dude
{
	[Guid("17129BF1-6D68-4737-8B81-833793FA1AC1")]
	public enum TScriptType
	{
		DS,
		FPrint
	}

	[Guid("39EC461F-FAA6-4F9A-A309-2DFD950D9846")]
	public enum TDudeLanguage
	{
		English,
		Romanian
	}

	[Guid("5C2F0F23-17FE-468B-9A51-66CA0DA1C2AB")]
	public enum TTransportProtocol
	{
		ctc_RS232 = 1,
		ctc_TCPIP = 2
	}
}
