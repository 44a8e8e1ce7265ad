/*
 * Builds lists of candidate disk paths for the running platform and turns each candidate that
 * opens into a DiskVolume. OpenVolumes collects paths first (an optional label from ScanSettings,
 * fixed name patterns, daemon entries on macOS, and parsed process output on other non-Windows
 * systems), then constructs a volume per path and drops failures after logging them. The static
 * AccessDenied flag is reset at the start of each OpenVolumes call and reports permission failures
 * from that call. The two Windows-only helpers key DriveInfo data by device name and by drive
 * name.
 */
using App.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Core
{
	public static class DriveEnumerator
	{
		/// <summary>
		/// Shared across callers; only meaningful after OpenVolumes returns, and overwritten by the
		/// next call.
		/// </summary>
		public static bool AccessDenied = false;

		public static List<DiskVolume> OpenVolumes()
		{
			// Cleared first so a flag from an earlier scan cannot leak into this one.
			AccessDenied = false;
			var drives = new List<DiskVolume>();
			var paths = new List<string>();

			// The label goes in before any platform candidates, so it is tried first and also
			// counts toward paths.Count below.
			if (ScanSettings.CurrentLabel != null && ScanSettings.CurrentLabel.Length > 0)
			{
				paths.Add(ScanSettings.CurrentLabel);
			}

			if (CoreHelpers.IsWindows)
			{
				// Windows gets 22 fixed candidates: 16 numbered, 4 numbered, and 2 single names.
				for (int i = 0; i < 16; i++)
				{
					paths.Add(AppResources.Strings.al() + i);
				}
				for (int i = 0; i < 4; i++)
				{
					paths.Add(AppResources.Strings.aM() + i);
				}
				paths.Add(AppResources.Strings.am());
				paths.Add(AppResources.Strings.aN());
			}
			else if (CoreHelpers.IsMacOS)
			{
				// Each daemon entry is logged with its size and optional path, but only its Name
				// becomes a candidate.
				var entries = DaemonClient.ListEntries(null);
				foreach (var vol in entries)
				{
					CoreHelpers.Log(AppResources.Strings.an() + vol.Name + AppResources.Strings.aO() + vol.Size + AppResources.Strings.ao() + (string.IsNullOrEmpty(vol.Path) ? AppResources.Strings.l() : AppResources.Strings.aP() + vol.Path) + AppResources.Strings.ag());
					paths.Add(vol.Name);
				}
				// Fallback of 8 candidates ('0' to '7') runs only when the list is still empty, so
				// a set CurrentLabel suppresses it even if the daemon returned nothing.
				if (paths.Count == 0)
				{
					for (char drv = '0'; drv < '8'; drv++)
						paths.Add(AppResources.Strings.ap() + drv);
				}
			}
			else
			{
				if (CoreHelpers.IsLinux)
				{
					// On Linux the server is started (argument 60) and its status logged before
					// any device is probed.
					ServerLauncher.EnsureServerRunning(60);
					CoreHelpers.Log(AppResources.Strings.aQ() + ServerLauncher.GetStatus());
				}
				// Upper bounds are exclusive: letter loops add 'a' to 'g' (7 entries), digit loops
				// add '0' to '7' (8 entries).
				for (char drv = 'a'; drv < 'h'; drv++)
					paths.Add(AppResources.Strings.aq() + drv);

				for (char drv = 'a'; drv < 'h'; drv++)
					paths.Add(AppResources.Strings.aR() + drv);

				for (char drv = '0'; drv < '8'; drv++)
					paths.Add(AppResources.Strings.ar() + drv);

				for (char drv = '0'; drv < '8'; drv++)
					paths.Add(AppResources.Strings.aS() + drv);

				for (char drv = '0'; drv < '8'; drv++)
					paths.Add(AppResources.Strings.@as() + drv);
				try
				{
					// Output is read line by line; any failure to run or parse it is swallowed and
					// leaves the fixed candidates in place.
					string sysBlock = CoreHelpers.RunProcess(AppResources.Strings.aT(), AppResources.Strings.at());
					char[] space = { ' ' };
					using (StringReader rdr = new StringReader(sysBlock))
					{
						string? line;
						while ((line = rdr.ReadLine()) != null)
						{
							string[] parts = line.Split(space, StringSplitOptions.RemoveEmptyEntries);
							// Only lines with exactly two whitespace-separated fields are
							// considered, e.g. "x y" passes while "x y z" is ignored; a field
							// match on the second column selects the first as a device name.
							if (parts.Length == 2)
							{
								if (parts[1] == AppResources.Strings.aU())
								{
									string p = AppResources.Strings.au() + parts[0];
									// Skips names already produced by the fixed loops above, so no
									// path is opened twice.
									if (!paths.Contains(p))
									{
										CoreHelpers.Log(AppResources.Strings.aV() + p);
										paths.Add(p);
									}
								}
							}
						}
                    }
                }
                catch
				{
				}
			}
			// Construction opens the device; any exception drops just that path and the loop
			// continues.
			foreach (string path in paths)
			{
				try
				{
					DiskVolume drive = new DiskVolume(null, path);
					drives.Add(drive);
				}
				catch (DaemonException Ex)
				{
					CoreHelpers.Log(AppResources.Strings.av() + path + AppResources.Strings.aA() + Ex.Message);
					// Daemon error codes 1 and 13 set AccessDenied, while the failing path is
					// still skipped like any other.
					if (Ex.GetErrorCode() == 1 || Ex.GetErrorCode() == 13)
						AccessDenied = true;
				}
				catch (Exception Ex)
				{
					CoreHelpers.Log(AppResources.Strings.av() + path + AppResources.Strings.aA() + Ex.Message);
				}
			}

			return drives;
		}

		/// <summary>
		/// On Windows, groups non-network drive names that resolve to the same device name; other
		/// platforms get an empty dictionary.
		/// </summary>
		public static Dictionary<string, List<string>> GroupDriveNamesByKey(List<DriveInfo> drives)
		{
			var volumeGuids = new Dictionary<string, List<string>>();
			if (CoreHelpers.IsWindows)
			{
				try
				{
					foreach (DriveInfo info in drives)
					{
						try
						{
							if (info.DriveType == DriveType.Network)
								continue;

							var volGuid = NativeMethods.GetDeviceName(info);
							// Drives with no resolvable device name are left out instead of being
							// grouped under an empty key.
							if (volGuid.Length == 0)
							{
								continue;
							}
							if (!volumeGuids.ContainsKey(volGuid))
							{
								volumeGuids.Add(volGuid, new List<string>());
							}
							// Several drive names can land in one list when they share a device
							// name.
							volumeGuids[volGuid].Add(info.Name.Replace(AppResources.Strings.aW(), AppResources.Strings.l()));
						}
						catch (Exception e)
						{
							CoreHelpers.Log(AppResources.Strings.aw() + e.Message);
						}
					}
				}
				catch
				{
				}
			}
			return volumeGuids;
		}

		/// <summary>
		/// Maps each non-network Windows drive name to its available free bytes; empty on other
		/// platforms.
		/// </summary>
		public static Dictionary<string, long> GetFreeSpaceByDrive(List<DriveInfo> drivesI)
		{
			var freeBytes = new Dictionary<string, long>();
			if (CoreHelpers.IsWindows)
			{
				try
				{
					foreach (DriveInfo info in drivesI)
					{
						try
						{
							if (info.DriveType == DriveType.Network)
								continue;

							// Dictionary.Add throws on a repeated name, and the inner catch logs
							// it and moves on to the next drive.
							freeBytes.Add(info.Name.Replace(AppResources.Strings.aW(), AppResources.Strings.l()), info.AvailableFreeSpace);
						}
						catch (Exception e)
						{
							CoreHelpers.Log(AppResources.Strings.aX() + e.Message);
						}
					}
				}
				catch
				{
				}
			}
			return freeBytes;
		}
	}
}
