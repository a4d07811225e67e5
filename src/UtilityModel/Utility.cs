#region Using directives

using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;

#endregion

namespace FenveNor.UtilityModel {
    internal class Utility {
        /// <summary>
        /// Find the first unused drive letter, not including A: and B:
        /// </summary>
        /// <returns>The drive letter or null</returns>
        public static string FindNextAvailableDriveLetter() {
            return FindNextAvailableDriveLetter(false);
        }

        /// <summary>
        /// Find the first unused drive letter, optionally including A: and B:
        /// </summary>
        /// <returns>The drive letter or null</returns>
        public static string FindNextAvailableDriveLetter(bool includeAB) {
            StringCollection strings = new StringCollection();
            int start;
            int finish;
            if (includeAB) {
                start = Convert.ToInt16('A');
                finish = Convert.ToInt16('Z');
            }
            // all letters
            else {
                start = Convert.ToInt16('C');
                // first free from C:
                finish = Convert.ToInt16('Z');
            }
            for (int i = start; i <= finish; i++) {
                char character = (char)i;
                strings.Add(character.ToString());
            }
            DriveInfo[] driveInfos = DriveInfo.GetDrives();
            foreach (DriveInfo driveInfo in driveInfos) {
                strings.Remove(driveInfo.Name.Substring(0, 1).ToUpper());
            }
            // return the first available drive letter
            if (strings.Count > 0) {
                return strings[0];
            } else
                return null;
        }

        /// <summary>
        /// Get a string collection of file names
        /// </summary>
        /// <returns>Null on error</returns>
        public static StringCollection GetFileList(string path, string filter) {
            StringCollection strings = null;
            try {
                strings = new StringCollection();
                // search all subdirectories
                strings.AddRange(Directory.GetFiles(path, filter, SearchOption.AllDirectories));
            } catch {
                strings = null;
            }

            return strings;
        }

        /// <summary>
        /// Get a new unique identifier
        /// </summary>
        public static string GetNewGuid() {
            return Guid.NewGuid().ToString("D");
        }
    } // class
}
