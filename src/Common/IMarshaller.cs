using System.Data;
using System.Xml;
using CYRIVO.DataGate.Common; 

namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Moves records and keys between server buffers and DataRows or XML, selected by format index.
	/// </summary>
	interface IMarshaller
	{
		/// <summary>
		/// Determines whether the 'ds' DataSet is a valid (to Copy, ExportXml or ExportContentsAsXml) dataset. 
		/// If the DataSet is not valid then an appropriate exception is thrown.
		/// </summary>
		/// <param name="ds">The DataSet to Validate</param>
		/// <returns>true if the DataSet is valid for the operation - otherwise an appropriate exception is thrown</returns>
		bool DataSetIsValid (DataSet ds);

		/// <summary>
		/// Overloads write the same record either into a DataRow or as XML.
		/// </summary>
		void GetRecord (int iFormat, DataRow dr);
		void GetRecord (int iFormat, XmlWriter xw);
   
		/// <summary>
		/// Only the first cKeyParts key fields are transferred.
		/// </summary>
		void GetKey (int iFormat, DataRow dr, int cKeyParts);

		void PutRecord (int iFormat, DataRow dr);
		void PutRecord (int iFormat, XmlReader xr);
   
		void PutKey (int iFormat, DataRow dr, int cKeyParts);

		/// <summary>
		/// Gives the byte length of a key made of its first cKeyParts parts, used for partial key
		/// reads.
		/// </summary>
		int  PartialKeyLength (int iFormat, int cKeyParts);

		/// <summary>
		/// Fills in key values for the query file attributes from the DataSet.
		/// </summary>
		void SetNewKeys (FileAttr queryFileAttr, DataSet ds);
      
	}
}
