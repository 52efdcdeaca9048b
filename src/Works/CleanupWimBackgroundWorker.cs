/*
 * Cleans up image mounts on a background thread and offers checks on whether this tool's two mount
 * folders are empty and whether any image is still mounted. The constructor takes the default
 * folder paths from the shared GigabyteRootMountDirectory instance, and SetMountDirectory can
 * replace them before the worker is started. The DoWork handler gets an image manager chosen by OS
 * version and calls its Cleanup. It then reads the list of mounted images once, unmounts those in
 * this tool's folders and then every other listed image, and finally empties both folders.
 * Progress is sent through ReportProgress with a DriveStatus as user state, and the Status
 * property keeps the last value sent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

using Norrano.Dism;

using Microsoft.Win32;

namespace WindowsImageTool.Works
{
	internal class CleanupWimBackgroundWorker : BackgroundWorker
	{
		#region - Constructor -
		/// <summary>
		/// Reads the paths from the shared instance, so every worker built without a later
		/// SetMountDirectory call targets the same timestamped BW- and IW- folders that were fixed
		/// when that instance was first created.
		/// </summary>
		public CleanupWimBackgroundWorker()
		{
			this.MountPath4BootWim = GigabyteRootMountDirectory.Instance.MountPath4BootWim;
			this.MountPath4InstallWim = GigabyteRootMountDirectory.Instance.MountPath4InstallWim;

			// Both flags must be true here: BackgroundWorker throws InvalidOperationException from
			// ReportProgress when progress reporting is off, and from CancelAsync when
			// cancellation support is off.
			this.WorkerSupportsCancellation = true;
			this.WorkerReportsProgress = true;

			this.DoWork += new DoWorkEventHandler(CleanupWimBackgroundWorker_DoWork);
			this.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.CleanupWimBackgroundWorker_RunWorkerCompleted);
		}
		#endregion

		#region - Property -
		/// <summary>
		/// Holds the DriveStatus last passed to UpdateStatus. It is written on the worker thread,
		/// so a reader elsewhere sees whichever step was reached last, including a step reached
		/// before a failure.
		/// </summary>
		public DriveStatus Status
		{
			get;
			set;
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

		#region - Method -
		/// <summary>
		/// Both paths must be non-blank before either one is taken. If one is blank the call
		/// changes nothing, so the pair is never half replaced.
		/// </summary>
		public void SetMountDirectory(string mountPath4BootWim, string mountPath4InstallWim)
		{
			if (string.IsNullOrEmpty(mountPath4BootWim) ||
				string.IsNullOrWhiteSpace(mountPath4BootWim))
				return;
			if (string.IsNullOrEmpty(mountPath4InstallWim) ||
				string.IsNullOrWhiteSpace(mountPath4InstallWim))
				return;

			this.MountPath4BootWim = mountPath4BootWim;
			this.MountPath4InstallWim = mountPath4InstallWim;
		}

		/// <summary>
		/// Returns true only when both mount folders are empty or absent and the image manager
		/// reports no mounted image anywhere. It stops at the first folder that still holds
		/// entries. If no manager exists for this OS version, IsAnyMountedWin gives false, so only
		/// the folder checks decide the result.
		/// </summary>
		public bool IsCleanup()
		{
			bool bResult = false;

			bResult = this.IsCleanup(this.MountPath4BootWim);
			if (bResult == false) return bResult;
			bResult = this.IsCleanup(this.MountPath4InstallWim);
			if (bResult == false) return bResult;
			bResult = !this.IsAnyMountedWin();

			return bResult;
		}

		/// <summary>
		/// A blank path or a missing folder counts as clean. Otherwise clean means no files and no
		/// subfolders directly inside, so a folder holding only an empty subfolder returns false.
		/// Exceptions from listing the folder, such as denied access, reach the caller.
		/// </summary>
		public bool IsCleanup(string mountPath)
		{
			bool bResult = true;
			DirectoryInfo dMountPath = null;

			if (string.IsNullOrEmpty(mountPath) ||
				string.IsNullOrWhiteSpace(mountPath))
				return bResult;

			dMountPath = new DirectoryInfo(mountPath);
			if (dMountPath.Exists == false) return bResult;

			bResult = (dMountPath.GetFiles().Count() == 0);
			if (bResult == false) return bResult;

			bResult = (dMountPath.GetDirectories().Count() == 0);

			return bResult;
		}

		/// <summary>
		/// Clean here means the folder is empty and no mounted image names it as its mount
		/// directory. A blank or missing path, no manager for this OS, and any exception all return
		/// true.
		/// </summary>
		public bool IsCleanupWim(string mountPath)
		{
			bool bResult = true;
			ImageManagementBase pImageManager = null;
			List<MountedWimInfo> mountedWimInfos = null;

			if (string.IsNullOrEmpty(mountPath) ||
				string.IsNullOrWhiteSpace(mountPath))
				return bResult;
			if (Directory.Exists(mountPath) == false) return bResult;

			try
			{
				bResult = this.IsCleanup(mountPath);
				if (bResult == false) return bResult;

				this.InitImageManagementObject(ref pImageManager);
				if (pImageManager == null) return bResult;

				mountedWimInfos = new List<MountedWimInfo>();
				pImageManager.GetMountedWimInfo(ref mountedWimInfos);
				if (mountedWimInfos.Count == 0) return bResult;

				foreach (MountedWimInfo mountedWimInfo in mountedWimInfos)
				{
					// Paths must match as whole strings apart from case. No path normalisation is
					// applied, so each spelling of a folder is a different key.
					if (string.Compare(mountPath, mountedWimInfo.MountDir, true, CultureInfo.InvariantCulture) == 0)
					{
						bResult = false;
						break;
					}
				}
			}
			catch
			{
				bResult = true;
			}

			return bResult;
		}

		/// <summary>
		/// Counts images mounted anywhere on the machine, not only in this tool's folders. It
		/// returns false when none are mounted or no manager exists for this OS version. Exceptions
		/// from GetMountedWimInfo are not caught here.
		/// </summary>
		public bool IsAnyMountedWin()
		{
			bool bResult = false;
			ImageManagementBase pImageManager = null;
			List<MountedWimInfo> mountedWimInfos = null;

			this.InitImageManagementObject(ref pImageManager);
			if (pImageManager == null) return bResult;

			mountedWimInfos = new List<MountedWimInfo>();
			pImageManager.GetMountedWimInfo(ref mountedWimInfos);
			bResult = (mountedWimInfos.Count > 0);

			return bResult;
		}
		#endregion

		#region - Event Handler -
		/// <summary>
		/// Result ends true only when every step completes. Cancellation is checked only between
		/// steps, so a running Cleanup or UnmountImage call always finishes before the worker
		/// stops.
		/// </summary>
		private void CleanupWimBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = null;
			ImageManagementBase pImageManager = null;

			// Result is preset to false so that each early return, including a cancelled run,
			// reports failure.
			e.Result = false;
			e.Cancel = false;

			// The handler is attached in the constructor, so sender is normally this same worker.
			// The cast guards against the handler being raised some other way.
			worker = (sender as BackgroundWorker);
			if (worker == null) return;

			// Without a manager for this OS version nothing is touched, and Result stays false.
			this.InitImageManagementObject(ref pImageManager);
			if (pImageManager == null) return;

			if (worker.CancellationPending)
			{
				e.Cancel = true;
				return;
			}

			try
			{
				this.UpdateStatus(0, DriveStatus.CleanupWim);
				// Cleanup is called before the mount list is read, so the list reflects the state
				// after that call.
				pImageManager.Cleanup();

				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				this.UpdateStatus(20, DriveStatus.CheckDiscardChanges);
				List<MountedWimInfo> mountedWimInfos = new List<MountedWimInfo>();
				pImageManager.GetMountedWimInfo(ref mountedWimInfos);

				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				this.UpdateStatus(40, DriveStatus.CheckDiscardChanges);
				// The first pass unmounts only images whose folder is this tool's boot or install
				// mount path, passing false as the second argument. Entries with a blank or no
				// longer existing folder are skipped.
				foreach (MountedWimInfo mountedWimInfo in mountedWimInfos)
				{
					if (string.IsNullOrEmpty(mountedWimInfo.MountDir) ||
						string.IsNullOrWhiteSpace(mountedWimInfo.MountDir) ||
						Directory.Exists(mountedWimInfo.MountDir) == false)
						continue;

					if (string.Compare(this.MountPath4BootWim, mountedWimInfo.MountDir, true, CultureInfo.InvariantCulture) == 0 ||
						string.Compare(this.MountPath4InstallWim, mountedWimInfo.MountDir, true, CultureInfo.InvariantCulture) == 0)
					{
						pImageManager.UnmountImage(mountedWimInfo.MountDir, false);
					}
				}

				this.UpdateStatus(60, DriveStatus.CheckDiscardChanges);
				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				// Reuses the list taken before the first pass. Unmounting keeps the folder, so this
				// tool's folders, already unmounted there, are skipped by name.
				foreach (MountedWimInfo mountedWimInfo in mountedWimInfos)
				{
					if (string.IsNullOrEmpty(mountedWimInfo.MountDir) ||
						string.IsNullOrWhiteSpace(mountedWimInfo.MountDir) ||
						Directory.Exists(mountedWimInfo.MountDir) == false ||
						string.Compare(this.MountPath4BootWim, mountedWimInfo.MountDir, true, CultureInfo.InvariantCulture) == 0 ||
						string.Compare(this.MountPath4InstallWim, mountedWimInfo.MountDir, true, CultureInfo.InvariantCulture) == 0)
						continue;

					// Every remaining listed image is unmounted too, including images mounted
					// outside this tool's folders.
					pImageManager.UnmountImage(mountedWimInfo.MountDir, false);
				}

				this.UpdateStatus(80, DriveStatus.CheckDiscardChanges);

				// Emptying both folders comes after the unmount passes. Files and whole subtrees
				// left in them are deleted, and an exception from a deletion sends control to the
				// catch with Result false.
				this.DeleteGarbageFiles(this.MountPath4BootWim);
				this.DeleteGarbageFiles(this.MountPath4InstallWim);

				e.Result = true;
				// Ready at 100 is reported only after Result is set to true, so a listener seeing
				// Ready can rely on success.
				this.UpdateStatus(100, DriveStatus.Ready);
			}
			catch
			{
				// Progress is not reset on failure, so Status keeps the last step that was reached
				// before the exception.
				e.Result = false;
			}
		}

		private void CleanupWimBackgroundWorker_DoWork1(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = null;
			ImageManagementBase pImageManager = null;

			e.Result = false;
			e.Cancel = false;

			worker = (sender as BackgroundWorker);
			if (worker == null) return;

			this.InitImageManagementObject(ref pImageManager);
			if (pImageManager == null) return;

			if (worker.CancellationPending)
			{
				e.Cancel = true;
				return;
			}

			try
			{
				this.UpdateStatus(0, DriveStatus.CleanupWim);
				pImageManager.Cleanup();

				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				this.UpdateStatus(20, DriveStatus.CheckDiscardChanges);
				if (string.IsNullOrEmpty(this.MountPath4BootWim) == false &&
					string.IsNullOrWhiteSpace(this.MountPath4BootWim) == false &&
					Directory.Exists(this.MountPath4BootWim) == true)
				{
					pImageManager.UnmountImage(this.MountPath4BootWim, false);
				}

				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				this.UpdateStatus(30, DriveStatus.CheckDiscardChanges);
				if (string.IsNullOrEmpty(this.MountPath4InstallWim) == false &&
					string.IsNullOrWhiteSpace(this.MountPath4InstallWim) == false &&
					Directory.Exists(this.MountPath4InstallWim) == true)
				{
					pImageManager.UnmountImage(this.MountPath4InstallWim, false);
				}

				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				this.UpdateStatus(40, DriveStatus.CheckDiscardChanges);
				List<MountedWimInfo> mountedWimInfos = new List<MountedWimInfo>();
				pImageManager.GetMountedWimInfo(ref mountedWimInfos);

				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				foreach (MountedWimInfo mountedWimInfo in mountedWimInfos)
				{
					if (string.IsNullOrEmpty(mountedWimInfo.MountDir) ||
						string.IsNullOrWhiteSpace(mountedWimInfo.MountDir) ||
						Directory.Exists(mountedWimInfo.MountDir) == false)
						continue;

					pImageManager.UnmountImage(mountedWimInfo.MountDir, false);
				}

				e.Result = true;
				this.UpdateStatus(100, DriveStatus.Ready);
			}
			catch
			{
				e.Result = false;
			}
		}

		void CleanupWimBackgroundWorker_DoWork2(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = null;
			ImageManagementBase pImageManager = null;

			e.Result = false;
			e.Cancel = false;

			worker = (sender as BackgroundWorker);
			if (worker == null) return;

			this.InitImageManagementObject(ref pImageManager);
			if (pImageManager == null) return;

			if (worker.CancellationPending)
			{
				e.Cancel = true;
				return;
			}

			try
			{
				this.UpdateStatus(0, DriveStatus.CleanupWim);
				pImageManager.Cleanup();

				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				this.UpdateStatus(20, DriveStatus.CheckDiscardChanges);
				List<MountedWimInfo> mountedWimInfos = new List<MountedWimInfo>();
				pImageManager.GetMountedWimInfo(ref mountedWimInfos);

				if (worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				this.UpdateStatus(40, DriveStatus.CheckDiscardChanges);
				foreach (MountedWimInfo mountedWimInfo in mountedWimInfos)
				{
					if (string.IsNullOrEmpty(mountedWimInfo.MountDir) ||
						string.IsNullOrWhiteSpace(mountedWimInfo.MountDir) ||
						Directory.Exists(mountedWimInfo.MountDir) == false)
						continue;

					if (string.Compare(this.MountPath4BootWim, mountedWimInfo.MountDir, true, CultureInfo.InvariantCulture) == 0 ||
						string.Compare(this.MountPath4InstallWim, mountedWimInfo.MountDir, true, CultureInfo.InvariantCulture) == 0)
					{
						pImageManager.UnmountImage(mountedWimInfo.MountDir, false);
					}
				}

				this.UpdateStatus(60, DriveStatus.CheckDiscardChanges);

				this.DeleteGarbageFiles(this.MountPath4BootWim);
				this.DeleteGarbageFiles(this.MountPath4InstallWim);

				e.Result = true;
				this.UpdateStatus(100, DriveStatus.Ready);
			}
			catch
			{
				e.Result = false;
			}
		}

		private void CleanupWimBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
		}
		#endregion

		#region - Privates -
		/// <summary>
		/// An existing manager is left as it is. Otherwise the OS version picks the class:
		/// ImageManagementCommand for 6.1, ImageManagementCommandEx for 6.2, 6.3 and major 10, and
		/// null for every other version. A constructor exception also yields null, so callers treat
		/// null as "no support on this system".
		/// </summary>
		private void InitImageManagementObject(ref ImageManagementBase pImageManager)
		{
			bool bIsException = false;

			if (pImageManager != null) return;

			try
			{
				switch (System.Environment.OSVersion.Version.Major)
				{
					case 6:	//	Windows Vista/Windows 7/Windows 8/Windows 8.1
						switch (System.Environment.OSVersion.Version.Minor)
						{
							case 1:	//	Windows 7
								pImageManager = new ImageManagementCommand();
								break;
							case 2:	//	Windows Server 2012/Windows 8
							case 3:	//	Windows Server 2012 R2/Windows 8.1
								pImageManager = new ImageManagementCommandEx();
								break;
							default:
								pImageManager = null;
								break;
						}
						break;
					case 10:	//	Windows 10 RTM
						pImageManager = new ImageManagementCommandEx();
						break;
					default:
						pImageManager = null;
						break;
				}
			}
			catch
			{
				bIsException = true;
			}

			if (bIsException == true)
				pImageManager = null;
		}

		/// <summary>
		/// ReportProgress raises ProgressChanged through the worker's synchronisation context, and
		/// Status is set afterwards on the worker thread.
		/// </summary>
		private void UpdateStatus(int percentProgress, DriveStatus currentStatus)
		{
			this.ReportProgress(percentProgress, currentStatus);
			this.Status = currentStatus;
		}

		/// <summary>
		/// Deletes every file, and every subfolder recursively, directly under the path but keeps
		/// the folder itself. A blank or missing path does nothing. The first failed deletion
		/// throws and leaves the remaining entries in place.
		/// </summary>
		private void DeleteGarbageFiles(string mountPath)
		{
			DirectoryInfo dMountPath = null;

			if (string.IsNullOrEmpty(mountPath) ||
				string.IsNullOrWhiteSpace(mountPath))
				return;

			dMountPath = new DirectoryInfo(mountPath);
			if (dMountPath.Exists == false) return;

			foreach (FileInfo file in dMountPath.GetFiles())
			{
				file.Delete();
			}

			foreach (DirectoryInfo directory in dMountPath.GetDirectories())
			{
				directory.Delete(true);
			}
		}
		#endregion
	}
}
