/*
 * Defines the client language, the speedup mode that App.Init maps to the engine's load mode, and
 * the choice of WebClient used for downloads.
 */
namespace LanveRix.Models
{
    /// <summary>
    /// 客户端语言。0（未设置）时向web发送的lang取资源DisabledTip，中文发送zh_cn
    /// </summary>
    public enum Language
    {
        Chinese = 1
    }

    /// <summary>
    /// 加速模式：驱动、LSP、LST，与BribetroFD.FDMode的IP、Lsp、Lst对应
    /// </summary>
    public enum SpeedupMode
    {
        Driver = 0,
        Lsp = 1,
        Lst = 2
    }

    /// <summary>
    /// 下载用的WebClient：WebClient为系统默认，LanveRixClient为带连接超时的NaTools.Tools.MyWebClient
    /// </summary>
    internal enum WebClientType
    {
        WebClient,
        LanveRixClient
    }
}
