/*
 * Writes a boot sector to a drive on a background thread by running bootsect.exe from the
 * program's folder. SetActiveDrive must succeed first to set DestinationDrive, and DoWork returns
 * at once while it is null. DoWork reports InstallBootloader at 0 and then Ready or
 * BootloaderError at 100, and Status keeps the last value reported. A failure sets Result to
 * false, while success leaves Result unset, which is null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Permissions;

using Norrano.Dism.Utilities;
using Norrano.SystemManagement;

namespace WindowsImageTool.Works
{
	internal class InstallBootloaderBackgroundWorker : BackgroundWorker
	{
		#region - Constructor -
		public InstallBootloaderBackgroundWorker()
		{
			this.DestinationDrive = null;
			this.Status = DriveStatus.NoDevices;

			this.WorkerSupportsCancellation = true;
			this.WorkerReportsProgress = true;

			this.DoWork += new DoWorkEventHandler(this.InstallBootloaderBackgroundWorker_DoWork);
		}
		#endregion

		#region - Property -
		public DriveInfo DestinationDrive
		{
			get;
			set;
		}

		public DriveStatus Status
		{
			get;
			set;
		}
		#endregion

		#region - Methods -
		/// <summary>
		/// A blank path gives NoDevices, and a missing folder or a lookup exception gives
		/// IncompatibleDevice. The finally block makes Status equal the returned value in every
		/// case. A failed call leaves any DestinationDrive from an earlier call in place.
		/// </summary>
		public DriveStatus SetActiveDrive(string destinationRootPath)
		{
			DriveStatus dsResult = DriveStatus.NoDevices;

			try
			{
				if (string.IsNullOrEmpty(destinationRootPath) ||
					string.IsNullOrWhiteSpace(destinationRootPath))
				{
					dsResult = DriveStatus.NoDevices;
					return dsResult;
				}

				if (Directory.Exists(destinationRootPath) == false)
				{
					dsResult = DriveStatus.IncompatibleDevice;
					return dsResult;
				}

				this.DestinationDrive = DiskAid.GetDriveInfo(destinationRootPath);
				dsResult = DriveStatus.Ready;
			}
			catch
			{
				dsResult = DriveStatus.IncompatibleDevice;
			}
			finally
			{
				this.Status = dsResult;
			}

			return dsResult;
		}
		#endregion

		#region - Woker Thread -
		private void InstallBootloaderBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			bool bException = false;

			if ((sender is BackgroundWorker) == false) return;
			if (this.DestinationDrive == null) return;

			try
			{
				this.UpdateStatus(0, DriveStatus.InstallBootloader);

				// DriveInfo.Name is the root such as "E:\", which InstallBootloader cuts down to
				// the drive letter and colon.
				this.InstallBootloader(this.DestinationDrive.Name);

				this.UpdateStatus(100, DriveStatus.Ready);
			}
			catch (Exception ex)
			{
				// The exception is written to the console and turned into BootloaderError rather
				// than rethrown, so the completed event carries no Error and only Result and
				// Status show the failure.
				Console.WriteLine(ex);
				this.UpdateStatus(100, DriveStatus.BootloaderError);
				bException = true;
			}

			if (bException)
			{
				e.Result = false;
				return;
			}
		}

		private void InstallBootloaderBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
		}

		private void InstallBootloaderBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{

		}

		private void UpdateStatus(int percentProgress, DriveStatus currentStatus)
		{
			this.ReportProgress(percentProgress, currentStatus);
			this.Status = currentStatus;
		}
		#endregion

	#region - Privates -
		// CITE: https://msdn.microsoft.com/en-us/library/system.security.permissions.securitypermissionflag%28v=vs.110%29.aspx#UnmanagedCode
		//	NOTE	For fully-trusted code that does not otherwise require unmanaged code permission, this flag disables the suppression of stack walks for unmanaged code. This means that all callers must have unmanaged code permission.
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		private void InstallBootloader(string destinationRootPath)
		{
			// bootsect.exe is looked for beside the executing assembly, not in the current
			// directory.
			FileInfo bootsectExe = new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "bootsect.exe"));
			// A missing bootsect.exe fails the job, as nothing can be written to the drive.
			if (!bootsectExe.Exists)
			{
				// A missing tool is reported as FileNotFoundException with the full expected path,
				// which DoWork then maps to BootloaderError.
				throw new FileNotFoundException(@"Bootloader tool not found.", bootsectExe.FullName);
			}

			//	Configure the process using the StartInfo properties.
			ProcessStartInfo startInfo = new ProcessStartInfo(bootsectExe.Name, String.Format(CultureInfo.InvariantCulture, @"/nt60 {0} /force /mbr", destinationRootPath.Substring(0, 2)))
											{
												UseShellExecute = false,
												CreateNoWindow = true,
												WindowStyle = ProcessWindowStyle.Hidden,
												WorkingDirectory = bootsectExe.Directory.FullName
											};
			if (Environment.OSVersion.Version.Major >= 6)
				startInfo.Verb = "runas";

			int exitCode;

			try
			{
				using (Process process = new Process())
				{
					process.StartInfo = startInfo;
					process.Start();
					process.WaitForExit();
					exitCode = process.ExitCode;
				}
			}
			catch (Exception ex)
			{
				// Any failure to start or wait for the process is wrapped with the original as the
				// inner exception.
				throw new InvalidOperationException(@"Bootloader process could not be run.", ex);
			}

			if (exitCode != 0)
			{
				// A nonzero exit code becomes an exception carrying that code, so success means
				// bootsect.exe returned 0.
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, @"Bootloader could not be installed.  Return code {0}.", exitCode));
			}
		}
	#endregion
	}
}
