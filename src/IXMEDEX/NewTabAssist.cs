using System.Net;
using System.Text;

namespace IXMEDEX;

/// <summary>
/// The remote-assistance entry points on the new tab page: one for the person
/// in front of the screen asking for help, one for whoever wants to give it.
/// </summary>
public static class NewTabAssist
{
	private const string AskHelpIcon = "<svg class=\"ico\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M14.5,8 A6.5,6.5 0 1 1 1.5,8 A6.5,6.5 0 1 1 14.5,8 Z M10.8,8 A2.8,2.8 0 1 1 5.2,8 A2.8,2.8 0 1 1 10.8,8 Z M3.4,3.4 L6,6 M12.6,3.4 L10,6 M3.4,12.6 L6,10 M12.6,12.6 L10,10\"/></svg>";
	private const string GiveHelpIcon = "<svg class=\"ico\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"M4,2.5 V11.5 L6.6,9.1 L8.4,13.1 L10,12.4 L8.2,8.5 H11.8 Z\"/></svg>";
	private const string HelperUrl = RemoteHelp.HelperPage;

	public static string Html()
	{
		// Every translated text goes through HtmlEncode because it lands in attributes and markup;
		// the icons and the address are constants and are inserted as they are.
		return new StringBuilder()
			.Append("<div class=\"assist\">")
			.Append("<button class=\"speed\" id=\"help\" title=\"").Append(WebUtility.HtmlEncode(L.T("Mostrar a sua IXMEDEX a alguém que a vai ajudar, com um código"))).Append("\">")
			.Append(AskHelpIcon).Append("<span>").Append(WebUtility.HtmlEncode(L.T("Pedir assistência remota"))).Append("</span></button>")
			.Append("<a class=\"speed\" style=\"text-decoration:none\" href=\"").Append(HelperUrl)
			.Append("\" title=\"").Append(WebUtility.HtmlEncode(L.T("Ajudar alguém que pediu ajuda na IXMEDEX (escrever o código dessa pessoa)"))).Append("\">")
			.Append(GiveHelpIcon).Append("<span>").Append(WebUtility.HtmlEncode(L.T("Dar assistência remota"))).Append("</span></a></div>")
			.ToString();
	}
}
