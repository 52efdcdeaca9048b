/*
 * Formats an existing volume through DiskPart. The path-and-label overload writes a script that
 * selects the volume by the root's drive letter, quick-formats it as FAT32 with a label, marks it
 * active and exits. It then hands that script to the script-path overload, which runs DiskPart
 * through cmd.exe and treats exit code 0 as success. The script is always written to diskpart.txt
 * in the working directory returned by the helper, replacing any earlier file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WindowsImageTool.Works
{
	internal class DiskPartition
	{
		/// <summary>
		/// Returns false without running anything when rootPath is blank or not rooted, or when the
		/// script could not be written.
		/// </summary>
		public bool CreatePartition(string rootPath, string newDiskLabel)
		{
			bool bResult = false;

			string sScriptFilePath = null;

			this.WriteScript(rootPath, newDiskLabel, out sScriptFilePath);
			if (string.IsNullOrEmpty(sScriptFilePath) ||
				string.IsNullOrWhiteSpace(sScriptFilePath))
				return bResult;
			if (File.Exists(sScriptFilePath) == false)
				return bResult;

			bResult = this.CreatePartition(sScriptFilePath);

			return bResult;
		}

		public bool CreatePartition(string scriptFilePath)
		{
			bool bResult = false;

			string sCmd = string.Empty;
			int iExitCode = 0;
			string sRealCmd = string.Empty;

			if (string.IsNullOrEmpty(scriptFilePath) ||
				string.IsNullOrWhiteSpace(scriptFilePath))
				return bResult;
			// The path is wrapped in double quotes and passed through cmd.exe, so a quote would
			// end the quoting early and a percent sign could be expanded as a variable. Paths
			// containing either character are refused.
			if (scriptFilePath.IndexOfAny(new char[] { '"', '%' }) >= 0)
				return bResult;
			if (File.Exists(scriptFilePath) == false)
				return bResult;

			try
			{
				sRealCmd = string.Format("\"{0}\"", scriptFilePath);
				sCmd = string.Format("DiskPart.exe /s {0}", sRealCmd);

				this.ExecuteCmdCommand(sCmd, true, ProcessWindowStyle.Hidden, ref iExitCode);

				// Only the exit code decides the result; the captured output is not examined.
				bResult = (iExitCode == 0);
			}
			catch
			{
				bResult = false;
			}

			return bResult;
		}

		private void WriteScript(string rootPath, string newDiskLabel, out string pScriptFilePath)
		{
			string sNewLabel = string.Empty;
			string sScriptFilePath = string.Empty;
			string sRootPath = string.Empty;

			pScriptFilePath = null;

			if (string.IsNullOrEmpty(rootPath) ||
				string.IsNullOrWhiteSpace(rootPath))
				return;
			if (Path.IsPathRooted(rootPath) == false)
				return;

			// Only the first character is used, so a root of "E:\" produces "SELECT VOLUME=E".
			sRootPath = rootPath[0].ToString();
			if (string.IsNullOrEmpty(newDiskLabel) ||
				string.IsNullOrWhiteSpace(newDiskLabel))
				sNewLabel = "CONTOSO";
			else
				sNewLabel = newDiskLabel.Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);

			try
			{
				sScriptFilePath = Path.Combine(Norrano.SystemManagement.WorkingDirectory.GetCurrentDirectory(true), "diskpart.txt");
				// The old file is deleted first because AppendAllText would otherwise add to it,
				// leaving the earlier script's lines in place.
				if (File.Exists(sScriptFilePath) == true)
					File.Delete(sScriptFilePath);

				File.AppendAllText(sScriptFilePath, string.Format("SELECT VOLUME={0}\r\nFORMAT FS=FAT32 LABEL=\"{1}\" QUICK OVERRIDE\r\nACTIVE\r\nEXIT", sRootPath, sNewLabel));

				if (File.Exists(sScriptFilePath) == false)
					return;

				pScriptFilePath = sScriptFilePath;
			}
			catch
			{
				pScriptFilePath = null;
			}
		}

		private string ExecuteCmdCommand(string Command, bool bCreateNoWindow, ProcessWindowStyle windowStyle, ref int ExitCode)
		{
			ProcessStartInfo oProcStartInfo;
			Process oProcess = new Process();
			string sOutputStr = string.Empty;

			// With /C, cmd exits once the command ends, so the process exit code seen by the
			// caller follows DiskPart's own.
			oProcStartInfo = new ProcessStartInfo("cmd.exe", "/C " + Command);
			oProcStartInfo.CreateNoWindow = bCreateNoWindow;
			oProcStartInfo.WindowStyle = windowStyle;
			oProcStartInfo.UseShellExecute = false;
			oProcStartInfo.RedirectStandardOutput = true;

			oProcess.StartInfo = oProcStartInfo;
			oProcess = Process.Start(oProcStartInfo);
			// Output is read to the end, then the process is waited for before ExitCode is taken.
			// The process is closed even when reading fails.
			try
			{
				sOutputStr = oProcess.StandardOutput.ReadToEnd();
				oProcess.WaitForExit();
				ExitCode = oProcess.ExitCode;
			}
			finally
			{
				oProcess.Close();
			}

			return sOutputStr;
		}
	}
}
