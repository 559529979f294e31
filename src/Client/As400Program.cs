/*
 * Calls a program on a remote IBM i host through the data link of an open connection, and keeps
 * the ordered list of typed parameters that goes with the call. A connection must be set before
 * any parameter is added, converted, zeroed or read from XML, because each of those steps goes
 * through CheckCx and allocates or touches a buffer on the link. Execute wraps the current
 * parameters in a ParmExchanger, sends the program path, the count and each parameter, then reads
 * the replies back into the same parameter objects. WriteParmXml and ReadParmXml save and restore
 * the program path and the parameter list as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Common.Util;
using System.Reflection.Emit;
using System.Reflection;

namespace CYRIVO.DataGate.Client
{
    /// <summary>
    /// Class that allows a .NET program to issue a call to the target IBM i.
    /// </summary>
    public class As400Program : IDisposable
    {
        /// <summary>
        /// Null until SetConnection succeeds, and null again after Dispose; CheckCx rejects every
        /// operation while it is null.
        /// </summary>
        private DataLink.DataLink m_dataLink;
		private string m_program;
		/// <summary>
		/// Holds ProgParm objects in the order they are sent to the host; names are unique ignoring
		/// case, except that empty names may repeat.
		/// </summary>
		private System.Collections.ArrayList m_aParms;
        private bool m_bIsDisposed;

        /// <summary>
        /// Hands this program and the module to ProgBuilder and returns the type that ProgBuilder
        /// builds; only the module is checked for null here.
        /// </summary>
        public Type CreateType(ModuleBuilder module, string name, TypeAttributes attr)
        {
            if (module == null)
                throw new ArgumentNullException("module");
            AdgTrace.Line();

            var pb = new CYRIVO.DataGate.DataLink.ProgBuilder(this, module, name, attr);
            return pb.ProgType;
        }

        #region Constructors and Destructor
        /// <summary>
        /// Starts with an empty path, no parameters and no connection, so any call that needs the
        /// link fails in CheckCx until SetConnection is called.
        /// </summary>
        public As400Program()
		{
            AdgTrace.Line();

            m_program = String.Empty;
            m_aParms = new System.Collections.ArrayList();
            m_bIsDisposed = false;
        }

        /// <summary>
        /// New object that uses AdgConnection to find DataLink to use to communicate with *PREMOTE
        /// </summary>
        /// <param name="Connection">Opened DataGate connection</param>
        public As400Program(AdgConnection connection)
            : this()
        {
            AdgTrace.Line(connection);

            SetConnection(connection);
        }

        /// <summary>
        /// New object that uses AdgConnection to find DataLink to use to communicate with *PREMOTE.
        /// This constructor will also specify the program to call.
        /// </summary>
        /// <param name="Connection">Opened DataGate connection</param>
        /// <param name="ProgramName">IBM i library and program to call</param>
        public As400Program(AdgConnection connection, string programPath)
            : this(connection)
        {
            AdgTrace.Line(connection, programPath);

            SetProgramPath(programPath);
        }

        ~As400Program()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both Dispose and the finalizer end up here; only the reference to the link is dropped
        /// and the link itself is not disposed, so the connection that supplied it stays usable.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            lock (this)
            {
                m_bIsDisposed = true;
                m_dataLink = null;
            }
        }
        #endregion //Constructors and Destructor

        #region Members

        [Obsolete("Please use SetProgramPath() method instead.")]
        public string ProgramPath
        {
            set
            {
                SetProgramPath(value);
            }
        }

        /// <summary>
        /// Stores the path in upper case using invariant rules, so "mylib/mypgm" becomes
        /// "MYLIB/MYPGM"; a null value throws, while an empty value is accepted here and rejected
        /// later by Execute.
        /// </summary>
        public void SetProgramPath(string value)
        {
            if (value == null) throw new ArgumentNullException("value");
            AdgTrace.Line(value);

            m_program = value.ToUpperInvariant();
        }

        [Obsolete("Please use SetConnection() method instead.")]
        public AdgConnection Connection
        {
            set
            {
                SetConnection(value);
            }
        }

        [Obsolete("Please use GetParameters() method instead.")]
        public ProgParm[] Parameters
        {
            get
            {
                return GetParameters().ToArray();
            }
        }

        /// <summary>
        /// Takes the current data link from the connection's source provider; a null or closed
        /// connection throws dgEINVARG, and an open connection without a current link throws
        /// dgEmINVSQLOP, leaving any link set earlier in place.
        /// </summary>
        public void SetConnection(AdgConnection value)
        {
            AdgTrace.Line(value);

            if (value == null || value.State != ConnectionState.Open)
            {
                throw new dgException(dgErrorNumber.dgEINVARG);
            }

            ClientDataLink dl = (value.SourceProvider as DataLinkSource).CurrentDataLink;

            if (dl == null)
            {
                throw new dgException(dgErrorNumber.dgEmINVSQLOP);
            }

            m_dataLink = dl;
        }

        #endregion //Members

        #region Private Members
        /// <summary>
        /// Checks, in this order, that this object is not disposed, that a link is set and that the
        /// link is not disposed, and returns a guard on the link that callers dispose through a
        /// using block.
        /// </summary>
        private IDisposable CheckCx()
        {
            if (m_bIsDisposed)
                throw new ObjectDisposedException(this.GetType().Name);

            if (m_dataLink == null)
                throw new System.InvalidOperationException(Properties.MiscMessages.As400Program_NoCnx);

            SyncGuard<DataLink.DataLink> sync = new SyncGuard<DataLink.DataLink>(m_dataLink);
            if (m_dataLink.IsDisposed) {
                // The caller's using block never receives this guard when the method throws, so it
                // is disposed here first.
                sync.Dispose();                 //undo the sync since throwing
                throw new ObjectDisposedException(Properties.MiscMessages.As400Program_CnxDisposed);
            }

            return sync;
        }

        #endregion //Private members
        
        #region Parameter list CRUD members

        /// <summary>
        /// The path check happens inside the guard, so a missing connection is reported before a
        /// missing path.
        /// </summary>
        public void Execute()
        {
            AdgTrace.Line();

            using (CheckCx()) {
                if (m_program == null || m_program.Length == 0)
                    throw new InvalidOperationException(Properties.MiscMessages.As400Program_ProgramPathInvalid);

                // The exchanger is built from a copy of the list, so the count sent and the
                // parameters written always agree even if the list changes afterwards.
                var px = new ParmExchanger(GetParameters().ToArray());

                // The request writes the path, the parameter count as a 16-bit value and then each
                // parameter; px.Read handles the reply and reads the parameters back in the same
                // order, so position alone matches each returned value to its parameter.
                m_dataLink.Call(MsgID.CallRemotePgmEx, 0,

                    delegate(DataLink.DataLink dl) {
                        DgStringWrap.Put(dl, m_program);
                        ShortWrap.Put(dl, (short)px.ParmCount);
                        px.Write(dl);
                    },

                    px.Read,
                    null
                );
            }
        }

        ///<summary>
        ///Returns the programs parameters 
        ///</summary>
        public IEnumerable<ProgParm> GetParameters()
        {
            // ArrayList.ToArray returns a new array, so callers can reorder or drop entries
            // without touching the list, although the ProgParm objects inside are shared.
            return m_aParms.ToArray(typeof(DataLink.ProgParm)) as DataLink.ProgParm[];
        }

        /// <summary>
        /// Get parameter by identifier
        /// </summary>
        /// <param name="sName">Name (identifier) of the parameter to get</param>
        /// <returns>Null if does not exist</returns>
        protected DataLink.ProgParm GetParmByName(string name)
        {
            return GetParmByName(name, m_aParms);
        }
        
        /// <summary>
        /// Get parameter by identifier
        /// </summary>
        /// <param name="name">Name (identifier) of the parameter to get</param>
        /// <param name="aParms">Collection containing parameters to operate with</param>
        /// <returns>Null if does not exist</returns>
        static DataLink.ProgParm GetParmByName(string name, System.Collections.ArrayList aParms)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            foreach (DataLink.ProgParm parm in aParms) {
                if (name.Equals(parm.m_meta.name, StringComparison.OrdinalIgnoreCase)) {
                    return parm;
                }
            }
            return null;
        }

        /// <summary>
        /// Append parameters
        /// </summary>
        /// <param name="parameters">parameters to append</param>
        public void AppendParms(ProgParm[] parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters");
            AdgTrace.Line(parameters);
            // Each parameter is added in turn, so a duplicate name partway through throws after
            // the earlier ones have already been appended.
            foreach (ProgParm parameter in parameters) {
                AppendParm(parameter);
            }
        }


        public void AppendParm(ProgParm parameter)
        {
            if (parameter == null)
                throw new ArgumentNullException("parameter");
            AdgTrace.Line(parameter);

            // The duplicate check and the add come after the connection check.
            using (CheckCx())
            {
                AppendParm(parameter, m_aParms);

                //need a trans buffer so that the pARetDB or length is set
                parameter.NewBuffer(m_dataLink);
            }
        }

        /// <summary>
        /// A parameter with an empty name skips the duplicate check, so several unnamed parameters
        /// can coexist; named ones must differ ignoring case, so adding "Qty" when "QTY" exists
        /// throws.
        /// </summary>
        static void AppendParm(ProgParm parameter, System.Collections.ArrayList aParms)
        {
            if (parameter.m_meta.name.Length > 0 && GetParmByName(parameter.m_meta.name, aParms) != null) {
                throw new ArgumentException(Properties.MiscMessages.As400Program_DupParmName);
            }

            aParms.Add(parameter);
        }

       
        
        /// <summary>
        /// Input/Output a parameter using a programming language type
        /// </summary>
        /// <param name="parameter">Parameter to copy from</param>
        /// <param name="returnType">Type of parameter to return</param>
        /// <param name="element">Element of parameter to copy from. Pass 0 for no element</param>
        /// <returns>Object of type returnType</returns>
        public object ParmToObject(ProgParm parameter, Type returnType, int element)
        {
            if (parameter == null)
                throw new ArgumentNullException("parameter");
            AdgTrace.Line(parameter, returnType, element);

            if (parameter.m_meta.adgType == DataTypes.Structured)
            {
                throw new ArgumentException(Properties.MiscMessages.As400Program_StructParm);
            }
            using (CheckCx())
            {
                // The empty name means no lookup by name takes place; the given parameter object
                // is used as it stands.
                return parameter.ToObject(m_dataLink, returnType, new SubParmName("", new int[] { element}));
            }
        }

        /// <summary>
        /// Input/Output a parameter using a programming langage type
        /// </summary>
        /// <param name="Parameter">Parameter to copy from</param>
        /// <param name="ReturnType">Type of parameter to return</param>
        /// <returns>Object of type ReturnType</returns>
        public object ParmToObject(ProgParm Parameter, Type ReturnType)
        {
            return ParmToObject(Parameter, ReturnType, 0);
        }

        /// <summary>
        /// Input/Output a parameter using a programming language type
        /// </summary>
        /// <param name="parameter">Parameter to copy from</param>
        /// <param name="value">Value to copy to parameter</param>
        /// <param name="element">Element of parameter to copy to. Pass 0 for no element</param>
        public void ObjectToParm(ProgParm parameter, object value, int element)
        {
            if (parameter == null)
                throw new ArgumentNullException("parameter");
            AdgTrace.Line(parameter, value, element);

            if (parameter.m_meta.adgType == DataTypes.Structured)
            {
                throw new ArgumentException(Properties.MiscMessages.As400Program_StructParm);
            }
            using (CheckCx())
            {
                parameter.FromObject(m_dataLink, value, new SubParmName("", new int[] { element }));
            }
        }

        /// <summary>
        /// Input/Output a parameter using a programming language type
        /// </summary>
        /// <param name="Parameter">Parameter to copy from</param>
        /// <param name="Value">Value to copy to parameter</param>
        public void ObjectToParm(ProgParm parameter, object value)
        {
            ObjectToParm(parameter, value, 0);
        }

        /// <summary>
        /// Input/Output a parameter using a programming language type
        /// </summary>
        /// <param name="ReturnType">Type of value to return</param>
        /// <param name="ParameterName">Name of the parameter to copy</param>
        /// <param name="ElementIndices">Indices of the parameter to copy.  Cannot be null, Pass null if not needed.</param>
        /// <returns>Object of type returnType</returns>
        public object ParmToObject(Type returnType, string parameterName, int[] elementIndices)
        {
            if (parameterName == null) 
                throw new ArgumentNullException("parameterName");
            AdgTrace.Line(returnType, parameterName, elementIndices);

            SubParmName subParmIdent = new SubParmName(parameterName, elementIndices);

            ProgParm parameter = GetParmByName(subParmIdent.CurrentName);
            if (parameter == null)
            {
                // A name that is not in the list throws before the connection is checked, so a
                // missing parameter is reported even without a link.
                throw new ArgumentException(Properties.MiscMessages.As400Program_ParmNotFound);
            }

            using (CheckCx())
            {
                return parameter.ToObject(m_dataLink, returnType, subParmIdent.ConsumeName());
            }
        }

        /// <summary>
        /// Input/Output a parameter using a programming language type
        /// </summary>
        /// <param name="ReturnType">Type of value to return</param>
        /// <param name="ParameterName">Name of the parameter to copy</param>
        /// <param name="ElementIndices">Indices of the parameter to copy.  Cannot be null, Pass null if not needed.</param>
        /// <returns>Object of type ReturnType</returns>
        public object ParmToObject(Type ReturnType, string ParameterName)
        {
            // An empty index array, not null, is passed when no element is wanted.
            return ParmToObject(ReturnType, ParameterName, System.Array.Empty<int>());
        }

        /// <summary>
        /// Input/Output a parameter using a programming language type
        /// </summary>
        /// <param name="value">Value to copy to parameter</param>
        /// <param name="parameterName">Name of the parameter to copy</param>
        /// <param name="elementIndices">Indices of the parameter to copy.  Cannot be null, Pass null if not needed.</param>
        public void ObjectToParm(object value, string parameterName, int[] elementIndices)
        {
            if (parameterName == null) 
                throw new ArgumentNullException("parameterName");
            AdgTrace.Line( value, parameterName, elementIndices );

            SubParmName subParmIdent = new SubParmName(parameterName, elementIndices);

            ProgParm parameter = GetParmByName(subParmIdent.CurrentName);
            if (parameter == null)
            {
                throw new ArgumentException(Properties.MiscMessages.As400Program_ParmNotFound);
            }

            using (CheckCx())
            {
                parameter.FromObject(m_dataLink, value, subParmIdent.ConsumeName());
            }
        }

        /// <summary>
        /// Input/Output a parameter using a programming language type
        /// </summary>
        /// <param name="Value">Value to copy to parameter</param>
        /// <param name="ParameterName">Name of the parameter to copy</param>
        public void ObjectToParm(object value, string parameterName)
        {
            ObjectToParm(value, parameterName, System.Array.Empty<int>());
        }

        /// <summary>
        /// Set parameter values of parameter list to zero value
        /// </summary>
        public void SetParmsZeroValue()
        {
            AdgTrace.Line();

            using (CheckCx())
            {
                foreach (ProgParm parameter in m_aParms)
                {
                    parameter.SetZeroValue(m_dataLink);
                }
            }
        }

        /// <summary>
        /// Write XML represention of parameter list
        /// </summary>
        /// <param name="writer">XmlWriter to write to. Caller must Open() and Close().</param>
        public void WriteParmXml(XmlWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");
            AdgTrace.Line();

            if (writer.WriteState != WriteState.Start)
                throw new ArgumentException(Properties.MiscMessages.As400Program_WriteStateNotStart);

            writer.WriteStartDocument(true);
            writer.WriteStartElement("apcml", "http://schema.cyrivo.com/DataGate/ProgramCall");
            writer.WriteAttributeString("version", "1.0.0");
            writer.WriteStartElement("program");

            // Writes the path as stored, already in upper case, so that ReadParmXml can restore
            // it.
            writer.WriteAttributeString("name", m_program);

            foreach (DataLink.ProgParm parameter in GetParameters())
            {
                parameter.WriteXml(writer);
            }

            // The two end elements close program and then apcml, in the reverse order of opening.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }

        /// <summary>
        /// Advances until the reader sits on a start element or reaches the end; the first Read
        /// also moves the reader off its initial state.
        /// </summary>
        static void ReadNextElement(XmlReader xr)
        {
            while (xr.Read())
            {
                if (xr.IsStartElement())
                    break;
            }
        }

        /// <summary>
        /// Skips start elements until one has the wanted name, throwing an XmlException that names
        /// the element if the input ends first.
        /// </summary>
        static void ReadElementByName(XmlReader xr, string name)
        {
            do
            {
                ReadNextElement(xr);
                if (xr.EOF)
                    throw new XmlException("missing element <" + name + ">");
            }
            while ((xr.Name != name));
        }
        
        /// <summary>
        /// Read XML reprentation of parameter list
        /// </summary>
        /// <param name="reader">XmlReader to read from. Caller must Open() and Close().</param>
        public void ReadParmXml(XmlReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            AdgTrace.Line();

            if (reader.ReadState != System.Xml.ReadState.Initial) throw new ArgumentException(Properties.MiscMessages.As400Program_WriteStateNotStart);
            ReadElementByName(reader, "apcml");
            reader.ReadStartElement("apcml");

            if (!reader.IsStartElement("program")) throw new XmlException(Properties.MiscMessages.As400Program_ProgElemExpected);
            // The name attribute is read before ReadStartElement moves the reader past the program
            // element, since its attributes are only reachable while the reader is on it.
            string sProgName = reader["name"];

            System.Collections.ArrayList tempParms = new System.Collections.ArrayList();
            reader.ReadStartElement("program");

            using (CheckCx())
            {
                // Each child start element becomes one parameter built from the reader, checked
                // for a duplicate name against the new list only, and given a buffer on the link.
                while (reader.IsStartElement())
                {
                    DataLink.ProgParm parameter = new DataLink.ProgParm(reader);
                    AppendParm(parameter, tempParms);

                    parameter.NewBuffer(m_dataLink);
                    // Moves past what the parameter constructor left under the reader so that the
                    // loop test sees the next sibling or the closing program tag.
                    reader.Read();
                }
            }
            // The two calls consume the end tags of program and then apcml.
            reader.ReadEndElement();
            reader.ReadEndElement();
            reader.Close();

            // A missing name attribute leaves an empty path, which Execute later rejects.
            m_program = (sProgName == null) ? string.Empty : sProgName.ToUpperInvariant();
            m_aParms = tempParms;
        }

        #endregion Parameter list CRUD members

        /// <summary>
        /// Class used to only *P request parameters
        /// </summary>
        class ParmExchanger : Serializeable
        {
            readonly ParmClientRpc[] m_aParms;

            public ParmExchanger(ProgParm[] aParms)
            {
                m_aParms = new ParmClientRpc[aParms.Length];

                int index = 0;
                foreach (ProgParm parm in aParms)
                    m_aParms[index++] = new ParmClientRpc(parm);
            }

            public int ParmCount
            {
                get { return m_aParms.Length; }
            }

            /// <summary>
            /// Write and Read walk the array in the same order, so the nth value in the reply lands
            /// in the nth parameter.
            /// </summary>
            public void Write(DataLink.DataLink dl)
            {
                foreach (ParmClientRpc parm in m_aParms)
                    parm.Write(dl);
            }

            public void Read(DataLink.DataLink dl)
            {
                foreach (ParmClientRpc parm in m_aParms)
                    parm.Read(dl);
            }
        }
    }
}
