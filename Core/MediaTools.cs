using System;
using System.IO;
using System.Linq;

namespace Core
{
  public static class MediaTools
  {
    /// <summary>
    /// True for an .mp4 name, matched as the repair chain's Replace(".mp4", ...) calls match it:
    /// ordinal and case-sensitive.
    /// </summary>
    public static bool IsMovie(string filename)
    {
      return filename.EndsWith(".mp4", StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the folder holds a movie file directly; subfolders are not searched.
    /// </summary>
    public static bool ContainsMovie(DirectoryInfo dir)
    {
      return dir.GetFiles().Any(file => IsMovie(file.Name));
    }
  }
}
