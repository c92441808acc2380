/*
 * An Image control whose picture is fetched from the URI in Src and dropped again by Unload, which
 * clears Source. The parameterless Load reads the web response straight into a BitmapImage.
 * Load(string) first stores the URI, copies the response into a temp file beside the assembly,
 * builds the bitmap from that file and deletes the file in finally. On an empty Src or on any
 * exception, both overloads log a warning and return false.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Net;
using System.IO;
using Core;

using System.Reflection;

namespace WinCore
{
  public class UnloadableImage : Image
  {
    private string _src = null;
    private string title = null;
    private Stream respStr = null;
    private string filepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\tempimage";

    public string Src
    {
      get
      {
        return _src;
      }
      set
      {
        _src = value;
      }
    }

    public string Title
    {
      get
      {
        return title;
      }
      set { title = value; }
    }

    public bool Load()
    {
      if (string.IsNullOrEmpty(_src))
        return false;
      try
      {
        WebRequest request = WebRequest.Create(_src);
        WebResponse response = request.GetResponse();
        
          BitmapImage bmp = new BitmapImage();
          using (Stream respStr = response.GetResponseStream())
          {
            bmp.BeginInit();
            bmp.StreamSource = respStr;
            // OnLoad makes EndInit read the whole stream into memory, so the bitmap stays usable
            // after the using block disposes the response stream.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
          }
          response.Close();
          Source = bmp;
          
          return true;
      }
      catch (Exception e)
      {
        Log.Warn("Loading image " + _src + " failed with error: " + e.Message);
        return false;
      }
    }

    public bool Load(string uri)
    {
      // Src is set before the empty check, so a null or empty uri also clears Src.
      this.Src = uri;
      if (string.IsNullOrEmpty(_src))
        return false;

      try
      {
          WebRequest request = WebRequest.Create(_src);
          WebResponse response = request.GetResponse();
          // Every call writes to the same fixed file beside the assembly, so each download
          // overwrites the previous one. Both streams close also when the copy fails, so
          // finally can delete the file.
          using (respStr = response.GetResponseStream())
          using (FileStream writer = File.Open(filepath, FileMode.Create))
          {
            respStr.CopyTo(writer);
          }

          BitmapImage bmp = new BitmapImage();

          bmp.DownloadCompleted += UnloadableImage_DownloadCompleted;
          bmp.DownloadFailed += UnloadableImage_DownloadFailed;
          bmp.BeginInit();
          // IgnoreImageCache stops WPF from handing back a cached bitmap for the reused file URI,
          // so the new download is shown rather than the earlier one. OnLoad reads the file during
          // EndInit, which lets finally delete it right after.
          bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
          bmp.CacheOption = BitmapCacheOption.OnLoad;
          bmp.UriSource = new Uri(@"file:///" + filepath);
          bmp.EndInit();
          Source = bmp;
          
          return true;
      }
      catch (Exception e)
      {
        Log.Warn("Loading image " + _src + " failed with error: " + e.Message);
        return false;
      } finally {
        File.Delete(filepath);
      }
    }

    private void UnloadableImage_DownloadCompleted(object sender, EventArgs e) { }

    private void UnloadableImage_DownloadFailed(object sender, System.Windows.Media.ExceptionEventArgs e)
    {
      // This runs from the bitmap's DownloadFailed event, after Load has already returned true, so
      // the failure shows up only in the log.
      Log.Warn("Downloading image " + _src + " failed with error: " + e.ErrorException.Message);
    }

    public void Unload()
    {
      Source = null;
    }
  }
}
