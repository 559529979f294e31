/*
 * Shows a modal sign-on form that takes a user name in a plain text box and a password in a
 * SecureStringTextBox, with layout and texts loaded from localized resources. CreateAndShow blocks
 * until OK or Cancel closes the form and returns the still-live instance, so the caller reads User
 * and Password and then disposes it. Alt+U and Alt+P move focus between the two boxes.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Security;
using System.Windows.Forms;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Client.Common
{
	/// <summary>
	/// A dialog to let the end-user specify LogOn credentials using IDataGateSecureLogOn.
	/// 
	/// In a StarPromptDlg, user name is an *EN formatted string and password is a Secure String
	/// </summary>
	internal class StarPromptDlg : Form
	{
		private System.Windows.Forms.Label m_logOnLabel;
		private System.Windows.Forms.Label m_label2;
		private System.Windows.Forms.Label m_label3;
		private System.Windows.Forms.Button m_button1;
		private System.Windows.Forms.Button m_button2;
		private System.Windows.Forms.TextBox m_userTextBox;
		private SecureStringTextBox m_passwordTextBox;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private readonly System.ComponentModel.Container m_components = null;

		/// <summary>
		/// Default constructor
		/// </summary>
		public StarPromptDlg()
		{
			// Builds every control and wires the KeyUp handler, so the label and text boxes exist
			// before LogOnPrompt, User or Password are touched.
			InitializeComponent();
		}

		/// <summary>
		/// Creates a new instance of StarPromptDlg and then calls ShowDialog().
		/// </summary>
		/// <param name="prompt">
		/// A text description posted above the showing of the user name and 
		/// password dialog. Limited to 64 characters.
		/// </param>
		public static StarPromptDlg CreateAndShow( string prompt )
		{
			// A null prompt becomes an empty string, and it is set before the form is shown, so it
			// is visible as soon as the form opens.
			var pd = new StarPromptDlg 
			{ 
				LogOnPrompt = (prompt ?? String.Empty), 
				Enabled = true
			};
			// ShowDialog returns once button1 (OK, also Enter as AcceptButton) or button2 (Cancel,
			// also Escape) closes the form; the dialog is not disposed here, so the caller checks
			// DialogResult and owns disposal.
			pd.ShowDialog();
			return pd;
		}

		/// <summary>
		/// *EN formatted secure user
		/// </summary>
		public string User
		{
			get { return m_userTextBox.Text; }
		}

		/// <summary>
		/// Secure password.
		/// </summary>
		public SecureString Password
		{
			get
			{
				SecureString password = m_passwordTextBox.SecureTextCopy;
				// Made read-only so the caller cannot change the returned password; each read of
				// the property fetches it from the text box again.
				password.MakeReadOnly();
				return password;
			}
		}

		/// <summary>
		/// The value of the prompt text (a description posted above the showing of the user
		/// name and password texty boxes) that is displayed when the dialog is created.
		/// </summary>
		public string LogOnPrompt
		{
			get { return m_logOnLabel.Text; }
			set { m_logOnLabel.Text = value; }
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(m_components != null)
				{
					m_components.Dispose();
				}

                m_logOnLabel?.Dispose();
                m_logOnLabel = null;

                m_button1?.Dispose();
                m_button1 = null;

                m_button2?.Dispose();
                m_button2 = null;

                m_label2?.Dispose();
                m_label2 = null;

                m_label3?.Dispose();
                m_label3 = null;

                m_userTextBox?.Dispose();
                m_userTextBox = null;

                m_passwordTextBox?.Dispose();
                m_passwordTextBox = null;
            }
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new ComponentResourceManager(typeof(StarPromptDlg));
			CultureInfo culture = CultureInfo.CurrentUICulture;
			this.m_logOnLabel = new System.Windows.Forms.Label();
			this.m_button1 = new System.Windows.Forms.Button();
			this.m_button2 = new System.Windows.Forms.Button();
			this.m_label2 = new System.Windows.Forms.Label();
			this.m_label3 = new System.Windows.Forms.Label();
			this.m_userTextBox = new System.Windows.Forms.TextBox();
			this.m_passwordTextBox = new CYRIVO.DataGate.Client.Common.SecureStringTextBox();
			this.SuspendLayout();
			// 
			// LogOnLabel
			resources.ApplyResources(m_logOnLabel, "LogOnLabel", culture);
			this.m_logOnLabel.Name = "LogOnLabel";
			// 
			// button1
			this.m_button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			resources.ApplyResources(m_button1, "button1", culture);
			this.m_button1.Name = "button1";
			// 
			// button2
			this.m_button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(m_button2, "button2", culture);
			this.m_button2.Name = "button2";
			// 
			// label2
			resources.ApplyResources(m_label2, "label2", culture);
			this.m_label2.Name = "label2";
			// 
			// label3
			resources.ApplyResources(m_label3, "label3", culture);
			this.m_label3.Name = "label3";
			// 
			// UserTextBox
			resources.ApplyResources(m_userTextBox, "UserTextBox", culture);
			this.m_userTextBox.Name = "UserTextBox";
			// 
			// PasswordTextBox
			resources.ApplyResources(m_passwordTextBox, "PasswordTextBox", culture);
			this.m_passwordTextBox.Name = "PasswordTextBox";
			// 
			// StarPromptDlg
			this.AcceptButton = m_button1;
			this.CancelButton = m_button2;
			resources.ApplyResources(this, "$this", culture);
			this.Controls.Add(this.m_passwordTextBox);
			this.Controls.Add(this.m_userTextBox);
			this.Controls.Add(this.m_label3);
			this.Controls.Add(this.m_label2);
			this.Controls.Add(this.m_button2);
			this.Controls.Add(this.m_button1);
			this.Controls.Add(this.m_logOnLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "StarPromptDlg";
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.StarPromptDlg_KeyUp);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		// If user typed ALT u, try to set focus on the user text box.
		// if user typed ALT P, try to set focus on the password text box
		private void StarPromptDlg_KeyUp(object sender, KeyEventArgs e)
		{
			// KeyPreview lets the form see keys before the focused box; Modifiers must equal Alt
			// alone, so Ctrl+Alt+U does not match.
			if( e.Modifiers == Keys.Alt && e.KeyCode == Keys.U )
			{
				m_userTextBox.Focus();
				e.Handled = true;
			}
			else
				if( e.Modifiers == Keys.Alt && e.KeyCode == Keys.P )
				{
					m_passwordTextBox.Focus();
					e.Handled = true;
				}
		}
	}
}
