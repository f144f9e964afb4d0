/*
 * XAML markup extension: markup passes a key string, and the property receives whatever L.T
 * returns for it.
 */
using System;
using System.Windows.Markup;

namespace IXMEDEX
{
   public sealed class TExtension : MarkupExtension
   {
      private string key;

      public TExtension(string text)
      {
         key = text;
      }

      public override object ProvideValue(IServiceProvider serviceProvider)
      {
         // serviceProvider is not used; the key stored by the constructor is passed as is.
         return L.T(key);
      }
   }
}
