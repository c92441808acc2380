using System.Security;

namespace Core
{
  public static class StringTools
  {
    /// <summary>
    /// Escapes the XML special characters &lt; &gt; &amp; " and ' for use in XML text or attributes.
    /// </summary>
    public static string XmlEncode(this string text)
    {
      return SecurityElement.Escape(text);
    }
  }
}
