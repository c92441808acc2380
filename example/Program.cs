using System;
using System.Windows;
using WinCore;

namespace Example
{
  /// <summary>
  /// The shortest host for InteractiveMediaElement: one window holding the control, brought to the
  /// front when the control activates.
  /// </summary>
  public static class Program
  {
    [STAThread]
    public static void Main()
    {
      Application app = new Application();
      InteractiveMediaElement player = new InteractiveMediaElement { Width = 1920, Height = 1080 };
      Window window = new Window { Title = "Example", Content = player, SizeToContent = SizeToContent.WidthAndHeight };
      player.OnActivate = () => window.Activate();
      app.Run(window);
    }
  }
}
