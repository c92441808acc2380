/*
 * Extension and helper methods for WPF element trees. They find elements by name, move children
 * between canvases and build message-box canvases from XAML text. They also read and set names,
 * wait for a render pass, run opacity and property animations, and join run text. Name lookups go
 * through GetName, which reads Name from a WinCore.Bitmap directly and otherwise casts to
 * FrameworkElement. The animation helpers return the element so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Core;

namespace WinCore
{
  public static class XamlTools
  {
    public static UIElement FindElement(this Canvas container, string name)
    {
      return FindElement(container.Children, name);
    }

    /// <summary>
    /// Searches depth first and checks each child's name before its own children. It only descends
    /// into children whose exact type is Canvas, so subclasses and other panels are not searched.
    /// Returns the first match, or null.
    /// </summary>
    public static UIElement FindElement(this UIElementCollection col, string name)
    {
      foreach (UIElement child in col)
      {
        if (child.GetName() == name)
          return child;
        if (child.GetType() == typeof(Canvas))
        {
          UIElement match = FindElement(((Canvas)child).Children, name);
          if (match != null)
            return match;
        }
      }
      return null;
    }

    /// <summary>
    /// Searches the visual tree depth first and recurses only into children that are not T. A T is
    /// returned when childName is null or empty, or equals its FrameworkElement Name. A T that does
    /// not match is not searched, so a match nested inside it is missed.
    /// </summary>
    public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
    {
      if (parent == null) return null;

      T foundChild = null;
      int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
      for (int i = 0; i < childrenCount; i++)
      {
        var child = VisualTreeHelper.GetChild(parent, i);

        if (!(child is T))
        {
          foundChild = FindChild<T>(child, childName);
          if (foundChild != null) break;
        }
        else if (!string.IsNullOrEmpty(childName))
        {
          var frameworkElement = child as FrameworkElement;
          if (frameworkElement != null && frameworkElement.Name == childName)
          {
            foundChild = (T)child;
            break;
          }
        }
        else
        {
          foundChild = (T)child;
          break;
        }
      }
      return foundChild;
    }

    public static void MoveElems(this Canvas source, Canvas target, bool invisibleOnly = false)
    {
      for (int i = 0; i < source.Children.Count; i++)
      {
        FrameworkElement elem = (FrameworkElement)source.Children[i];
        if (!invisibleOnly || elem.Visibility != Visibility.Visible)
        {
          source.Children.Remove(elem);
          target.Children.Add(elem);
          // Removing an element shifts the later children down one slot, so i steps back to visit
          // the element that moved into slot i.
          i--;
        }
      }
    }

    public static Canvas CreateMessageBox(string message, string name = "MessageBox", int width = 512, int height = 305)
    {
      // Only the message is XML-encoded. The text block is inset 24 from the left and 23 from the
      // top and is narrower by 48 and shorter by 45, which gives 464 by 260 for the default 512 by
      // 305.
      string xaml = @"
        <Canvas Name=""" + name + @""" Width=""" + width + @""" Height=""" + height + @""">
            <Rectangle Width=""" + width + @""" Height=""" + height + @""" Stroke=""Black"" Fill=""#FFF4F4F5""/>
            <TextBlock Width=""" + (width - 48) + @""" Height=""" + (height - 45) + @""" Canvas.Left=""24"" Canvas.Top=""23"" TextWrapping=""Wrap"" FontSize=""27"">
                " + message.XmlEncode() + @"
            </TextBlock>
        </Canvas>
      ";
      return (Canvas)XamlFactory.StringToXaml(xaml);
    }

    public static Canvas CreateImageMessageBox(string filepath, int width = 1920, int height = 1080, string name = "MessageBox")
    {
      string xaml = @"
        <Canvas Name=""" + name + @""" Width=""" + width + @""" Height=""" + height + @""">
          <Image Width=""" + width + @""" Height=""" + height + @""" Source=""" + System.Security.SecurityElement.Escape(filepath) + @""" />
        </Canvas>
      ";
      return (Canvas)XamlFactory.StringToXaml(xaml);
    }

    public static string GetName(this UIElement elem)
    {
      if (elem.GetType() == typeof(WinCore.Bitmap))
        return ((WinCore.Bitmap)elem).Name;
      return ((FrameworkElement)elem).Name;
    }

    public static void SetName(this UIElement elem, string newname)
    {
      if (elem.GetType() == typeof(WinCore.Bitmap))
        ((WinCore.Bitmap)elem).Name = newname;
      else
        ((FrameworkElement)elem).Name = newname;
    }

    public static Window GetParentWindow(FrameworkElement uiElem)
    {
      DependencyObject parent = uiElem.Parent;
      // Climbs the logical Parent chain and returns null when no Window is above the element. Each
      // ancestor is cast to FrameworkElement.
      while (parent != null && !(parent is Window))
        parent = ((FrameworkElement)parent).Parent;
      return (Window)parent;
    }

    static Action EmptyDelegate = delegate() { };

    public static void Refresh(this UIElement uiElement)
    {
      // Invoking an empty delegate at Render priority lets queued work of higher or equal priority
      // run first, so pending layout and rendering happen before the call returns. The wait is
      // capped at two seconds.
      uiElement.Dispatcher.Invoke(DispatcherPriority.Render, TimeSpan.FromSeconds(2d), EmptyDelegate);
    }

    public static UIElement FadeFromTo(this UIElement uiElement, double fromOpacity, double toOpacity, int durationInMilliseconds, bool loopAnimation, bool showOnStart, bool collapseOnFinish)
    {
      TimeSpan duration = TimeSpan.FromMilliseconds(durationInMilliseconds);
      DoubleAnimation animator = new DoubleAnimation(fromOpacity, toOpacity, new Duration(duration));
      if (loopAnimation)
        animator.RepeatBehavior = RepeatBehavior.Forever;
      uiElement.BeginAnimation(UIElement.OpacityProperty, animator);
      if (showOnStart)
      {
        // Passing null removes any Visibility animation, which would otherwise override the local
        // Visible value.
        uiElement.ApplyAnimationClock(UIElement.VisibilityProperty, null);
        uiElement.Visibility = Visibility.Visible;
      }
      if (collapseOnFinish)
      {
        // The key frame sets Collapsed at the end of the fade. The animation holds that value
        // afterwards, so the element stays collapsed until this Visibility animation is removed.
        ObjectAnimationUsingKeyFrames animator2 = new ObjectAnimationUsingKeyFrames() { Duration = new Duration(duration) };
        animator2.KeyFrames.Add(new DiscreteObjectKeyFrame(Visibility.Collapsed, KeyTime.FromTimeSpan(duration)));
        uiElement.BeginAnimation(UIElement.VisibilityProperty, animator2);
      }
      return uiElement;
    }

    public static UIElement FadeIn(this UIElement uiElement, int durationInMilliseconds)
    {
      return uiElement.FadeFromTo(0d, 1d, durationInMilliseconds, false, true, false);
    }

    public static UIElement FadeOut(this UIElement uiElement, int durationInMilliseconds)
    {
      return uiElement.FadeFromTo(1d, 0d, durationInMilliseconds, false, false, true);
    }

    public static UIElement Animate(this UIElement uiElement, DependencyProperty targetProp, double to, int durationInMilliseconds)
    {
      // Starts from the current value, and NaN, such as from an unset Canvas.Left, becomes 0. The
      // cast requires targetProp to hold a double.
      double from = (double)uiElement.GetValue(targetProp);
      return uiElement.Animate(targetProp, double.IsNaN(from) ? 0d : from, to, durationInMilliseconds);
    }

    public static UIElement Animate(this UIElement uiElement, DependencyProperty targetProp, double from, double to, int durationInMilliseconds)
    {
      TimeSpan duration = TimeSpan.FromMilliseconds(durationInMilliseconds);
      DoubleAnimation animator = new DoubleAnimation(from, to, new Duration(duration));
      uiElement.BeginAnimation(targetProp, animator);
      return uiElement;
    }

    public static string InnerText(this InlineCollection inlines)
    {
      string innerText = "";
      foreach (Inline inline in inlines)
      {
        // Only top-level Run inlines add text, so text inside Bold or other spans is skipped. An
        // empty collection gives an empty string.
        if (inline.GetType() == typeof(Run))
        {
          innerText += ((Run)inline).Text;
        }
      }
      return innerText;
    }
  }
}
