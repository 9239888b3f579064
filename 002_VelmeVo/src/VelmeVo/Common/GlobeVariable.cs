/*
 * Maps message numbers to the text shown in the start-game page's dialogs, labels and status line.
 * Callers cast a MessageType to int, and GetStringInfo casts it back. It returns a
 * NaUiData.ResourceUiText value for shared captions and a fixed Chinese string for the rest.
 * Members whose names end in _TITLE hold the body text of the dialogs and their partners hold the
 * heading, because the start-game page passes them as title then message.
 */
using NaUiData;

namespace VelmeVo.Common
{
    /// <summary>
    /// 开始游戏页的提示文字编号，经GlobeVariable.GetStringInfo((int)MessageType.X)取文字
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Members are numbered from 0 (OK) to 20 (TOU_RUNNING) in declaration order, so inserting
        /// one renumbers every member after it; callers that cast the member itself are unaffected.
        /// </summary>
        OK,
        MESSAGE_BUTTON_CANCEL,
        MESSAGE_BEGIN_SPEED,
        MESSAGE_SPEED_INFO,
        MESSAGE_ERROR_GAME_INSTALLPATH,
        MESSAGE_ERROR_GAME_INSTALLPATH_TITLE,
        MESSAGE_SELECT_GAME_PATH_FILTER,
        MESSAGE_INSTALLPATH_NOT_RIGHT,
        MESSAGE_INSTALLPATH_NOT_RIGHT_TITLE,
        MESSAGE_NOT_SELECT_INSTALLPATH,
        MESSAGE_NOT_SELECT_INSTALLPATH_TITLE,
        MESSAGE_ERROR_GAME_CUREVERSION,
        MESSAGE_ERROR_GET_LOCAL_VESION_INFO,
        MESSAGE_VERSION_NOT_SAME,
        MESSAGE_LOGIN_TITLE_ERROR,
        MESSAGE_LOGIN_OR_REGISTER_ERROR,
        MESSAGE_UPDATE_FAIL_TITLE,
        SPEED_UPDATEING_GAME_INFO,
        SPEED_START_GAME,
        SPEED_STARTOK,
        TOU_RUNNING,
    }

    /// <summary>
    /// 界面文字：NaUiData.ResourceUiText中已有的取资源，其余在此给出
    /// </summary>
    public static class GlobeVariable
    {
        public static string GetStringInfo(int type)
        {
            switch ((MessageType)type)
            {
                case MessageType.OK: return ResourceUiText.MB_BTN_YES;
                case MessageType.MESSAGE_BUTTON_CANCEL: return ResourceUiText.MB_BTN_CANCEL;
                case MessageType.MESSAGE_BEGIN_SPEED: return ResourceUiText.Start;
                case MessageType.MESSAGE_SPEED_INFO: return "正在检查游戏版本，请稍候";
                case MessageType.MESSAGE_ERROR_GAME_INSTALLPATH: return "未找到游戏安装路径";
                case MessageType.MESSAGE_ERROR_GAME_INSTALLPATH_TITLE: return "请选择游戏的启动程序";
                // OpenFileDialog的Filter，后面接游戏的文件名
                case MessageType.MESSAGE_SELECT_GAME_PATH_FILTER: return "游戏程序|";
                case MessageType.MESSAGE_INSTALLPATH_NOT_RIGHT: return "游戏路径不正确";
                case MessageType.MESSAGE_INSTALLPATH_NOT_RIGHT_TITLE: return "所选文件不是该游戏的启动程序";
                case MessageType.MESSAGE_NOT_SELECT_INSTALLPATH: return ResourceUiText.MB_TTL_HINT;
                case MessageType.MESSAGE_NOT_SELECT_INSTALLPATH_TITLE: return "未选择游戏安装路径";
                case MessageType.MESSAGE_ERROR_GAME_CUREVERSION: return "无法获取游戏的最新版本";
                case MessageType.MESSAGE_ERROR_GET_LOCAL_VESION_INFO: return "无法读取本地游戏版本";
                case MessageType.MESSAGE_VERSION_NOT_SAME: return "本地游戏版本与服务器不一致，请先更新游戏";
                case MessageType.MESSAGE_LOGIN_TITLE_ERROR: return "该操作需要登录";
                case MessageType.MESSAGE_LOGIN_OR_REGISTER_ERROR: return "请先登录或注册";
                case MessageType.MESSAGE_UPDATE_FAIL_TITLE: return ResourceUiText.MB_TTL_SPEED_FAILED;
                case MessageType.SPEED_UPDATEING_GAME_INFO: return "正在更新游戏信息";
                // SPEED_START_GAME and SPEED_STARTOK give the Start and Stop captions that the
                // page uses as its speed-up status text.
                case MessageType.SPEED_START_GAME: return ResourceUiText.Start;
                case MessageType.SPEED_STARTOK: return ResourceUiText.Stop;
                case MessageType.TOU_RUNNING: return ResourceUiText.Starting;
                // Numbers outside 0–20, such as -1 or 21, give an empty string instead of
                // throwing.
                default: return "";
            }
        }
    }
}
