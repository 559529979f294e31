/*
 * Facts about the running process for trace headers, client identification and salts. Id is
 * cached and reads 0 when the process id can't be had; ProcessName never throws;
 * GetAuthoritativeProcessName returns the main module's file name and lets its errors through.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace CYRIVO.DataGate.Common.Util
{
	internal static class CurrentProcess
	{
		private static int? s_id;
		private static string s_name;

		/// <summary>
		/// The process id, or 0 when it can't be read.
		/// </summary>
		public static int Id
		{
			get
			{
				if (!s_id.HasValue)
				{
					try
					{
						using (Process p = Process.GetCurrentProcess())
							s_id = p.Id;
					}
					catch (Exception e) when (e is SecurityException || e is InvalidOperationException || e is NotSupportedException || e is Win32Exception)
					{
						s_id = 0;
					}
				}
				return s_id.Value;
			}
		}

		/// <summary>
		/// The process name, or the application domain's name when it can't be read.
		/// </summary>
		public static string ProcessName
		{
			get
			{
				if (s_name == null)
				{
					try
					{
						using (Process p = Process.GetCurrentProcess())
							s_name = p.ProcessName;
					}
					catch (Exception e) when (e is SecurityException || e is InvalidOperationException || e is NotSupportedException || e is Win32Exception)
					{
						s_name = AppDomain.CurrentDomain.FriendlyName;
					}
				}
				return s_name;
			}
		}

		/// <summary>
		/// The file name of the process's main module.
		/// </summary>
		/// <exception cref="SecurityException"/>
		/// <exception cref="NotSupportedException"/>
		/// <exception cref="InvalidOperationException"/>
		public static string GetAuthoritativeProcessName()
		{
			using (Process p = Process.GetCurrentProcess())
			{
				ProcessModule main = p.MainModule;
				if (main == null)
					throw new InvalidOperationException();
				return Path.GetFileName(main.FileName);
			}
		}

		public static bool TryGetAuthoritativeProcessName(out string name)
		{
			try
			{
				name = GetAuthoritativeProcessName();
				return true;
			}
			catch (Exception e) when (e is SecurityException || e is InvalidOperationException || e is NotSupportedException || e is Win32Exception)
			{
				name = null;
				return false;
			}
		}
	}
}
