using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Net.Sockets;
using System.IO;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using CYRIVO.DataGate.ADO;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    /// <summary>
    /// Specifies the authentication type. Member values of this enumerator are specified
    /// as additional arguments of datagate Connection String.
    /// </summary>
    /// <remarks>
    ///<para> We need to specify <c>authentication methodology</c> in few scenarios while connecting  
    ///with DataGate server. e.g we have encrypted password, and project configuration
    ///is enable with security token only etc. We use <b>AuthenticationType</b> enums.
    ///If you don't want use this type, just pass corresponding escape sequence
    ///in connection string using member values in <b>ConnectionString</b> specifications.
    /// </para>
    /// 
    ///	This doesn’t apply to the .NET Data Providers. For more information about connection string 
    ///keywords for Microsoft® SQL Server, visit 
    ///http://msdn2.microsoft.com/en-us/library/ms254500(vs.80).aspx 
    ///and for OLE DB visit 
    ///http://msdn2.microsoft.com/en-us/library/ms719441(VS.80).aspx.
    /// </remarks>
    /// <example>
    /// Samples what is meaning by authentication methodology:
    /// <c>server.example:8734;Authentication=DbPwdEncrypted</c>
    /// <c>server.example:8734;Authentication=SecurityToken;Security Token=bxxxxx12345</c>
    /// <c>server.example:8734;Authentication=DbPwd;UID=MyOS400UserId;PWD=MyOS400Pwd;</c>
    /// </example>
	public enum AuthenticationType
	{
        /// <summary>User is not authenticated.</summary>
		None,

        /// <summary>
        /// Login to the system with user id and password.
        /// DataGate manager handles the authentication.
        ///<para>Sample ConnectionSting s_<c>XYZ:1234;UID=userid;PWD=password</c></para>
        ///</summary>
		UserPassword,

        /// <summary>
        /// If user is already logged in, he can use his token to avoid re-authentication.
        ///<para>Sample ConnectionSting_s <c>XYZ:1234;Authentication=securityToken;USA100aadsasd</c></para>
        ///</summary>
		SecurityToken,

        /// <summary>
        /// If user does specified the methodology of authentication.
        ///<para>Sample ConnectionSting_s <c>XYZ:1234;UID=userid;PWD=password</c></para>
        /// </summary>
		Unknown,

        /// <summary>Used in a client/server sceanario where an <b>SSL</b> is used. See DataGate documentation for more detail.</summary>
		SslServer,

		/// <summary>Used in a client/server sceanario where a <b>Mutually Authenticated SSL</b> is used. See DataGate documentation for more detail.</summary>
		SslMutual,

		/// <summary>Used in a client scenario where the current user is logged into a Windows domain. Cannot be used in IIS scenarios. See DataGate documentation for more detail.</summary>
		SpnegoSspi
	}

    /// <summary>
    /// Represents a callback method that handles observable messages within a routine.
    /// </summary>
    /// <param name="text">The actual message.</param>
    /// <remarks>
    /// <para>
    /// This method represents the AdgTracer observer, allowing the invocation list of
    /// a trace observer to send observable messages within a <c>routine</c>.
    /// </para>
    /// </remarks>
    /// <example>
	/// Tracing example
	/// <code>
    /// // createing object of the AdgConnection class
	/// AdgConnection Cn = new AdgConnection(ConnectionStrings.DG1);
	/// 
    /// /*Add the trace method into the AdgDebugger class InternTrace event.
	///  *Error tracing is done via InternTrace static event of the 
	///  *AdgDebugger class. */ 
	/// AdgDebugger.InternTrace += TracingRoutine;
	/// 
    /// //open the connection
	/// Cn.Open();
	/// 
    /// //call the trace routine
	/// WriteMessages();
	/// 
    /// // close the connection
	/// Cn.Close();
	///   
    /// // trace routine
	/// void TracingRoutine(string s)
	/// {
	///     Trace.Write(s);
	/// }
	/// </code>
	/// </example>
    public delegate void AdgObserver(string text);

    /// <summary>
    /// Represents a callback method that handles each enumerated <see cref="IAdgObject"/> during a library list or system library list enumeration.
    /// </summary>
    /// <param name="iAdgObject">Enumerated Adg object.</param>
    /// <remarks>Methods of this type are referenced in your code to specify which method should receive callbacks for each enumerated object.</remarks>
    public delegate void AdgEnumerator(IAdgObject iAdgObject);

    /// <summary>
    /// This resolves a type name, with a list of references to search. What happens when no type is
    /// found depends on the implementation.
    /// </summary>
    public delegate System.Type GetTypeOf(string typeName, List<string> references);

    /// <summary>
    /// Creates the Adg object implementations for a connection. Every object is bound to the
    /// AdgConnection that is passed in.
    /// </summary>
    internal interface IAdgFactory
    {
        /// <summary>A ServerLicense implements constructors <see cref="IServerLicense"/>.</summary>
        IServerLicense ServerLicense(AdgConnection cn);

        /// <summary>A LibraryList implements constructors <see cref="ILibraryList"/>
        /// Server Library calls and parameters with Constructors.
        /// </summary>
        ILibraryList NewLibraryList(AdgConnection cn);

        /// <summary>A DataArea implements constructors <see cref="IDataArea"/> instance
        /// interface of the created <c>Adg</c> object
        /// </summary>
        IDataArea NewDataArea(AdgConnection cn, string PathName, AdgSubTypes DataAreaType);

        /// <summary>A Directory implements constructors <see cref="IDirectory"/> instance
        /// interface of the created <c>Adg</c> object
        /// </summary>
        IDirectory NewDirectory(AdgConnection cn, string PathName);

        /// <summary>A File implements constructors <see cref="IFileObject"/> instance
        /// interface of the created <c>Adg</c> object
        /// </summary>
        IFileObject NewFile(AdgConnection cn, string PathName);

        /// <summary>A Member implements constructors <see cref="IMember"/> instance
        /// interface of the created <c>Adg</c> object
        /// </summary>
        IMember NewMember(AdgConnection cn, string PathName);

        /// <summary>A AdgObject implements constructors <see cref="IAdgObject"/> instance
        /// interface of the created <c>Adg</c> object
        /// </summary>
        IAdgObject NewObject(AdgConnection cn, AdgObjectTypes type, string path);

        /// <summary>A SystemValue implements constructors <see cref="ISystemValue"/> instance
        /// interface of the created <c>Adg</c> object
        /// </summary>
        ISystemValue NewSystemValue(AdgConnection cn, bool withNewTransaction);
    }
}
