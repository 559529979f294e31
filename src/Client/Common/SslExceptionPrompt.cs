/*
 * Modal form that asks the user whether to go on with an SSL connection whose server certificate
 * failed validation. The caller puts the description of the failures into it with SetContent and
 * the certificate with SetCertificate, then shows it: OK (Proceed) accepts the certificate, Cancel
 * or closing the window refuses it. The layout is built in code; the texts come from MiscMessages.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Client.Common
{
	/// <summary>
	/// A dialog to let the end-user accept or refuse a server certificate that has SSL errors.
	/// </summary>
	internal sealed class SslExceptionPrompt : Form
	{
		private readonly Label m_banner;
		private readonly Panel m_contentPanel;
		private readonly TextBox m_certificateTextBox;
		private readonly FlowLayoutPanel m_buttonPanel;
		private readonly Button m_proceedButton;
		private readonly Button m_cancelButton;

		/// <summary>
		/// Default constructor
		/// </summary>
		public SslExceptionPrompt()
		{
			m_contentPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(8) };

			// Stays hidden until SetCertificate is given a certificate.
			m_certificateTextBox = new TextBox
			{
				Dock = DockStyle.Bottom,
				Multiline = true,
				ReadOnly = true,
				ScrollBars = ScrollBars.Vertical,
				Height = 120,
				Visible = false
			};

			m_proceedButton = new Button { Text = MiscMessages.SslExc_Dialog_Proceed, DialogResult = DialogResult.OK, AutoSize = true };
			m_cancelButton = new Button { Text = MiscMessages.SslExc_Dialog_Cancel, DialogResult = DialogResult.Cancel, AutoSize = true };
			m_buttonPanel = new FlowLayoutPanel
			{
				Dock = DockStyle.Bottom,
				FlowDirection = FlowDirection.RightToLeft,
				AutoSize = true,
				Padding = new Padding(8)
			};
			m_buttonPanel.Controls.Add(m_cancelButton);
			m_buttonPanel.Controls.Add(m_proceedButton);

			m_banner = new Label
			{
				Dock = DockStyle.Top,
				AutoSize = false,
				Height = 48,
				Padding = new Padding(8),
				Text = MiscMessages.SslExc_Dialog_Banner
			};

			SuspendLayout();
			// Docking runs from the last added control to the first, so the filling content panel
			// is added first and takes what the banner, certificate and buttons leave.
			Controls.Add(m_contentPanel);
			Controls.Add(m_certificateTextBox);
			Controls.Add(m_buttonPanel);
			Controls.Add(m_banner);
			Text = MiscMessages.SslExc_Dialog_Title;
			ClientSize = new Size(560, 420);
			MinimizeBox = false;
			MaximizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			AcceptButton = m_proceedButton;
			CancelButton = m_cancelButton;
			ResumeLayout(false);
		}

		/// <summary>
		/// Shows the given control, which describes the certificate errors, in the scrollable middle
		/// of the dialog.
		/// </summary>
		public void SetContent(Control content)
		{
			m_contentPanel.Controls.Clear();
			if (content == null) return;
			content.Location = new Point(m_contentPanel.Padding.Left, m_contentPanel.Padding.Top);
			m_contentPanel.Controls.Add(content);
		}

		/// <summary>
		/// Shows the subject, issuer, validity and thumbprint of the server certificate; a null
		/// certificate hides the certificate box.
		/// </summary>
		public void SetCertificate(X509Certificate2 cert)
		{
			m_certificateTextBox.Text = cert?.ToString(false) ?? String.Empty;
			m_certificateTextBox.Visible = cert != null;
		}
	}
}
