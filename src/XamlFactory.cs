using System.Windows.Markup;

namespace WinCore
{
  public static class XamlFactory
  {
    /// <summary>
    /// Builds the object tree of a XAML fragment. The fragment needs no xmlns: the WPF presentation
    /// namespace is the default.
    /// </summary>
    public static object StringToXaml(string xaml)
    {
      ParserContext context = new ParserContext();
      context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
      return XamlReader.Parse(xaml, context);
    }
  }
}
