/*
 * Internal trace writer contract accepting TraceObject entries, with Flush and Close.
 */
namespace CYRIVO.DataGate.Common
{
	internal interface ITraceWriter
	{
		void WriteTrace (TraceObject o);
		void Flush      ();
		void Close      ();
	}
}
