/*
 * Asks the server, over a new client data link, to run a catalog repair with the given options for
 * the profile's label, using the profile's user and password. The request layout depends on the
 * peer's protocol level. When an observer is given, the server is asked for feedback, and each
 * status message is read back and passed to the observer until the channel ends. Profiles on the
 * SQL client platform return without contacting a server.
 */
using System;

using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Providers;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static class RepairCatalog
    {
        /// <summary>
        /// Repairs missing ALIAS operating system entries for Query and Inquiry servers.
        /// </summary>
        /// <param name="sourceProfile">The connection profile. This information can be easily stored and retrieved on demand.</param>
        /// <param name="repairOptions">The actions you would like done during a call to this method.</param>
        /// <param name="observer">A delegate to handle status update messages as the process executes.</param>
        public static void Repair(SourceProfile sourceProfile, RepairOptions repairOptions, AdgObserver observer)
        {
            if (sourceProfile == null)
                throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentNullException("sourceProfile"));

            if (sourceProfile.IsSqlClientPlatform)
                return;

            using (var link = new ClientDataLink())
            {
                // SQL-platform profiles connect with the SqlOleDb link type and all others with Atlas.
                link.Initialize(sourceProfile.Server, sourceProfile.Port, sourceProfile.IsSqlPlatform ? dgPalType.SqlOleDb : dgPalType.Atlas);

                UserPasswordCredential creds;
                // Any credential other than user and password throws here, and creds is set by
                // this call.
                sourceProfile.Credential.ThrowIfNotUserPassword(out creds);
                // A star-domain credential needs a security context on the link before the repair
                // message is sent.
                if (creds.IsStarDomainCredential())
                {
                    // initialize security context
                    ClientSecurity.NewClientSecurity(link, sourceProfile.Server, sourceProfile.ServicePrincipalName).InitContext();
                }

                var sendFeedback = observer != null;
                var peerVersion = link.PeerVersion;
                // Servers below CS_RIGEL_RC1 are rejected. Between that level and CS_ORION_L2A1
                // the older request layout is used.
                if (peerVersion < ProtoLevel.CS_RIGEL_RC1)
                    throw new  dgException(dgErrorNumber.dgEOLDSERVER);
                if (peerVersion < ProtoLevel.CS_ORION_L2A1)
                {
                    // The older layout rejects passwords longer than 31 characters before anything
                    // is sent.
                    if (creds.Password != null && creds.Password.Length > 31)
                        throw new dgException(dgErrorNumber.dgEsINVALIDPASSWORDLEN);

                    link.CallOutParms(MsgID.RepairCatalog,
                        dl =>
                        {
                            NameWrap.Put(dl, sourceProfile.Label);
                            // The older layout sends the user as text, while the newer one sends
                            // it as a name. Both write the label, user, password, options and
                            // feedback flag in that order.
                            TextWrap.Put(dl, creds.User);
                            var pw = new PasswordWrap(creds.Password, creds.PasswordType);
                            pw.Write(dl);
                            IntWrap.Put(dl, (int)repairOptions);
                            // A value of 1 asks the server to stream status messages, which the
                            // loop below reads.
                            IntWrap.Put(dl, sendFeedback ? 1 : 0);
                        });
                }
                else
                {
                    link.CallOutParms(MsgID.RepairCatalog,
                        dl =>
                        {
                            NameWrap.Put(dl, sourceProfile.Label);
                            NameWrap.Put(dl, creds.User);
                            var pw = new PasswordWrap(creds.Password, creds.PasswordType);
                            pw.Write(dl);
                            IntWrap.Put(dl, (int)repairOptions);
                            IntWrap.Put(dl, sendFeedback ? 1 : 0);
                        });
                }

                if (sendFeedback)
                {
                    while (!link.Channel.EOS)
                    {
                        // Each message is a length from GetLong followed by that many characters,
                        // so a zero length yields an empty string.
                        var chars = new char[link.GetLong()];
                        link.GetChars(chars, 0, chars.Length);
                        observer(new string(chars, 0, chars.Length));
                    }
                }
            }
        }
    }
}
