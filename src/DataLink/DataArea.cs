/*
 * Represents a server data area reached over a data-link connection, with a subtype, a length and
 * a decimals count. The subtype, length and decimals are fetched lazily from the server by
 * GetDefinition while they are still unknown. Create, change, read and definition requests go out
 * as RPC messages through RpcCall. Value storage, validation and parameter conversion are handed
 * to a DataAreaHelper, which owns Length, Decimals and the initial value. GetDefinition and the
 * ProgParm Change and Retrieve overloads wrap their call in Prepare and Complete, while Createx
 * runs under a lock on the instance.
 */
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
	class DataArea : DataLinkObject, IDataArea
	{
		private readonly DataAreaHelper<DataArea> m_helper;
		/// <summary>
		/// Stays Unknown until the constructor, GetDefinition or ReadXmlContent sets it, and
		/// Unknown is what triggers the lazy fetch.
		/// </summary>
		private AdgSubTypes m_subType;

		[Obsolete]
		public string InitialValue { set { SetInitialValue(value); } }

		/// <summary>
		/// With the subtype left Unknown, the first read of AdgSubType, Length or Decimals asks the
		/// server for the definition.
		/// </summary>
		public DataArea(AdgConnection cn, string PathName) : this(cn, PathName, AdgSubTypes.Unknown) { }

		public DataArea(AdgConnection cn, string PathName, AdgSubTypes DataAreaType) : base(cn, PathName, AdgObjectTypes.DataArea)
		{
			m_subType = DataAreaType;
			m_helper = new DataAreaHelper<DataArea>(this);
		}

		public override AdgSubTypes AdgSubType
		{
			get
			{
				// Only an Unknown subtype fetches here, so a known subtype with no length or
				// decimals is returned without a server call.
				if (m_subType == AdgSubTypes.Unknown)
					EnsureDefinition();
				return m_subType;
			}
		}

		public int Length
		{
			get { EnsureDefinition(); return m_helper.Length; }
			// The setter never fetches the definition; the value is kept in the helper for Createx
			// to send.
			set { m_helper.Length = value;  }
		}

		public int Decimals 
		{
			get { EnsureDefinition(); return m_helper.Decimals; }
			set { m_helper.Decimals = value;  }
		}

		public void SetInitialValue(string value) { m_helper.InitialValue = value; }

		public override IEnumerable<IAdgObject> ChildObjects { get { return Enumerable.Empty<IAdgObject>(); } }

		public void Change(bool Value) { m_helper.Change(Value); }

		public void Change(decimal Value) { EnsureDefinition(); m_helper.Change(Value); }

		public void Change(string Value) { Change(Value, -1, -1); }

		public void Change(string Value, int StartingOffset, int SubstringLength)
		{
			// A negative length means the whole area; Change("ABC") arrives here as ("ABC", -1,
			// -1), and with a Length of 10 the helper gets offset -1 and length 10.
			if (SubstringLength < 0)
			{
				if (Length < 0) EnsureDefinition();
				SubstringLength = Length;
			}
			m_helper.Change(Value, StartingOffset, SubstringLength);
		}

		public void Change(ProgParm Value) { m_helper.Change(Value, -1, -1); }

		private void EnsureDefinition()
		{
			// Fetches if the subtype is unknown, or if both Length and Decimals are negative; one
			// negative value alone does not trigger a fetch.
			if (m_subType == AdgSubTypes.Unknown || (m_helper.Length < 0 && m_helper.Decimals < 0))
				GetDefinition();
		}

		public object Retrieve() { EnsureDefinition(); return m_helper.Retrieve(); }

		public string Retrieve(int StartingOffset, int SubstringLength) { EnsureDefinition(); return m_helper.Retrieve(StartingOffset, SubstringLength); }

		public void Retrieve(ProgParm Value) { EnsureDefinition(); m_helper.Retrieve(Value); }

		private void RpcCall(MsgID msgID, WriterDelegate outParms, ReaderDelegate inParms)
		{
			var ds     = Connection.SourceProvider as DataLinkSource;
			try
			{
				ds.CurrentDataLink.Call(msgID, outParms, inParms, null); return;
			}
			catch (dgException e)
			{
				// A not-implemented reply from the server is reported as "no data areas", keeping
				// the inner exception, and any other dgException is rethrown as it is.
				var ex = e.Error == dgErrorNumber.dgENOTIMPL
					? new dgException(dgErrorNumber.dgENODATAAREAS, e.InnerException)
					: e;
				throw ex;
			}
		}

		[SuppressMessage("Microsoft.Concurrency", "CA8001", Justification = "Reviewed")]
		[SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Create",
			Justification = "Reviewed")]
		protected override void Createx()
		{
			// The lock makes validation, the create call and post-creation processing run as one
			// unit against other Createx calls on the same object.
			lock (this)
			{
				m_helper.PreCreationValidation();
				RpcCall(MsgID.CreateDataArea, dl =>
				{
					PathWrap     .Put(dl, m_pathname);
					// Reading AdgSubType here may itself trigger GetDefinition if the subtype is
					// still Unknown; the value is narrowed to a byte before it is written as an
					// int.
					IntWrap      .Put(dl, (byte) AdgSubType);
					IntWrap      .Put(dl, m_helper.Length);
					IntWrap      .Put(dl, m_helper.Decimals); 
					DgStringWrap .Put(dl, m_helper.InitialValue);
				}, dl => { });
				m_helper.ProcPostCreation();
			}
		}

		[SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Reviewed")]
		private void GetDefinition()
		{
			try
			{
				// Complete runs in the finally block, so it is reached even when the RPC throws.
				Prepare();
				RpcCall(MsgID.GetDataAreaDef, new PathWrap(m_pathname).Write, dl =>
				{
					// The reply is read in the fixed order subtype, length, decimals, and it
					// overwrites whatever the helper held before.
					m_subType     = (AdgSubTypes) IntWrap.Get(dl);
					m_helper.Length =               IntWrap.Get(dl);
					m_helper.Decimals =             IntWrap.Get(dl);
				});
			}
			finally { Complete(); }
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Reviewed")]
		public void Change(ProgParm Value, int StartingOffset, int SubstringLength)
		{
			try
			{
				Prepare();
				var px = new ParmExchanger(new ParmClientRpc(Value));
				RpcCall(MsgID.ChangeDataArea, dl =>
				{
					PathWrap .Put(dl, m_pathname);
					// A negative offset is sent as 0. Change(ProgParm) passes -1, -1, so the
					// server receives offset 0 and length -1.
					IntWrap  .Put(dl, Math.Max(StartingOffset, 0));
					IntWrap  .Put(dl, SubstringLength);
					px     .Write(dl);
				}, dl => { });
			}
			finally
			{
				Complete();
			}
		}

		[SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification="Reviewed")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Reviewed")]
		public void Retrieve(ProgParm Value, int StartingOffset, int SubstringLength)
		{
			try
			{
				Prepare();
				var start_position = new IntWrap(StartingOffset);
				var substring_length = new IntWrap(SubstringLength);
				var px = new ParmExchanger(new ParmClientRpc(Value));

				// The parameter is written into the request, and px.Read fills the same parameter
				// from the reply; this overload sends the offset unclamped.
				RpcCall(MsgID.ReadDataArea, dl =>
				{
					PathWrap .Put(dl, m_pathname);
					IntWrap  .Put(dl, StartingOffset);
					IntWrap  .Put(dl, SubstringLength);
					px.Write(dl);
				}, px.Read);
			}
			finally { Complete(); }
		}

		public override AdgObjectElement SchemaID { get { return m_helper.SchemaID; } }

		internal override void ReadXmlContent(XmlReader reader, ReadXmlContext ctx)
		{
			base.ReadXmlContent(reader, ctx);
			// The helper receives m_subType by reference and may set it from the XML content.
			m_helper.ReadXmlContent(reader, ctx, ref m_subType);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0"),
		 SuppressMessage("Microsoft.Concurrency", "CA8000", Justification="Reviewed")]
		internal override bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx)
		{
			if (!base.ReadXmlAttributes(reader, newName, ctx))
				return false;
			return m_helper.ReadXmlAttributes(reader, newName, ctx);
		}

		internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx)
		{
			// The definition is loaded first so that the helper writes real subtype, length and
			// decimals values.
			EnsureDefinition();
			base.WriteXmlContent(writer, ctx);
			m_helper.WriteXmlContent(writer, ctx);
		}

		#region IParmAccessor implementation
		private IDataLinkProps GetDl()
		{
			// Uses DataLink, not the CurrentDataLink that RpcCall uses. A provider that is not a
			// DataLinkSource, or one with no link, is reported as a lost connection.
			var dl = (Connection.SourceProvider as DataLinkSource)?.DataLink;
			if (dl != null) return dl;
			throw new dgException(dgErrorNumber.dgEiCONNLOST);
		}

		public void AppendParms(ProgParm[] parameters)
		{
			AdgTrace.Line(parameters);
			m_helper.AppendParms(parameters, GetDl());
		}

		public void AppendParm(ProgParm parameter) 
		{
			AdgTrace.Line(parameter);
			m_helper.AppendParm(parameter, GetDl());
		}

		protected ProgParm GetParmByName(string name) { return m_helper.GetParmByName(name); }

		public void ObjectToParm(object value, string parameterName, int[] elementIndices)
		{
			AdgTrace.Line(value, parameterName, elementIndices);
			                                     m_helper.ObjectToParm(value, parameterName, elementIndices, GetDl());
		}
		
		public void ObjectToParm(object value, string parameterName) 
		{                                        m_helper.ObjectToParm(value, parameterName, GetDl()); }

		public void ObjectToParm(ProgParm parameter, object value, int element)
		{
			AdgTrace.Line(parameter, value, element);
			// The single-element overloads call static helper methods and do not touch this
			// instance's helper state.
			DataAreaHelper<DataArea>.ObjectToParm(parameter, value, element, GetDl());
		}

		public void ObjectToParm(ProgParm parameter, object value)
		{                                        m_helper.ObjectToParm(parameter, value, GetDl()); }

		public object ParmToObject(ProgParm parameter, Type returnType, int element)
		{
			AdgTrace.Line(parameter, returnType, element);
			return DataAreaHelper<DataArea>.ParmToObject(parameter, returnType, element, GetDl());
		}

		public object ParmToObject(ProgParm parameter, Type returnType)
		{                                        return m_helper.ParmToObject(parameter, returnType, GetDl()); }

		public object ParmToObject(Type returnType, string parameterName, int[] elementIndices)
		{
			AdgTrace.Line(returnType, parameterName, elementIndices);
			return m_helper.ParmToObject(returnType, parameterName, elementIndices, GetDl());
		}

		public object ParmToObject(Type returnType, string parameterName)
		{                                        return m_helper.ParmToObject(returnType, parameterName, GetDl()); }
		#endregion

		/// <summary>
		/// Wraps a ParmClientRpc so that its Write and Read can be passed as the request and reply
		/// delegates of RpcCall.
		/// </summary>
		public class ParmExchanger : Serializeable
		{
			public ParmExchanger(ParmClientRpc parmClient) { Parm = parmClient; }

			protected ParmClientRpc Parm { get; }

			public void Write(DataLink dl) { Parm.Write(dl); }

			public void Read(DataLink dl) { Parm.Read(dl); }
		}
	}
}
