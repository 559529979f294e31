using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// Maps a WinSock error code of a failed connect (SocketException.ErrorCode) to the product's
    /// TCP/IP error number; a code with no mapping gives dgEUNKNOWN.
    /// </summary>
    internal static class SocketError
    {
        public static dgErrorNumber GetDgError(int wsaError)
        {
            switch (wsaError)
            {
                case 10061:     // WSAECONNREFUSED
                    return dgErrorNumber.dgEiNOSERVER;
                case 11001:     // WSAHOST_NOT_FOUND
                case 11004:     // WSANO_DATA
                    return dgErrorNumber.dgEiHOSTNOTFND;
                case 11002:     // WSATRY_AGAIN
                    return dgErrorNumber.dgEiRESOLVER;
                case 10050:     // WSAENETDOWN
                    return dgErrorNumber.dgEiNETDOWN;
                case 10051:     // WSAENETUNREACH
                case 10065:     // WSAEHOSTUNREACH
                    return dgErrorNumber.dgEiNETUNREACH;
                case 10060:     // WSAETIMEDOUT
                    return dgErrorNumber.dgEiNORESPONSE;
                case 10053:     // WSAECONNABORTED
                case 10054:     // WSAECONNRESET
                    return dgErrorNumber.dgEiCONNLOST;
                default:
                    return dgErrorNumber.dgEUNKNOWN;
            }
        }
    }
}
