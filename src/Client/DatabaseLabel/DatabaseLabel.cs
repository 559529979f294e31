using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using CYRIVO.DataGate.Client.Common;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.Client.DatabaseLabel
{

    /// <summary>
    /// <para>Provides facilities for database label managment. </para>
    /// </summary>
    public static class DatabaseLabel
    {
        /// <summary>
        /// This is the default server port. It is used when no port is given, or when a legacy
        /// overload builds the profile itself.
        /// </summary>
        private const int DefaultDgPort = 5042;

        #region obsolete versions
        /// <summary>
        /// <para>Create a label.</para>
        /// </summary>
        /// <param name="server">IBM i host server name or IP. </param>
        /// <param name="bIsSecured">Has no affect internally.</param>
        /// <param name="administrator">User profile name of user creating this label.</param>
        /// <param name="password">Password for administrator.</param>
        /// <param name="label">"ILabel" interface class that holds arguments.</param>
        /// <param name="pwdType">Capability to use encypted password. </param>
        /// <returns></returns>
        /// <remarks>
        /// <para>Marked Obsolete please consider using <see cref="CreateDatabase(SourceProfile, bool, ILabel)"/>.</para>
        /// </remarks>
        [Obsolete("Use the overload with the SourceProfile argument instead.")]
        public static void CreateDatabase(string server, bool bIsSecured,
        string administrator, SecureString password, ILabel label, PasswordType pwdType)
        { using (var sp = GetNewSourceProfile(server, administrator, password, pwdType))
                CreateDatabase(sp, bIsSecured, label); }

        /// <summary>
        /// Change a label. 
        /// </summary>
        /// <param name="server">IBM i host server name or IP. </param>
        /// <param name="administrator">User profile of user changing the label.</param>
        /// <param name="password">Password of user changing the label.</param>
        /// <param name="label"><see cref="ILabel"/> interface object with values to change. Note that the Name property of the object
        /// must match the name of the labe that is going to be changed.</param>
        /// <param name="pwdType">Pass <see cref="PasswordType.PlainText"/> for now. <see cref="PasswordType"/> </param>
        /// <remarks>
        /// <para>marked obsolete please consider using <see cref="ChangeDatabase"/></para>
        /// </remarks>
        [Obsolete("Use the overload with the SourceProfile argument instead.")]
        public static void ChangeDatabase(string server,
            string administrator, SecureString password, ILabel label, PasswordType pwdType)
        {
            using (var sp = GetNewSourceProfile(server, administrator, password, pwdType))
                ChangeDatabase(sp, label);
        }

        /// <summary>
        /// Label Database. Normally used to label a copy of a IFS folder when in the IDE mode via the services.If a copied folder has 
        /// labels applied to it, it will not properly function when attached to the development server.
        /// </summary>
        /// <param name="server">IBM i host server name or IP. </param>
        /// <param name="administrator">User profile name of user creating this label. </param>
        /// <param name="password">Password of user creating the label. </param>
        /// <param name="label">"ILabel" interface class that holds arguments.</param>
        /// <param name="pwdType">Pass <see cref="PasswordType.PlainText"/> for now. <see cref="PasswordType"/> </param>
        /// <param name="bExists"><see langword="true"/> if label already exists, otherwise <see langword="false"/>  </param>
        /// <remarks>Marked Obsolete please consider using <see cref="LabelDatabase(SourceProfile, ILabel, ref bool)"/></remarks>
        [Obsolete("Use the overload with the SourceProfile argument instead.")]
        public static void LabelDatabase(string server,  string administrator, SecureString password,
            ILabel label, PasswordType pwdType, ref bool bExists)
        { using (var sp = GetNewSourceProfile(server, administrator, password, pwdType))
              LabelDatabase(sp, label, ref bExists); }

        /// <summary>
        /// Unlabel a database. Used as part of the process to 'refresh' from the design file system to the host. This process
        /// removes the design labels and re-adds them to the newly uploaded project files.
        /// </summary>
        /// <param name="Server">IBM i host server name or IP. </param>
        /// <param name="Administrator">user profile of user doing the unlabeling</param>
        /// <param name="Password">password of administrator</param>
        /// <param name="LabelName">name of label being removed.</param>
        /// <param name="PwdType">Pass <see cref="PasswordType.PlainText"/> for now. <see cref="PasswordType"/></param>
        /// <remarks>Marked obsolete please use <see cref="UnlabelDatabase"/></remarks>
        [Obsolete("Use the overload with the SourceProfile argument instead.")]
        public static void UnlabelDatabase(string Server, string Administrator,
            SecureString Password, string LabelName, PasswordType PwdType)
        {
            using (var sp = GetNewSourceProfile(Server, Administrator, Password, PwdType))
            {
                // The legacy signature passes the label name separately, so it is copied onto the
                // profile before the call.
                sp.Label = LabelName;
                UnlabelDatabase(sp);
            }
        }
        /// <summary>
        /// Removes a database. 
        /// </summary>
        /// <param name="server">IBM i host server name or IP. </param>
        /// <param name="administrator">user profile of user doing the removal</param>
        /// <param name="password">password of administrator</param>
        /// <param name="labelName">name of label being removed</param>
        /// <param name="pwdType">Pass <see cref="PasswordType.PlainText"/> for now. <see cref="PasswordType"/></param>
        /// <remarks>Marked obsolete please consider using <see cref="RemoveDatabase(SourceProfile)"/></remarks>
        [Obsolete("Use overload with SourceProfile parameter instead.")]
        public static void RemoveDatabase(string server, string administrator,
           SecureString password, string labelName, PasswordType pwdType)
        {
            // This overload builds its profile directly with DefaultDgPort instead of going
            // through GetNewSourceProfile.
            var creds = new UserPasswordCredential(administrator, password, pwdType);
            var sp = new SourceProfile { Server = server, Credential = creds, Label = labelName, Port = DefaultDgPort };
            // The profile is disposed after the call, so it must not be kept by the callee.
            using (sp)
                RemoveDatabase(sp);
        }

        /// <summary>
        /// Get all the labels on the host server.
        /// </summary>                
        /// <param name="server">IBM i host server name or IP. </param>
        /// <returns>Returns array of <see cref="ILabel" />.</returns>
        /// <remarks>Marked Obsolete please consider using <see cref="GetLabels(SourceProfile)"/></remarks>
        [Obsolete("Use GetLabels method with SourceProfile parameter.")]
        public static ILabel[] GetLabels(string server)
        {
            // With no credentials passed in, the enumeration uses a clone of the shared domain
            // login with an empty service principal name. The clone keeps the shared instance out
            // of the profile's disposal.
            using (SourceProfile sp = new SourceProfile
            {
                Server = server, Port = DefaultDgPort,Credential = UserPasswordCredential.StarDomain.Clone() as IDataGateCredential,
                ServicePrincipalName = string.Empty
            })
                return GetLabels(sp);
        }
            /// <summary>
            /// Get all the labels on the host server.
            /// </summary>                
            /// <param name="server">IBM i host server name or IP. </param>
            /// <param name="spn">Service Principal Name (UDP port + DataGate for IBM i server profile name) </param>
            /// <param name="port">the DataGate for IBM i UDP port number</param>
            /// <returns>Returns array of <see cref="ILabel" />.</returns>
            /// <remarks>Marked Obsolete please consider using <see cref="GetLabels(SourceProfile)"/></remarks>
            [Obsolete("Use GetLabels method with SourceProfile parameter.")]
        public static ILabel[] GetLabels(string server, string spn, int port)
        {
            // Uses a clone of the domain login with the caller's port and service principal name.
            // A null spn means no security context is opened.
            using(SourceProfile sp = new SourceProfile
            {Server = server, ServicePrincipalName = spn, Port = port,
                Credential = UserPasswordCredential.StarDomain.Clone() as IDataGateCredential})
                return GetLabels(sp);
        }
        #region get one label
        /// <summary>
        /// Get a single label. 
        /// </summary>
        /// <param name="server">IBM i host server name or IP. </param>
        /// <param name="lblName">Label Name to check.</param>
        /// <returns>name of label.</returns>
        /// <remarks>Marked Obsolete please consider using <see cref="GetLabel(SourceProfile, string)"/></remarks>
        [Obsolete("Use GetLabel method SourceProfile and label name parameters.")]
        public static ILabel GetLabel(string server, string lblName)
        {
            // Uses the same default domain login and port as the single-argument GetLabels.
            using (SourceProfile sp = new SourceProfile
            {
                Server = server,
                Port = DefaultDgPort,
                Credential = UserPasswordCredential.StarDomain.Clone() as IDataGateCredential,
                ServicePrincipalName = string.Empty
            })
                return GetLabel(sp, lblName);
        }
        /// <summary>
        /// Get a single label. 
        /// </summary>
        /// <param name="server">IBM i host server name or IP. </param>
        /// <param name="servicePrincipalName">Service Principal Name (UDP port + DataGate for IBM i server profile name)</param>
        /// <param name="port">the DataGate for IBMi UDP port number</param>
        /// <param name="lblName">Label Name to check.</param>
        /// <returns>name of label.</returns>
        /// <remarks>Marked Obsolete please consider using <see cref="GetLabel(SourceProfile, string)"/></remarks>
        [Obsolete("Use GetLabel method SourceProfile and label name parameters.")]
        public static ILabel GetLabel(string server, string servicePrincipalName, int port, string lblName)
        {
            using (SourceProfile sp = new SourceProfile
            {
                Server = server,
                ServicePrincipalName = servicePrincipalName,
                Port = port,
                Credential = UserPasswordCredential.StarDomain.Clone() as IDataGateCredential
            })
                return GetLabel(sp, lblName);
        }
        #endregion
        /// <summary>
        /// Each read returns a new label object.
        /// </summary>
        [Obsolete("Use CreateLabelObject() instead.")]
        public static ILabel NewLabel => CreateLabelObject();

        /// <summary>
        /// Builds a profile with no port set, unlike RemoveDatabase and the GetLabels overloads,
        /// which set DefaultDgPort explicitly.
        /// </summary>
        private static SourceProfile GetNewSourceProfile(string server, string administrator, SecureString password,
            PasswordType pwdType) =>
            new SourceProfile {
                Server = server, Credential = new UserPasswordCredential { User = administrator, Password = password, PasswordType = pwdType } };
        #endregion
        /// <summary>
        /// Creates a Database labels on the host server.   
        /// </summary>
        /// <param name="serverAndCredentials">source data source information, server details
        /// and user credentials.</param>
        /// <param name="bIsSecured">Has no affect internally.</param>
        /// <param name="label">"ILabel" interface class that holds arguments.</param>
        /// <exception cref="dgException">Error description that is applicable to this method.</exception>
        public static void CreateDatabase(SourceProfile serverAndCredentials, bool bIsSecured, ILabel label)
            => CreateDatabase(serverAndCredentials, bIsSecured, label, -1);

        /// <summary>
        /// Create a Database labels on the host server.  
        /// </summary>
        /// <param name="serverAndCredentials">source data source information, server details
        /// and user credentials.</param>
        /// <param name="bIsSecured">Has no affect internally.</param>
        /// <param name="pLabel">"ILabel" interface class that holds arguments.</param>
        /// <param name="tcpPort">port number</param>
        /// <exception cref="dgException">Error description that is applicable to this method.</exception>
        public static void CreateDatabase(SourceProfile serverAndCredentials, bool bIsSecured,
            ILabel pLabel, int tcpPort)
        {
            if (serverAndCredentials == null) throw new dgException(dgErrorNumber.dgEINVARG);
            // Only user/password credentials are accepted, and the typed credential is returned
            // through creds for the rest of the method.
            serverAndCredentials.Credential.ThrowIfNotUserPassword(out var creds);
            bIsSecured = false; // at presesnt used to limit acccees to host files, but this mechanism is not currently used, 
                                // kept for future possibility.
            var Server = serverAndCredentials.Server;
            var Administrator = creds.User;
            var PwdType = creds.PasswordType;
            if (string.IsNullOrEmpty(Administrator) || (pLabel == null) || string.IsNullOrEmpty(Server))
                throw new dgException(dgErrorNumber.dgEINVARG);

            // The value -1 asks the server to use its default flags.
            int labelFlags = -1; 	// default server flags. System, IFS and database labeled...
            // Name and RootPath must not be empty. A null value in either one throws a
            // NullReferenceException here, not dgEINVARG.
            if ((pLabel.Name.Length < 1) || (pLabel.RootPath.Length < 1)) throw new dgException(dgErrorNumber.dgEINVARG);
            // A negative port means the port is taken from the source profile, as the
            // profile-based overload asks.
            if (tcpPort < 0) tcpPort = serverAndCredentials.Port;             // get port from supplied server profile
            int LabelReserve = 0;
            ClientDataLink dLink = new ClientDataLink
                (System.Text.Encoding.Default, null, serverAndCredentials.SslOptions,
                serverAndCredentials.SslCertificateName, System.Threading.CancellationToken.None);
            ClientSecurity security = null;
            try
            {
                dLink.Initialize(Server, tcpPort, dgPalType.Atlas);
                // With the domain login, a client security context must be started on the open
                // link before any label message is sent.
                if (creds.IsStarDomainCredential())
                {
                    security = ClientSecurity.NewClientSecurity(dLink, serverAndCredentials.Server,
                        serverAndCredentials.ServicePrincipalName);
                    security.InitContext();
                }
                #region down level support
                // Peers below V646 get fixed flags of 10 and a reserve of 2097152 in place of the
                // defaults of -1 and 0. In the older-format branch below, labelFlags is then
                // replaced again.
                if (dLink.PeerVersion < ProtoLevel.Version_4_0_v646)
                {
                    labelFlags = 10;
                    LabelReserve = 2097152;
                }
                // The secured flag goes out as a single byte, 0 or 1.
                var SecuredAsByte = Convert.ToByte(bIsSecured);
                var secPassword = creds.Password;
                // Use the older password format when either end of the link is below version 4.0
                // v647. Both the peer and this client must be at that level before the typed
                // PasswordWrap can be sent.
                if ((dLink.PeerVersion < ProtoLevel.Version_4_0_v647) || // if this system is down-level or
                    (DataLink.DataLink.CurrentVersion < ProtoLevel.Version_4_0_v647)) // if this system is down-level
                {
                    // Down-level system
                    if (secPassword.Length > 32) throw new dgException(dgErrorNumber.dgEsINVALIDPASSWORDLEN);
                    PasswordWrap.GetCider(secPassword, out var ciderName);
                    using (ciderName)
                    {
                        // The older format sends flags worked out from the label, which replace
                        // both -1 and the earlier down-level value 10.
                        labelFlags = DgLabel.GetServerFlags(pLabel);
                        // Field order is part of the wire format and must match what the server
                        // reads: name, user, password, flags, reserve, path, text and secured
                        // byte.
                        dLink.CallOutParms(MsgID.CreateDatabase, 0, dl =>
                        {
                            CYRIVO.DataGate.DataLink.NameWrap.Put(dl, pLabel.Name);
                            NameWrap.Put(dl, Administrator);
                            NameWrap.Put(dl, ciderName.ToUnsecureString());
                            IntWrap.Put(dl, labelFlags);
                            IntWrap.Put(dl, LabelReserve);
                            PathWrap.Put(dl, pLabel.RootPath);
                            TextWrap.Put(dl, pLabel.Text);
                            ByteWrap.Put(dl, SecuredAsByte);
                        });
                    }
                }
                else
                {
                    // Up-level system.
                    dLink.CallOutParms(MsgID.CreateDatabase, 0, dl =>
                    {
                        // The same field order as the down-level call, except that the password
                        // goes out as a typed PasswordWrap rather than a plain name field.
                        NameWrap.Put(dl, pLabel.Name);
                        NameWrap.Put(dl, Administrator);
                        new PasswordWrap(secPassword, PwdType).Write(dl);
                        IntWrap.Put(dl, labelFlags);
                        IntWrap.Put(dl, LabelReserve);
                        PathWrap.Put(dl, pLabel.RootPath);
                        TextWrap.Put(dl, pLabel.Text);
                        ByteWrap.Put(dl, SecuredAsByte);
                    });
                } // Up-Level System
                #endregion
            }
            catch (Exception contextError) when (security?.GetContextError(contextError) is dgException ce)
            {
                throw ce;
            }
            catch (Exception e) when (!(e is dgException))
            {
                throw new dgException(dgErrorNumber.dgEEXCEPTION, e);
            }
            finally
            {
                // The link is disposed on every path, including validation failures raised after
                // it was constructed.
                dLink.Dispose();
            }
        }
        /// <summary>
        /// Change a label. 
        /// </summary>
        /// <param name="serverAndCredentials">source data source information, server details
        /// and user credentials.</param>
        /// <param name="label"><see cref="ILabel"/> interface object with values to change. Note that the Name property of the object
        /// must match the name of the labe that is going to be changed.</param>
        public static void ChangeDatabase(SourceProfile serverAndCredentials, ILabel label)
        {
            if (serverAndCredentials == null) throw new dgException(dgErrorNumber.dgEINVARG);
            serverAndCredentials.Credential.ThrowIfNotUserPassword(out var creds);
            #region model checks
            var Server = serverAndCredentials.Server;
            var Administrator = creds.User;
            // Only Name is checked. RootPath and Text are sent as they are, so the label object
            // should carry every value the label is meant to keep.
            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Administrator) || label == null || label.Name.Length < 1)
                throw new dgException(dgErrorNumber.dgEINVARG);
            #endregion
            ClientDataLink dLink = new ClientDataLink
                (System.Text.Encoding.Default, null, serverAndCredentials.SslOptions,
                serverAndCredentials.SslCertificateName, System.Threading.CancellationToken.None);
            ClientSecurity security = null;
            try
            {
                dLink.Initialize(Server, serverAndCredentials.Port, dgPalType.Atlas);
                if (creds.IsStarDomainCredential())
                {
                    security = ClientSecurity.NewClientSecurity(dLink, serverAndCredentials.Server,
                        serverAndCredentials.ServicePrincipalName);
                    security.InitContext();
                }
                var Reserved = 0;
                // The flags are derived from the label properties. A change sends the full label
                // record, not only the fields that differ.
                var labelFlags = DgLabel.GetServerFlags(label);
                #region up level support
                // The same version gate as CreateDatabase: the older password format is used if
                // either end is below 4.0 v647.
                if ((dLink.PeerVersion < ProtoLevel.Version_4_0_v647) ||
                   (DataLink.DataLink.CurrentVersion < ProtoLevel.Version_4_0_v647))
                {
                    PasswordWrap.GetCider(creds.Password, out var ciderName);
                    using (ciderName)
                    {
                        if (ciderName.Length > int.MaxValue) throw new dgException(dgErrorNumber.dgEsINVALIDPASSWORDLEN);
                        // The change message uses the create layout without the trailing secured
                        // byte.
                        dLink.CallOutParms(MsgID.ChangeDatabase, 0, dl =>
                        {
                            NameWrap.Put(dl, label.Name);
                            NameWrap.Put(dl, Administrator);
                            NameWrap.Put(dl, ciderName.ToUnsecureString());
                            IntWrap.Put(dl, labelFlags);
                            IntWrap.Put(dl, Reserved);
                            PathWrap.Put(dl, label.RootPath);
                            TextWrap.Put(dl, label.Text);
                        });
                    }
                }
                else // newer than 64 7
                    dLink.CallOutParms(MsgID.ChangeDatabase, 0, dl =>
                    {
                        NameWrap.Put(dl, label.Name);
                        NameWrap.Put(dl, Administrator);
                        new PasswordWrap(creds.Password, creds.PasswordType).Write(dl);
                        IntWrap.Put(dl, labelFlags);
                        IntWrap.Put(dl, Reserved);
                        PathWrap.Put(dl, label.RootPath);
                        TextWrap.Put(dl, label.Text);
                    });
                #endregion
            }
            catch (Exception contextError) when (security?.GetContextError(contextError) is dgException ce)
            {
                throw ce;
            }
            catch (Exception e) when (!(e is dgException))
            {
                throw new dgException(dgErrorNumber.dgEEXCEPTION, e);
            }
            finally
            {
                dLink.Dispose();
            }
        }

        /// <summary>
        /// return all labels from the host server
        /// </summary>                
        /// <param name="sp">Source profile that include remote server and credentials info.</param>
        /// <returns>Returns array of <see cref="ILabel" /></returns>
        /// <exception cref="dgException">IN case of underliing communication problem.</exception>
        public static ILabel[] GetLabels(SourceProfile sp)
        {
            if (sp == null) throw new dgException(dgErrorNumber.dgEINVARG);
            sp.Credential.ThrowIfNotUserPassword(out var creds);
            #region model checking
            // sp was already null-checked above. The port must not be negative because it is used
            // directly when the link is initialized.
            if ((sp == null) || string.IsNullOrEmpty(creds.User) || string.IsNullOrEmpty(sp.Server) || (sp.Port < 0))
                throw new dgException(dgErrorNumber.dgEINVARG);
            #endregion
            var labels = new List<ILabel>();
            using (ClientDataLink dLink = new ClientDataLink
                (System.Text.Encoding.Default, null, sp.SslOptions, sp.SslCertificateName, System.Threading.CancellationToken.None))
            {
                dLink.Initialize(sp.Server, sp.Port, dgPalType.Atlas);
                ClientSecurity security = null;
                try
                {
                    // A security context is opened only when the peer speaks protocol version 8.0
                    // or later, a service principal name is supplied and the credential is the
                    // domain login. Otherwise the enumeration goes ahead with no context set up.
                    if (dLink.PeerVersion >= ProtoLevel.Ver8_0
                        && sp.ServicePrincipalName != null
                        && creds.IsStarDomainCredential())
                    {
                        security = ClientSecurity.NewClientSecurity(dLink, sp.Server, sp.ServicePrincipalName);
                        security.InitContext();
                    }
                    dLink.Call(MsgID.EnumDatabases);
                    while (!(dLink.Channel.EOS)) labels.Add(GetNextLabel(dLink));
                }
                catch (Exception contextError) when (security?.GetContextError(contextError) is dgException ce)
                {
                    throw ce;
                }
                catch (Exception e) when (!(e is dgException))
                {
                    throw new dgException(dgErrorNumber.dgEEXCEPTION, e);
                }
                finally
                {
                    // Drain the reply stream even when reading stopped early on an error, so the
                    // channel ends at end-of-stream before the link is disposed.
                    if (!dLink.Channel.EOS) dLink.Channel.ForceEOS();
                }
            }
            // The enumeration can end with one blank label, so an empty last entry is dropped.
            // Only the last element is checked, and at most one entry is removed.
            if ((labels.Count > 0) && DgLabel.IsEmpty(labels[labels.Count-1])) labels.Remove(labels[labels.Count - 1]);
            if (labels.Count < 1) return Array.Empty<ILabel>();
            else return labels.ToArray();
        }

        /// <summary>
        /// Get a single label. 
        /// </summary>
        /// <param name="sp">Source profile that include remote server and credentials info.</param>
        /// <param name="lblName">Name of the label to return.</param>
        /// <returns>name of label.</returns>
        public static ILabel GetLabel(SourceProfile sp, string lblName) =>
           GetLabels(sp).Where(l => l.Name.Equals(lblName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        /// <summary>
        /// Label Database. Normally used to label a copy of a IFS folder when in the IDE mode via the services.If a copied folder has 
        /// labels applied to it, it will not properly function when attached to the development server.
        /// </summary>
        /// <param name="serverAndCredentials">source data source information, server details
        /// and user credentials.</param>
        /// <param name="label">"ILabel" interface class that holds arguments.</param>
        /// <param name="bExists"><see langword="true"/> if label already exists, otherwise <see langword="false"/>  </param>        
        public static void LabelDatabase(SourceProfile serverAndCredentials, ILabel label, ref bool bExists)
        {
            if (serverAndCredentials == null) throw new dgException(dgErrorNumber.dgEINVARG);
            serverAndCredentials.Credential.ThrowIfNotUserPassword(out var creds);
            #region model checks
            var Server = serverAndCredentials.Server;
            var Administrator = creds.User;
            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Administrator) || label == null) throw new dgException(dgErrorNumber.dgEINVARG);
            var LabelName = label.Name;
            var LabelPath = label.RootPath;
            var LabelText = label.Text;
            // The flags are derived from the label before the link is opened, so a label that
            // cannot be mapped fails without any network traffic.
            int labelFlags = DgLabel.GetServerFlags(label);
            // A null Name or RootPath fails with a NullReferenceException rather than dgEINVARG.
            if ((LabelName.Length < 1) || (LabelPath.Length < 1)) throw new dgException(dgErrorNumber.dgEINVARG);
            #endregion
            ClientDataLink dLink = new ClientDataLink
                (System.Text.Encoding.Default, null, serverAndCredentials.SslOptions,
                serverAndCredentials.SslCertificateName, System.Threading.CancellationToken.None);
            ClientSecurity security = null;
            try
            {
                dLink.Initialize(Server, serverAndCredentials.Port, dgPalType.Atlas);
                if (creds.IsStarDomainCredential())
                {
                    security = ClientSecurity.NewClientSecurity(dLink, serverAndCredentials.Server,
                        serverAndCredentials.ServicePrincipalName);
                    security.InitContext();
                }
                var labelReserved = 0;
                #region up level support
                if ((dLink.PeerVersion < ProtoLevel.Version_4_0_v647) || // if this system is behind the prpotocol level
                        (DataLink.DataLink.CurrentVersion < ProtoLevel.Version_4_0_v647))
                {
                    // The older format takes the password as the name field produced by GetCider,
                    // and that value is disposed after the call.
                    PasswordWrap.GetCider(creds.Password, out var ciderName);
                    using (ciderName)
                    {
                        if (ciderName.Length > int.MaxValue) throw new dgException(dgErrorNumber.dgEsINVALIDPASSWORDLEN);
                        dLink.CallOutParms(MsgID.LabelDatabase, 0, dl =>
                        {
                            NameWrap.Put(dl, label.Name);
                            NameWrap.Put(dl, Administrator);
                            NameWrap.Put(dl, ciderName.ToUnsecureString());
                            IntWrap.Put(dl, labelFlags);
                            IntWrap.Put(dl, labelReserved);
                            PathWrap.Put(dl, LabelPath);
                            TextWrap.Put(dl, LabelText);
                        });
                    }
                }
                else // up level
                {
                    // The field order here matches the down-level branch apart from the password
                    // encoding.
                    dLink.CallOutParms(MsgID.LabelDatabase, 0, dl =>
                    {
                        NameWrap.Put(dl, label.Name);
                        NameWrap.Put(dl, Administrator);
                        new PasswordWrap(creds.Password, creds.PasswordType).Write(dl);
                        IntWrap.Put(dl, labelFlags);
                        IntWrap.Put(dl, labelReserved);
                        PathWrap.Put(dl, LabelPath);
                        TextWrap.Put(dl, LabelText);
                    });
                }
                #endregion
                // Defaults to true so that bExists is still set when the peer cannot report it.
                var exists = true;
                // Peers at v646 or later send back a byte that says whether the label already
                // existed. Older peers send nothing, and the result is then assumed to be true.
                if (dLink.PeerVersion >= ProtoLevel.Version_4_0_v646)
                    exists = (dLink.GetByte() != 0);
                // bExists is set only after a successful call. If an exception is thrown, the
                // caller's value is left as it was.
                bExists = exists;
            }
            catch (Exception contextError) when (security?.GetContextError(contextError) is dgException ce)
            {
                throw ce;
            }
            catch (Exception e) when (!(e is dgException))
            {
                throw new dgException(dgErrorNumber.dgEEXCEPTION, e);
            }
            finally
            {
                dLink.Dispose();
            }
        }
        /// <summary>
        /// Unlabel a database. Used as part of the process to 'refresh' from the design file system to the host. This process
        /// removes the design labels and re-adds them to the newly uploaded project files.
        /// </summary>
        /// <param name="source">Data source and user credentials used to perform unlabeling.</param>
        public static void UnlabelDatabase
            (SourceProfile source)
        {
            #region model checking
            if (source == null) throw new dgException(dgErrorNumber.dgEINVARG);
            source.Credential.ThrowIfNotUserPassword(out var creds);
            var Administrator = creds.User;
            var Server = source.Server;
            // The label to remove is taken from source.Label, which must not be empty.
            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(source.Label) || string.IsNullOrEmpty(Administrator))
                throw new dgException(dgErrorNumber.dgEINVARG);
            #endregion
            ClientDataLink dLink = new ClientDataLink
                (System.Text.Encoding.Default, null, source.SslOptions,
                source.SslCertificateName, System.Threading.CancellationToken.None);
            ClientSecurity security = null;
            try
            {
                dLink.Initialize(Server, source.Port, dgPalType.Atlas);
                if (creds.IsStarDomainCredential())
                {
                    security = ClientSecurity.NewClientSecurity(dLink, source.Server,
                        source.ServicePrincipalName);
                    security.InitContext();
                }
                var LabelName = source.Label;
                if ((dLink.PeerVersion < ProtoLevel.Version_4_0_v647) || // if this system is down-level or
                    (DataLink.DataLink.CurrentVersion < ProtoLevel.Version_4_0_v647)) // if this system is down-level
                {
                    PasswordWrap.GetCider(creds.Password, out var ciderName);
                    using (ciderName)
                    {
                        // In the older format, the password value may be at most 32 characters.
                        if (ciderName.Length > 32) throw new dgException(dgErrorNumber.dgEsINVALIDPASSWORDLEN);
                        // Unlabel sends only the label name, the user and the password.
                        dLink.CallOutParms(MsgID.UnlabelDatabase, dl =>
                        {
                            CYRIVO.DataGate.DataLink.NameWrap.Put(dl, LabelName);
                            NameWrap.Put(dl, Administrator);
                            NameWrap.Put(dl, ciderName.ToUnsecureString());
                        });
                    }
                }
                else
                    dLink.CallOutParms(MsgID.UnlabelDatabase, dl =>
                    {
                        CYRIVO.DataGate.DataLink.NameWrap.Put(dl, LabelName);
                        NameWrap.Put(dl, Administrator);
                        new PasswordWrap(creds.Password, creds.PasswordType).Write(dl);
                    });
            }
            catch (Exception contextError) when (security?.GetContextError(contextError) is dgException ce)
            {
                throw ce;
            }
            catch (Exception e) when (!(e is dgException))
            {
                throw new dgException(dgErrorNumber.dgEEXCEPTION, e);
            }
            finally
            {
                dLink.Dispose();
            }
        }

        /// <summary>
        /// Removes a database. 
        /// </summary>
        /// <param name="sp">Source profile that include remote server and credentials info.</param>
        public static void RemoveDatabase(SourceProfile sp)
        {
            if (sp == null) throw new dgException(dgErrorNumber.dgEINVARG);
            sp.Credential.ThrowIfNotUserPassword(out var creds);
            var Server = sp.Server;
            var Administrator = creds.User;
            var LabelName = sp.Label;
            // Server, user and label name must all be present before a connection is opened.
            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Administrator) || string.IsNullOrEmpty(LabelName))
                throw new dgException(dgErrorNumber.dgEINVARG);

            ClientDataLink dLink = new ClientDataLink
                (System.Text.Encoding.Default, null, sp.SslOptions,
                sp.SslCertificateName, System.Threading.CancellationToken.None);
            ClientSecurity security = null;
            try
            {
                dLink.Initialize(Server, sp.Port, dgPalType.Atlas);
                if (creds.IsStarDomainCredential())
                {
                    security = ClientSecurity.NewClientSecurity(dLink, sp.Server,
                        sp.ServicePrincipalName);
                    security.InitContext();
                }
                #region Down Level Suopport
                if ((dLink.PeerVersion < ProtoLevel.Version_4_0_v647) || // if this system is down-level or
                    (DataLink.DataLink.CurrentVersion < ProtoLevel.Version_4_0_v647)) // if this system is down-level
                {
                    PasswordWrap.GetCider(creds.Password, out var ciderName);
                    using (ciderName)
                    {
                        // In the older format, the password value may be at most 31 characters.
                        if (ciderName.Length > 31) throw new dgException(dgErrorNumber.dgEsINVALIDPASSWORDLEN);
                        // Remove sends the same three fields as unlabel, using a different message
                        // ID.
                        dLink.CallOutParms(MsgID.RemoveDatabase, dl =>
                        {
                            CYRIVO.DataGate.DataLink.NameWrap.Put(dl, LabelName);
                            NameWrap.Put(dl, Administrator);
                            NameWrap.Put(dl, ciderName.ToUnsecureString());
                        });
                    }
                }
                #endregion
                else // up level
                    dLink.CallOutParms(MsgID.RemoveDatabase, dl =>
                    {
                        CYRIVO.DataGate.DataLink.NameWrap.Put(dl, LabelName);
                        NameWrap.Put(dl, Administrator);
                        new PasswordWrap(creds.Password, creds.PasswordType).Write(dl);
                    });
            }
            catch (Exception contextError) when (security?.GetContextError(contextError) is dgException ce)
            {
                throw ce;
            }
            catch (Exception e) when (!(e is dgException))
            {
                throw new dgException(dgErrorNumber.dgEEXCEPTION, e);
            }
            finally
            {
                dLink.Dispose();
            }
        }

        /// <summary>
        /// Dynaimc factory for ILabel interface objects
        /// </summary>
        /// <returns></returns>
        public static ILabel CreateLabelObject()
        {
            // The only concrete label type used here, so GetServerFlags and IsEmpty can work on
            // any label this class creates.
            return new DgLabel();
        }

        /// <summary>
        /// Reads one label record from the reply stream. The read order is name, flags, reserve,
        /// path and remarks, and it must match the order the server writes in.
        /// </summary>
        static ILabel GetNextLabel(ClientDataLink dLink)
        {
            var labelName = new NameWrap("");        // label name
            var remarksText = new TextWrap("");      // remarks text
            var path = new PathWrap("");             // root path
            var labelFlags = new IntWrap();           // label flags
            var reserved = new IntWrap();            // reserved field

            labelName.Read(dLink);
            labelFlags.Read(dLink);
            // The reserve value is read only to move past it in the stream and is then thrown
            // away.
            reserved.Read(dLink);
            path.Read(dLink);
            remarksText.Read(dLink);
            // The flags from the server go into the constructor, while the character buffers are
            // copied into new strings.
            var label = new DgLabel(
                labelFlags.Value // copy from server
            )
            // next move from temporary variables to the label itself
            {
                Name = new string(labelName.Value),
                RootPath = new string(path.Value),
                Text = new string(remarksText.Value)
            };
            return label;
        }
    }

}
