/*
 * Raised when a database name is not registered (dgEdbNODBNAME); the name is kept as the
 * exception's Text and as DbName.
 */
using System;
using System.Runtime.Serialization;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Providers
{
    [Serializable]
    public class NoDbNameException : dgException
    {
        public NoDbNameException(string dbName)
            : base(dgErrorNumber.dgEdbNODBNAME, 0, dgErrorClass.dgEC_Base, null, dbName)
        {
        }

        protected NoDbNameException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The database name that was not found.
        /// </summary>
        public string DbName { get { return Text; } }
    }
}
