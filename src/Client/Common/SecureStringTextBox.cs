/*
 * Password entry control that shows only mask characters in the inner TextBox and keeps the real
 * text in m_secureString. Key and paste events are intercepted and applied to m_secureString at
 * the inner box's caret. ResetDisplay then rebuilds the mask string and restores the caret, so
 * each SecureString index matches a display position. Every change raises SecureTextChanged and
 * TextChanged.
 */
using System;

using System.Security;

using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CYRIVO.DataGate.Client.Common
{
	/// <summary>
	/// Password entry control that keeps the entered text in a SecureString.
	/// </summary>
	public class SecureStringTextBox : UserControl
	{
		///<summary>Black dot is an approximation of a password mask</summary>
		public const char DefaultPasswordChar = '\u25CF';

		class ClipboardEventArgs : EventArgs {
			public ClipboardEventArgs(string clipped) {
				ClipboardText = clipped;
			}
			public string ClipboardText { get; }
		}
		class PasswordTextBox : TextBox
		{
			private const int WM_PASTE = 0x0302;

			public PasswordTextBox()
				: base()
			{
				PasswordChar = DefaultPasswordChar;
			}

			public event EventHandler<ClipboardEventArgs> Pasted;

			/// <summary>
			/// IME is disabled, so input reaches the control only as ordinary key events.
			/// </summary>
			protected override bool CanEnableIme
			{
				get
				{
					return false;
				}
			}
			protected override ImeMode DefaultImeMode
			{
				get
				{
					return ImeMode.Disable;
				}
			}
			protected override void WndProc(ref Message m)
			{
				// Paste messages are swallowed here, so the base TextBox never receives clipboard
				// text; any Pasted handler gets it instead.
				if (m.Msg == WM_PASTE)
				{
					if (null != Pasted) {
						var eventargs = new ClipboardEventArgs(Clipboard.GetText());
						Pasted(this, eventargs);
					}
					return; // To ignore message
				}
				base.WndProc(ref m);
			}

			protected override void OnGotFocus(EventArgs e)
			{
				base.OnGotFocus(e);
				// Selecting everything on focus makes the next keystroke replace the whole entry.
				this.SelectAll();
			}

			protected override void OnTextChanged(EventArgs e)
			{
				base.OnTextChanged(e);
			}
		}


		private SecureString m_secureString;
		private IContainer components;
		private PasswordTextBox VisualTextBox;

		public SecureStringTextBox()
		{
			m_secureString = new SecureString();
			InitializeComponent();
			VisualTextBox.Pasted += VisualTextBox_Pasted;
		}
		private void VisualTextBox_Pasted(object sender, ClipboardEventArgs args) {
			// When called off the control's thread, the method re-runs itself through Invoke so
			// that edits happen on the UI thread.
			if (VisualTextBox.InvokeRequired) {
				VisualTextBox.Invoke(new MethodInvoker(() => {
					VisualTextBox_Pasted(sender, args);
				}));
				return;
			}
			ProcessClearText(args?.ClipboardText);
		}

		private void ProcessClearText(string external) { 
			if (!string.IsNullOrEmpty(external)) {
				foreach (var c in external)
					ProcessPasswdCharacter(c);
			}
		}

		public event EventHandler SecureTextChanged;
		protected virtual void OnSecureTextChanged(EventArgs e)
		{
			SecureTextChanged?.Invoke(this, e);
			OnTextChanged(e);
		}

		/// <summary>
		/// Returns a read-only copy owned by the caller, so outside code cannot alter the stored
		/// string.
		/// </summary>
		public SecureString SecureTextCopy
		{
			get
			{
				var retVal = m_secureString.Copy();
				retVal.MakeReadOnly();
				return retVal;
			}
			set
			{
				if (value == null) throw new ArgumentNullException(nameof(SecureTextCopy));
				// The using block captures the old instance, so that instance is disposed after
				// the block while the newly assigned copy survives. The caret ends after the last
				// character.
				using (m_secureString) {
					m_secureString = value.Copy();
					SelectAll();
					ResetDisplay(m_secureString.Length);
					OnSecureTextChanged(EventArgs.Empty);
				}
			}
		}

		public char PasswordChar
		{
			get { return VisualTextBox.PasswordChar; }
			set { VisualTextBox.PasswordChar = value; }
		}

		public override string Text {
			get { return VisualTextBox.Text; }
			// Text only ever returns mask characters, and setting it is ignored.
			set { /* do nothing */ }
		}

		protected override ImeMode DefaultImeMode {
			get { return ImeMode.Disable; }
		}
		protected override bool CanEnableIme {
			get { return false; }
		}



		public void SelectAll()
		{
			VisualTextBox.SelectAll();
		}

		private void VisualTextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Control characters such as backspace are handled in KeyDown. Marking every press as
			// handled stops the inner TextBox from inserting the real character.
			if (!char.IsControl(e.KeyChar))
				ProcessPasswdCharacter(e.KeyChar);
			e.Handled = true;
		}

		/// <summary>
		/// Replaces any selection, inserts at the caret, and then puts the caret after the new
		/// character. Example: with 6 chars and a selection starting at 2 of length 3, 3 chars
		/// remain, the new one goes in at index 2, and the caret ends at 3.
		/// </summary>
		private void ProcessPasswdCharacter(char character)
		{
			if (VisualTextBox.SelectionLength > 0)
				RemoveSelected();
			m_secureString.InsertAt(VisualTextBox.SelectionStart, character);
			OnSecureTextChanged(EventArgs.Empty);
			ResetDisplay(VisualTextBox.SelectionStart + 1);
		}

		private void RemoveSelected()
		{
			// Removing at the same index deletes consecutive characters because each removal
			// shifts the rest left. The display is not touched during the loop, so SelectionLength
			// stays fixed.
			for (int i = 0; i < VisualTextBox.SelectionLength; i++)
				m_secureString.RemoveAt(VisualTextBox.SelectionStart);
			OnSecureTextChanged(EventArgs.Empty);
		}

		private void ResetDisplay(int position)
		{
			VisualTextBox.Text = new string(PasswordChar, m_secureString.Length);
			VisualTextBox.SelectionStart = position;
		}

		private void ProcessBackspace()
		{
			if (VisualTextBox.SelectionLength > 0) {
				RemoveSelected();
				ResetDisplay(VisualTextBox.SelectionStart);
			} else {
				if (VisualTextBox.SelectionStart > 0) {
					m_secureString.RemoveAt(VisualTextBox.SelectionStart - 1);
					OnSecureTextChanged(EventArgs.Empty);
					ResetDisplay(VisualTextBox.SelectionStart - 1);
				}
			}
		}

		private void VisualTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (IsIgnorableKey(e))
				e.Handled = true;
			else if (e.KeyCode == Keys.Delete) {
				ProcessDelete();
				e.Handled = true;
			} else if (e.KeyCode == Keys.Back) {
				ProcessBackspace();
				e.Handled = true;
			} else if (e.KeyData == (Keys.V | Keys.Control)) {
				// Clipboard text is fed in one character at a time, as if it were typed.
				ProcessClearText(Clipboard.GetText());
			} else if (e.KeyData == (Keys.A | Keys.Control))
				SelectAll();
		}

		/// <summary>
		/// Returns true for any key with Ctrl or Alt held, and for Escape or Return, except the
		/// listed Ctrl navigation, Ctrl+V and Ctrl+A combinations. Example: Ctrl+C is ignored, but
		/// Shift+Left is not.
		/// </summary>
		private bool IsIgnorableKey(KeyEventArgs args)
		{
			return (
				args.KeyData != (Keys.Left | Keys.Control) &&							// Ctrl+Left
				args.KeyData != (Keys.Right | Keys.Control) &&							// Ctrl+Right
				args.KeyData != (Keys.Left | Keys.Shift | Keys.Control) &&				// Shift+Ctrl+Left
				args.KeyData != (Keys.Right | Keys.Shift | Keys.Control) &&				// Shift+Ctrl+Right
				args.KeyData != (Keys.V | Keys.Control) &&								// Ctrl+v
				args.KeyData != (Keys.A | Keys.Control) &&								// Ctrl+a
				((args.Modifiers & ~Keys.Shift) != 0 ||
				 args.KeyCode == Keys.Escape ||
				 args.KeyCode == Keys.Return));
		}

		private void ProcessDelete()
		{
			if (VisualTextBox.SelectionLength > 0)
				RemoveSelected();
			else if (VisualTextBox.SelectionStart < VisualTextBox.Text.Length) {
				m_secureString.RemoveAt(VisualTextBox.SelectionStart);
				OnSecureTextChanged(EventArgs.Empty);
			}

			ResetDisplay(VisualTextBox.SelectionStart);
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			// The using block disposes the stored string whatever the disposing flag, while the
			// field is set to null.
			using (m_secureString)
				m_secureString = null;
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.VisualTextBox = new PasswordTextBox();
			this.SuspendLayout();
			// 
			// VisualTextBox
			// 
			this.VisualTextBox.Dock = DockStyle.Fill;
			this.VisualTextBox.Location = new Point(0, 0);
			this.VisualTextBox.Name = "VisualTextBox";
			this.VisualTextBox.Size = new Size(150, 20);
			this.VisualTextBox.TabIndex = 0;
			this.VisualTextBox.KeyDown += new KeyEventHandler(this.VisualTextBox_KeyDown);
			this.VisualTextBox.KeyPress += new KeyPressEventHandler(this.VisualTextBox_KeyPress);
			// 
			// SecureStringTextBox
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.VisualTextBox);
			this.Name = "SecureStringTextBox";
			this.Size = new Size(150, 20);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
