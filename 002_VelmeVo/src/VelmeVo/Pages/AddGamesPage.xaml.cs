/*
 * Lists games from the main window's library or its search results. On a click, the chosen game is
 * added to the local list once and saved, then its start page is opened through the main view
 * model's command.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using VelmeVo.Infos;

namespace VelmeVo.Pages
{
    /// <summary>
    /// 添加游戏页：0显示游戏库（MainGameLibraryList），1显示搜索结果（ViewGameLibraryList）。
    /// 点选一个游戏即加入本地游戏列表并保存，然后打开它的开始游戏页
    /// </summary>
    public partial class AddGamesPage : Page
    {
        private MainWindow View;

        public AddGamesPage(MainWindow view, int type)
        {
            InitializeComponent();
            View = view;
            // Any type other than 0 shows the search results.
            GamesItemsControl.ItemsSource = type == 0 ? view.MainGameLibraryList : view.ViewGameLibraryList;
        }

        private void GameButton_Click(object sender, RoutedEventArgs e)
        {
            GameInfo game = (GameInfo)((Button)sender).Tag;
            // 不是目录中的游戏（固定的会员条目，NewType 0）打开会员页
            if (game.NewType != 1)
            {
                Process.Start(mDefine.Vip_URL);
                return;
            }
            // Duplicates are matched by Name only, so a game that is already added is neither
            // added nor saved again, but it is still opened.
            bool isFind = false;
            foreach (GameInfo info in View.LocalGameList)
            {
                if (info.Name == game.Name)
                {
                    isFind = true;
                    break;
                }
            }
            if (!isFind)
            {
                View.LocalGameList.Add(game);
                View.SaveGameConfig();
            }
            View.ViewModel.GameButtonCommand.Execute(game.Name);
        }
    }
}
