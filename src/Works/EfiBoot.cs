/*
 * Copies a UEFI boot loader onto prepared media. Copy opens sources\install.wim under the root and
 * reads the architecture of its first image. It picks bootia32.efi for x86 or bootx64.efi for x64
 * from efi\boot under the helper's working directory, and copies that file to efi\boot on the root
 * unless the file is already there. Missing inputs or any other architecture end the method
 * quietly, while file-system exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Norrano.Dism;
using Norrano.Dism.Utilities;

namespace WindowsImageTool.Works
{
	internal class EfiBoot
	{
		public void Copy(string rootPath)
		{
			ImageManagementBase pImageManager = null;

			string sFileName_Source = string.Empty;
			string sEfiFilePath_Source = string.Empty;
			string sEfiFilePath_Target = string.Empty;
			string sFileName_Target = string.Empty;

			if (string.IsNullOrEmpty(rootPath) ||
				string.IsNullOrWhiteSpace(rootPath))
				return;
			if (Path.IsPathRooted(rootPath) == false)
				return;

			// The catch rethrows with a bare throw, so callers see the original exception and
			// stack unchanged.
			try
			{
				sFileName_Source = Path.Combine(rootPath, "sources", "install.wim");
				if (File.Exists(sFileName_Source) == false)
					return;

				this.InitImageManagementObject(sFileName_Source, out pImageManager);
				if (pImageManager == null) return;
				List<GbtDismImageInfo> imageInfoList = new List<GbtDismImageInfo>();
				pImageManager.GetImageInfo(ref imageInfoList);
				// An image file with no image entries gives nothing to decide the architecture
				// from, so nothing is copied.
				if (imageInfoList.Count == 0) return;

				// Only the image at index 0 decides the architecture, so a file holding images of
				// several architectures gets the loader for its first image.
				this.RetrieveEfiFilePathFromSource(imageInfoList[0].Architecture, out sEfiFilePath_Source);
				if (string.IsNullOrEmpty(sEfiFilePath_Source) ||
					string.IsNullOrWhiteSpace(sEfiFilePath_Source))
					return;
				if (File.Exists(sEfiFilePath_Source) == false)
					return;

				sEfiFilePath_Target = Path.Combine(rootPath, "efi", "boot");
				if (Directory.Exists(sEfiFilePath_Target) == false)
					Directory.CreateDirectory(sEfiFilePath_Target);

				// The architecture already produced a source path, so this lookup returns a
				// non-null target. An existing target file is kept, which makes repeated calls
				// harmless.
				this.RetrieveEfiFilePath(imageInfoList[0].Architecture, rootPath, out sFileName_Target);
				if (File.Exists(sFileName_Target) == true)
					return;

				File.Copy(sEfiFilePath_Source, sFileName_Target, true);
			}
			catch
			{
				throw;
			}
		}
		/// <summary>
		/// Uses the same OS version mapping as the cleanup worker, but builds the manager around
		/// the given image file. A constructor exception leaves the out value null.
		/// </summary>
		private void InitImageManagementObject(string imageFilePath, out ImageManagementBase pNewImageManager)
		{
			pNewImageManager = null;

			try
			{
				switch (Environment.OSVersion.Version.Major)
				{
					case 6:	//	Windows Vista/Windows 7/Windows 8/Windows 8.1
						switch (Environment.OSVersion.Version.Minor)
						{
							case 1:	//	Windows 7
								pNewImageManager = new ImageManagementCommand(imageFilePath);
								break;
							case 2:	//	Windows Server 2012/Windows 8
							case 3:	//	Windows Server 2012 R2/Windows 8.1
								pNewImageManager = new ImageManagementCommandEx(imageFilePath);
								break;
							default:
								pNewImageManager = null;
								break;
						}
						break;
					case 10:	//	Windows 10 RTM
						pNewImageManager = new ImageManagementCommandEx(imageFilePath);
						break;
					default:
						pNewImageManager = null;
						break;
				}
			}
			catch
			{
				pNewImageManager = null;
			}
		}
		/// <summary>
		/// The source loaders are read from efi\boot under the helper's working directory. Any
		/// architecture other than x86 or x64 gives null, and Copy then stops.
		/// </summary>
		private void RetrieveEfiFilePathFromSource(GbtDismProcessorArchitecture architecture, out string pEfiFilePath)
		{
			pEfiFilePath = null;

			switch (architecture)
			{
				case GbtDismProcessorArchitecture.x86:	//	x86 (32-bit)
				{
					pEfiFilePath = Path.Combine(Norrano.SystemManagement.WorkingDirectory.GetCurrentDirectory(true), "efi", "boot", "bootia32.efi");
					break;
				}
				case GbtDismProcessorArchitecture.x64:	//	x64 (64-bit)
				{
					pEfiFilePath = Path.Combine(Norrano.SystemManagement.WorkingDirectory.GetCurrentDirectory(true), "efi", "boot", "bootx64.efi");
					break;
				}
				default:
				{
					pEfiFilePath = null;
					break;
				}
			}
		}

		/// <summary>
		/// Builds the same relative path as the source lookup, but under the media root, so the
		/// copied file keeps its name.
		/// </summary>
		private void RetrieveEfiFilePath(GbtDismProcessorArchitecture architecture, string rootPath, out string pEfiFilePath)
		{
			pEfiFilePath = null;

			switch (architecture)
			{
				case GbtDismProcessorArchitecture.x86:	//	x86 (32-bit)
				{
					pEfiFilePath = Path.Combine(rootPath, "efi", "boot", "bootia32.efi");
					break;
				}
				case GbtDismProcessorArchitecture.x64:	//	x64 (64-bit)
				{
					pEfiFilePath = Path.Combine(rootPath, "efi", "boot", "bootx64.efi");
					break;
				}
				default:
				{
					pEfiFilePath = null;
					break;
				}
			}
		}
	}
}
