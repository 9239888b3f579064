// Stand-in for the MSHTML COM interop assembly (Microsoft.mshtml.dll), which is not on these
// machines. It holds only the members WebBrowserUtils.HiddenScroll uses, so the program builds;
// VelmeVo.csproj uses the real interop assembly instead whenever it is installed (Windows).
namespace mshtml
{
    public interface HTMLDocument
    {
        IHTMLElement documentElement { get; }

        IHTMLElement body { get; }
    }

    public interface IHTMLElement
    {
        IHTMLStyle style { get; }

        void setAttribute(string strAttributeName, object AttributeValue, int lFlags);
    }

    public interface IHTMLStyle
    {
        string overflow { get; set; }
    }
}
