using System.Windows;

namespace WinCore
{
  /// <summary>
  /// A UIElement that is not a FrameworkElement but still carries a name, read and written by
  /// XamlTools.GetName and SetName.
  /// </summary>
  public class Bitmap : UIElement
  {
    public string Name { get; set; }
  }
}
