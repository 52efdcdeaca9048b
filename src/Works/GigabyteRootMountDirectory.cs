/*
 * Supplies this tool's working folders under the common application data folder, plus a lazily
 * created shared instance whose two mount paths carry one timestamp. Get creates the root and
 * project folders on every call. The subfolder and timestamp variants only build paths on top of
 * Get and do not create the subfolder. Delete removes a mount folder only when it is empty.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WindowsImageTool.Works
{
	internal class GigabyteRootMountDirectory
	{
		#region - Fields -
		private static GigabyteRootMountDirectory m_instance;
		private string STR_ROOT_DIRECTORY_NAME = "CONTOSO";
		private string STR_ROOT_PROJECT_DIRECTORY_NAME = "WindowsImageTool";
		#endregion

		#region - Constructor -
		public GigabyteRootMountDirectory()
		{
			DateTime currentDateTime = DateTime.Now;

			// Both names use one DateTime, so the pair shares a stamp, as in BW-yyyyMMddHHmmss and
			// IW-yyyyMMddHHmmss. Building them goes through Get, which creates the root and
			// project folders as a side effect.
			this.MountPath4BootWim = this.GetTimestamped(@"BW", currentDateTime);
			this.MountPath4InstallWim = this.GetTimestamped(@"IW", currentDateTime);
		}
		#endregion

		#region - Properties -
		public static GigabyteRootMountDirectory Instance
		{
			get
			{
				// The instance is built on first access and then reused, so the mount paths stay
				// fixed for the life of the process unless they are set directly.
				return (m_instance == null) ? m_instance = new GigabyteRootMountDirectory() : m_instance;
			}
		}

		public string MountPath4BootWim
		{
			get;
			set;
		}

		public string MountPath4InstallWim
		{
			get;
			set;
		}
		#endregion

		#region - Methods -
		public string Get()
		{
			string sRootPath = string.Empty;
			string sProjectPath = string.Empty;

			sRootPath = Path.Combine(
										Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
										STR_ROOT_DIRECTORY_NAME);
			if (Directory.Exists(sRootPath) == false) Directory.CreateDirectory(sRootPath);

			sProjectPath = Path.Combine(sRootPath, STR_ROOT_PROJECT_DIRECTORY_NAME);
			if (Directory.Exists(sProjectPath) == false) Directory.CreateDirectory(sProjectPath);

			return sProjectPath;
		}

		/// <summary>
		/// A blank name returns the project folder itself.
		/// </summary>
		public string Get(string subdirectoryName)
		{
			string sRootPath = string.Empty;

			sRootPath = this.Get();
			if (string.IsNullOrEmpty(subdirectoryName) ||
				string.IsNullOrWhiteSpace(subdirectoryName))
				return sRootPath;

			return Path.Combine(sRootPath, subdirectoryName);
		}

		public string GetTimestamped(string prefixText, DateTime currentDateTime)
		{
			// A fixed culture with an all-digit pattern gives the same folder name whatever the
			// user's regional settings are.
			CultureInfo culture = new CultureInfo("en-US");
			string sTargetDirectory = string.Format(@"{0}-{1}", prefixText, currentDateTime.ToString("yyyyMMddHHmmss", culture));

			return this.Get(sTargetDirectory);
		}

		/// <summary>
		/// Returns true for a blank or missing path and after deleting an empty folder. It returns
		/// false when the folder holds any file or subfolder, or when deletion throws. The delete
		/// is not recursive, so contents are never removed here.
		/// </summary>
		public bool Delete(string targetMountPath)
		{
			bool bResult = false;
			DirectoryInfo dMountPath = null;

			if (string.IsNullOrEmpty(targetMountPath) ||
				string.IsNullOrWhiteSpace(targetMountPath))
			{
				bResult = true;
				return bResult;
			}

			try
			{
				dMountPath = new DirectoryInfo(targetMountPath);
				if (dMountPath.Exists == false)
				{
					bResult = true;
					return bResult;
				}

				if (dMountPath.GetFiles().Count() > 0) return bResult;
				if (dMountPath.GetDirectories().Count() > 0) return bResult;

				dMountPath.Delete();
				bResult = true;
			}
			catch
			{
				bResult = false;
			}

			return bResult;
		}
		#endregion
	}
}
