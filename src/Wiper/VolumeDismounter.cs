/*
 * Takes volumes offline for exclusive use and puts them back afterwards. LockAndDismount
 * normalizes each drive letter and records its volume GUID path. It locks the volume with retries,
 * dismounts it, removes its drive letter and keeps the open handle in _items. Dispose walks _items
 * in reverse to reassign letters, unlock the volumes and close the handles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Wiper
{
    internal sealed class VolumeDismounter : IDisposable
    {
        private sealed class MountPointInfo
        {
            public string DriveRoot;           // "E:\"
            public string VolumeGuidPath;      // "\\?\Volume{...}\"
            public SafeFileHandle Handle;      // handle to \\.\E:
        }

        /// <summary>
        /// Each entry's handle stays open until Dispose, because the volume lock lasts only while
        /// that handle is open.
        /// </summary>
        private readonly List<MountPointInfo> _items = new List<MountPointInfo>();

        public void LockAndDismount(IEnumerable<string> driveLetters)
        {
            var roots = new List<string>();
            foreach (var dl in driveLetters ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(dl)) continue;
                var s = dl.Trim().ToUpperInvariant();
                // "e" becomes "E:"; longer entries are kept trimmed and upper-cased.
                if (s.Length == 1) s += ":";
                roots.Add(s);
            }

            foreach (var root in roots)
            {
                string volGuidPath = null;
                // The GUID path is fetched before the letter is deleted because Dispose needs it
                // to reassign the letter. When it is null, the letter is not restored.
                try { volGuidPath = NativeMethods.GetVolumeGuidForDriveLetter(root); } catch { /* may fail if no GUID assigned */ }

                var h = NativeMethods.OpenVolumeHandle(root);
                try
                {
                    // lock (retry)
                    bool locked = false;
                    // Up to 20 attempts with a 200 ms pause after each failure, about 4 seconds in
                    // all, before giving up.
                    for (int i = 0; i < 20; i++)
                    {
                        try { NativeMethods.FsctlLockVolume(h); locked = true; break; }
                        catch (Win32Exception) { Thread.Sleep(200); }
                    }
                    if (!locked)
                        throw new Win32Exception(0, $"Failed to lock volume {root} (in use). Close apps using it.");

                    // dismount
                    NativeMethods.FsctlDismountVolume(h);

                    // remove the drive letter mount point
                    try { NativeMethods.DeleteDriveLetterMountPoint(root); } catch { /* ignore */ }

                    _items.Add(new MountPointInfo
                    {
                        DriveRoot = NormalizeDriveRoot(root),
                        VolumeGuidPath = volGuidPath,
                        Handle = h
                    });
                }
                catch
                {
                    // Only the volume that failed is closed here. Volumes already in _items stay
                    // locked and dismounted until Dispose.
                    try { h.Dispose(); } catch { }
                    throw;
                }
            }
        }

        public void Dispose()
        {
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                var it = _items[i];

                // re-assign the drive letter mount point
                if (!string.IsNullOrWhiteSpace(it.VolumeGuidPath))
                {
                    try { NativeMethods.RestoreDriveLetterMountPoint(it.DriveRoot, it.VolumeGuidPath); } catch { }
                }

                // unlock and close
                try { NativeMethods.FsctlUnlockVolume(it.Handle); } catch { }
                try { it.Handle.Dispose(); } catch { }
            }
            _items.Clear();
        }

        private static string NormalizeDriveRoot(string driveLetter)
        {
            var root = (driveLetter ?? "").Trim().ToUpperInvariant();
            if (root.Length == 1) root += ":";
            // "E" and "E:" both become "E:\".
            if (root.Length == 2 && root[1] == ':') root += "\\";
            return root;
        }
    }
}
