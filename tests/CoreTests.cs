/*
 * Checks MediaTools' movie detection and XmlEncode's escaping with xUnit facts. The movie test
 * builds a throwaway folder tree under the temp path and removes it in finally, even when an
 * assertion fails.
 */
using System;
using System.IO;
using Core;
using Xunit;

namespace Tests
{
  public class CoreTests
  {
    [Fact]
    public void MoviesAreTheMp4FilesTheRepairRewrites()
    {
      Assert.True(MediaTools.IsMovie(@"E:\clips\match.mp4"));
      Assert.False(MediaTools.IsMovie(@"E:\clips\match.h264"));
      Assert.False(MediaTools.IsMovie(@"E:\clips\match.MP4"));
      Assert.False(MediaTools.IsMovie(@"E:\clips"));

      // A Guid folder name keeps repeated or parallel runs apart.
      DirectoryInfo root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
      try
      {
        DirectoryInfo withMovie = root.CreateSubdirectory("with");
        File.WriteAllText(Path.Combine(withMovie.FullName, "view1.mp4"), "");
        DirectoryInfo nested = root.CreateSubdirectory("nested");
        File.WriteAllText(Path.Combine(nested.FullName, "view1.h264"), "");
        File.WriteAllText(Path.Combine(nested.CreateSubdirectory("inner").FullName, "view1.mp4"), "");

        Assert.True(MediaTools.ContainsMovie(withMovie));
        // Here nested directly holds only an .h264 file, and its .mp4 sits in inner, which is not
        // searched.
        Assert.False(MediaTools.ContainsMovie(nested));
      }
      finally
      {
        // Deleting recursively removes the files and subfolders too.
        root.Delete(true);
      }
    }

    [Fact]
    public void XmlEncodeEscapesEverySpecialCharacter()
    {
      Assert.Equal("a &lt;b&gt; &amp; &quot;c&quot; &apos;d&apos;", "a <b> & \"c\" 'd'".XmlEncode());
    }
  }
}
