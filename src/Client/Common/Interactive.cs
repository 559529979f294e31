/*
 * Prompts a person for credentials, or for a decision on a failed SSL certificate check, and
 * refuses with dgENOTSECURE when the process is not interactive. The static entry points
 * StarPrompt and SslPromptUser reach the virtual prompts through GetInteractive, which builds a
 * DesktopInteractive, so the WinForms and WPF dialog overrides run rather than the console
 * versions in the base class. The SSL prompt reports its outcome by setting Proceed on the
 * SslCertExceptionHandlerState it is given. The credential prompt returns the name and password
 * through its ref and out parameters.
 */
using CYRIVO.DataGate.Common;
using System;
using System.Collections.Generic;
using System.Security;
using System.Windows.Forms;
using CYRIVO.DataGate.DataLink;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using UtilMessages = CYRIVO.DataGate.Client.Properties.MiscMessages;
using System.Threading;
using System.Globalization;

namespace CYRIVO.DataGate.Client.Common
{
    internal class Interactive
    {
        /// <summary>
        /// Every call builds a new DesktopInteractive, and no instance is kept between prompts.
        /// </summary>
        private static Interactive GetInteractive()
        {
            return new DesktopInteractive();
        }

        protected Interactive()
        {
        }

        /// <summary> Authentication prompt to get user name and password. </summary>
        protected virtual void PromptUser( string prompt, ref string user, out SecureString password )
        {
            // Console version: prints the prompt, then reads the user name as clear text and the
            // password into a SecureString through StarPromptConsole.
            Console.WriteLine( prompt );
            user = StarPromptConsole.GetClearText("User: ");
            password = StarPromptConsole.GetSecure("Password: ");
        }

        protected virtual void PromptSslUser( SslCertExceptionHandlerState dlgData )
        {
            Console.WriteLine( UtilMessages.SslExc_Dialog_Title);
            Console.WriteLine( UtilMessages.SslExc_Dialog_Banner );
            Console.WriteLine( dlgData.Cert.ToString() );
            var i = 1;
            foreach (var inner in dlgData.Exceptions) {
                Console.WriteLine( $"Exception {i++}:" );
                Console.WriteLine( inner.Message );
            }

            // Loops until the answer, upper-cased under the current UI culture, equals the
            // upper-cased proceed or cancel word, so letter case does not matter; any other
            // answer, including an empty line, prints a blank line and asks again.
            while (true)
            {
                var cui = CultureInfo.CurrentUICulture;
                Console.Write( string.Format(cui,UtilMessages.SslExc_PromptFormat
                    , UtilMessages.SslExc_Dialog_Proceed
                    , UtilMessages.SslExc_Dialog_Proceed
                    , UtilMessages.SslExc_Dialog_Cancel
                ) );
                var line = Console.ReadLine();
                var ucLine = line.ToUpper( cui );

                var ucProceed = UtilMessages.SslExc_Dialog_Proceed.ToUpper(cui);
                var ucCancel = UtilMessages.SslExc_Dialog_Cancel.ToUpper(cui);
                if (string.Equals( ucLine, ucProceed, StringComparison.Ordinal ))
                {
                    dlgData.Proceed = true;
                    break;
                }

                if (ucLine == ucCancel)
                {
                    dlgData.Proceed = false;
                    break;
                }
                Console.WriteLine();
            }
        }


        /// <summary> If the user is "*prompt" we'll engage the user in a user/password popup. </summary>
        public static bool StarPrompt( string prompt, ref string user, out SecureString password )
        {
            password = null;
            // Any user name other than "*prompt", in any letter case, leaves user untouched, sets
            // password to null and returns false, so the caller keeps the credentials it already
            // has.
            if (!string.Equals( user, "*prompt", StringComparison.OrdinalIgnoreCase )) return false;
            // A process that is not interactive cannot show a prompt, so the request fails with
            // dgENOTSECURE instead of waiting for input.
            if (!Environment.UserInteractive) throw new dgException( dgErrorNumber.dgENOTSECURE );
            GetInteractive().PromptUser( prompt, ref user, out password );
            return true;
        }

        public static bool SslCertErrorPromptOK( IEnumerable<Exception> exceptions, X509Certificate certificate )
        {
            // The state object carries the exceptions and certificate in and the person's decision
            // out.
            var dlgData = new SslCertExceptionHandlerState( exceptions, certificate );
            return dlgData.PromptOK();
        }

        internal static void SslPromptUser( SslCertExceptionHandlerState dlgData )
        {
            if (dlgData == null) throw new ArgumentNullException( "dlgData" );
            if (!Environment.UserInteractive) throw new dgException( dgErrorNumber.dgENOTSECURE );
            GetInteractive().PromptSslUser( dlgData );
        }
    }

    internal class DesktopInteractive: Interactive
    {
        /// <summary>
        /// Dialog version: Cancel throws dgEmCANCEL, so a normal return means the person confirmed
        /// the dialog.
        /// </summary>
        protected override void PromptUser( string prompt, ref string user, out SecureString password)
        {
            using (var dlg = StarPromptDlg.CreateAndShow(prompt) ) {
                if (dlg.DialogResult == DialogResult.Cancel) throw new dgException(dgErrorNumber.dgEmCANCEL);
                user = dlg.User;
                password = dlg.Password;
            }

            // A null password from the dialog becomes an empty, read-only SecureString, so a
            // StarPrompt call that returns true never hands back a null password from this
            // override.
            if ( password == null ) {
                password = new SecureString();
                password.MakeReadOnly();
            }
        }

        protected override void PromptSslUser(SslCertExceptionHandlerState dlgData) { 
            // WinForms Threads must be STA and they default to MTA.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) {
                // Runs SslPromptUser again on a new STA thread, which reaches this override once
                // more, now on STA. Join blocks the calling thread until the person has answered,
                // so Proceed is already set when this returns.
                var thSafeState = new Thread( new ParameterizedThreadStart( (o) => {
                    SslPromptUser( o as SslCertExceptionHandlerState );
                }) );
                thSafeState.SetApartmentState( ApartmentState.STA );
                thSafeState.Start( dlgData );
                thSafeState.Join();
                return;
            } 

            using (var eh = new ElementHost()) {
                var stack = new StackPanel() {
                    Orientation = System.Windows.Controls.Orientation.Vertical
                };

                // Each exception gets its own WPF ExceptionDescription bound through DataContext,
                // stacked top to bottom, and the ElementHost places the stack inside the WinForms
                // dialog.
                foreach (var exc in dlgData.Exceptions) {
                    var excDesc = new ExceptionDescription() {
                        DataContext = exc
                    };

                    stack.Children.Add(excDesc);
                }

                eh.AutoSize = true;
                eh.Child = stack;
                using (var f = new SslExceptionPrompt()) {
                    f.SetContent(eh);
                    f.SetCertificate(dlgData.Cert as X509Certificate2);
                    var result = f.ShowDialog(null);
                    // Any result other than OK, including closing the dialog, counts as a refusal.
                    dlgData.Proceed = result == DialogResult.OK;
                }
            }
        }
    }
}
