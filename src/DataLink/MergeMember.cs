/*
 * Presents a file as one member, taking its identity, owner and dates from the file's "*" member,
 * while its XML data covers every member of the file.
 */
using System;
using System.Data.Common;
using System.Xml;
using System.Linq;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
	internal class MergeMember : Member, IAdgObject
	{
		FileObject	m_file;		// parent
		IMember		m_starMbr;	// "*" member of parent

		// Locates the "*" member of the file
		static IMember GetStarMember(FileObject file)
		{
			var	members = file.Members;

			// Picks the member whose basename matches the file's, ignoring case, and otherwise the
			// first member; with no members it returns null.
			var	mbr = file.Members.FirstOrDefault(m => String.Compare(m.Basename, file.Basename, StringComparison.OrdinalIgnoreCase) == 0);
			if (mbr == null && members.Any())
				mbr = members.First();
			return mbr;
		}

		/// <summary>
		/// The file needs at least one member, since the name passed to the base constructor reads
		/// the star member's Basename.
		/// </summary>
		public MergeMember(FileObject file) : base(file.Connection, file + "/" + GetStarMember(file).Basename)
		{
			m_file = file;
			m_starMbr = GetStarMember(file);
		}

		#region IAdgObject implementation

		int IAdgObject.ObjectID { get { return m_starMbr.ObjectID; } }
		/// <summary>
		/// Only the parent ID comes from the file rather than from the star member.
		/// </summary>
		int IAdgObject.ParentID { get { return m_file.ObjectID; } }
		Dependent[] IAdgObject.Dependents { get { return m_starMbr.Dependents; } }

		DateTime IAdgObject.DateCreated { get { return m_starMbr.DateCreated; } }
		DateTime IAdgObject.DateModified { get { return m_starMbr.DateModified; } }
		DateTime IAdgObject.DateReferenced { get { return m_starMbr.DateReferenced; } }
		bool IAdgObject.IsSystemObject { get { return m_starMbr.IsSystemObject; } }
		bool IAdgObject.OwnerIsGroup { get { return m_starMbr.OwnerIsGroup; } }
		string IAdgObject.Owner { get { return m_starMbr.Owner; } }
		string IAdgObject.PrimaryGroup { get { return m_starMbr.PrimaryGroup; } }
		string IAdgObject.Basename { get { return m_starMbr.Basename; } }

	#endregion

	internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx)
	{
		base.WriteXmlContent(writer, ctx);
		writer.WriteStartElement("data");

		// Without WithData the data element is still written, just empty; members that are not
		// Member instances are skipped.
		if (ctx.IsSet(XmlOptions.WithData))
			foreach (var m in m_file.Members.OfType<Member>())
				Member.DumpDataAsXml(m, writer, ctx);

		writer.WriteEndElement();
		ctx.InfoDbg(this, XmlInfoMsgType.EndWriteMember);
	}
	}
}
