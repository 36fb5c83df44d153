/*
 * Finds the local fixed drives that are ready and picks the one with the greatest total size.
 * Available is a lazy query, so every enumeration calls DriveInfo.GetDrives again and reflects the
 * drives present at that moment, while Largest walks it once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model
{
    public static class InstallableDrives
    {
        public static IEnumerable<DriveInfo> Available
        {
            get
            {
                return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady);
            }
        }

        public static DriveInfo Largest
        {
            get
            {
                Tracer.LogEntrance();
                decimal largestTotalSpace = 0;
                // A strict greater-than keeps the first of two equally sized drives. If no drive
                // qualifies, or every size read throws, null is returned.
                DriveInfo largestDrive = null;
                foreach (var drive in Available)
                {
                    // We might not be able to get the size for Administrative Drives
                    try
                    {
                        if (drive.TotalSize > largestTotalSpace)
                        {
                            largestDrive = drive;
                            largestTotalSpace = drive.TotalSize;
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Log(ex);
                    }
                }

                return Tracer.LogExit(largestDrive);
            }
        }
    }
}
