/*
 * Internal contract exposing a CancellationToken that implementers supply for cancellation.
 */
using System.Threading;

namespace CYRIVO.DataGate.Common
{
	interface ICancelerProvider
	{
		CancellationToken Canceler { get; }
	}
}
