/*
 * Deletes or copies directory trees on the local file system, walking subfolders by recursion.
 * Both public methods first skip null or empty paths and the recycle-bin and
 * system-volume-information folders that IsSystemFolder recognises. DirectoryDelete empties a
 * folder's files, optionally recurses into its subfolders, then removes the folder itself unless
 * IsRoot says it is a root. DirectoryCopy creates the destination if needed, overwrites files
 * there, and optionally recurses.
 */
using System;
using System.IO;

namespace ZenbeRix
{
  /// <summary>
  /// For managing IO on the host machine
  /// </summary>
  public class IOUtilities
  {
    /// <summary>
    /// </summary>
    /// <param name="dirName"></param>
    /// <param name="deleteSubDirs"></param>
    public static void DirectoryDelete(string dirName, bool deleteSubDirs)
    {
      if (string.IsNullOrEmpty(dirName))
        return;

      if (IsSystemFolder(dirName))
        return;

      DirectoryInfo dir = new DirectoryInfo(dirName);
      // The subfolder list is read before any deletion, so the recursion below walks the folders
      // that existed on entry.
      DirectoryInfo[] dirs = dir.GetDirectories();

      System.Diagnostics.Trace.TraceInformation("Deleting " + dir.FullName);

      FileInfo[] files = dir.GetFiles();

      foreach (FileInfo file in files)
      {
        System.Diagnostics.Trace.TraceInformation("Deleting " + file.FullName);

        file.Delete();
      }

      if (deleteSubDirs)
      {
        foreach (DirectoryInfo subdir in dirs)
        {
          string newPath = Path.Combine(dirName, subdir.Name);

          DirectoryDelete(newPath, deleteSubDirs);
        }
      }

      // With deleteSubDirs false, a folder that still holds subfolders is not empty, and
      // DirectoryInfo.Delete throws IOException for it.
      if (!IsRoot(dirName))
        dir.Delete();
    }

    /// <summary>
    /// Splits on both separator kinds, ignores one trailing empty segment, and reports a root when
    /// a single segment is left: "C:\" gives ["C:",""], last drops from 1 to 0, so true. "C:\Temp"
    /// gives last 1, so false. Any single-segment name, such as "Temp", also counts as a root.
    /// </summary>
    private static bool IsRoot(string path)
    {
      if (string.IsNullOrEmpty(path))
        return false;

      char[] seps = { '/', '\\' };

      string[] bits = path.Split(seps);

      int last = bits.Length - 1;

      last = bits[last] == string.Empty ? last - 1 : last;

      return last == 0;
    }

    /// <summary>
    /// </summary>
    /// <param name="sourceDirName"></param>
    /// <param name="destDirName"></param>
    /// <param name="copySubDirs"></param>
    public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
    {
      if (string.IsNullOrEmpty(sourceDirName))
        return;

      if (string.IsNullOrEmpty(destDirName))
        return;

      if (IsSystemFolder(sourceDirName))
        return;

      // Get the subdirectories for the specified directory.
      DirectoryInfo dir = new DirectoryInfo(sourceDirName);
      DirectoryInfo[] dirs = dir.GetDirectories();

      System.Diagnostics.Trace.TraceInformation("Copying " + dir.FullName);

      if (!dir.Exists)
        throw new DirectoryNotFoundException(
        "Source directory does not exist or could not be found: "
        + sourceDirName);

      // If the destination directory doesn't exist, create it.
      if (!Directory.Exists(destDirName))
      {
        Directory.CreateDirectory(destDirName);
      }

      // Get the files in the directory and copy them to the new location.
      FileInfo[] files = dir.GetFiles();

      foreach (FileInfo file in files)
      {
        System.Diagnostics.Trace.TraceInformation("Copying " + file.FullName);

        string destFilePath = Path.Combine(destDirName, file.Name);

        // The true argument overwrites existing files at the destination.
        file.CopyTo(destFilePath, true);
      }

      // If copying subdirectories, copy them and their contents to new location.
      if (copySubDirs)
      {
        foreach (DirectoryInfo subdir in dirs)
        {
          string destSubDirPath = Path.Combine(destDirName, subdir.Name);

          DirectoryCopy(subdir.FullName, destSubDirPath, copySubDirs);
        }
      }
    }

    private static bool IsSystemFolder(string path)
    {
      if (string.IsNullOrEmpty(path))
        return false;

      char[] seps = { '/', '\\' };

      string[] bits = path.Split(seps);

      // A path with no separator, such as "Temp", is never a system folder.
      if (bits == null || bits.Length <= 1)
        return false;

      int last = bits.Length - 1;

      if (bits[last] == string.Empty)
        last--;

      // e.g. D:\$RECYCLE.BIN or D:\System Volume Information, also inside a @GMT-20... snapshot folder

      string lastBit = bits[last].ToLower();
      // Matches only directly under a drive, as in "D:\$Recycle.Bin\" (bits "D:", "$Recycle.Bin",
      // ""; last becomes 1), or directly inside a "@gmt-20" folder. A deeper path such as
      // "D:\Data\$Recycle.Bin" returns false.
      if ((last == 1 &&
        !string.IsNullOrEmpty(bits[0]) &&
        bits[0].Length > 1 &&
        char.IsLetter(bits[0][0]) &&
        bits[0][1] == ':') ||
        (last > 1 &&
        !string.IsNullOrEmpty(bits[last - 1]) &&
        bits[last - 1].ToLower().Contains("@gmt-20")))
      {
        string[] systemFolders = {
          "$recycle.bin",
          "system volume information"
        };

        foreach (string systemFolder in systemFolders)
          if (lastBit == systemFolder)
            return true;
      }

      return false;
    }
  }
}
