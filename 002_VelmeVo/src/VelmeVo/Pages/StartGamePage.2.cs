/*
 * Handles the game page's start/stop command and the background loops that watch a running
 * acceleration. StartGameButtonExecute branches on b_Speeding. When it is set, the method stops
 * the accelerator, reverts per-game changes through Off_H1Z1, Off_BAOLEIZHIYE, UpdateConfigFiles
 * or NCSoft_kr_off, moves the game to the front of LocalGameList and recomputes
 * mDefine.Speed_Mode. When it is clear, the method checks the SDK login and the YYChannel match,
 * then runs either the Chinese-version launchers or StartGameButtonExecute_Normal. Listen picks
 * Listen_l3 or Listen_L2 from mDefine.SDK_L3, and each polls traffic counters every 2 seconds
 * while b_Speeding stays true. The button handler and these loops share b_Speeding and the mDefine
 * flags, so clearing b_Speeding in the handler is what lets the loops finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VelmeVo.Common;
using VelmeVo.Infos;
using VelmeVo.SubWindows;
using VelmeVo.Utils;

using System.Data.OleDb;
using Microsoft.Win32;
using VelmeVo.hanhua.NCSoft;
using System.Runtime.CompilerServices;

using System.Runtime.Remoting;
using System.Windows.Threading;



namespace VelmeVo.Pages
{
    /// <summary>
    /// StartGamePage.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class StartGamePage : Page
    {
        #region Nested Type : StartGameViewModel
        private partial class StartGamePageViewModel : BinderBase
        {
           
            #region Commands



            /// <summary>
            /// Launches start.exe from the working directory and returns 1. If the file is absent
            /// it shows a dialog, opens the tools download link on YES, and returns 0 for either
            /// answer.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            private int Off_START()
            {
                // File.Exists resolves the bare name against Environment.CurrentDirectory, the
                // same base Path.Combine uses below, so the check and the launch refer to the same
                // file unless the working directory changes in between.
                if (File.Exists("start.exe"))
                {
                    var startinfo1 = new System.Diagnostics.ProcessStartInfo();

                    startinfo1.FileName = System.IO.Path.Combine(
                            Environment.CurrentDirectory,
                            "start.exe");

                    startinfo1.WindowStyle = ProcessWindowStyle.Normal;
                    // Process.Start does not wait for the child to run, so 1 only means the launch
                    // call returned without throwing; a launch failure surfaces as an exception to
                    // the caller.
                    System.Diagnostics.Process.Start(startinfo1);
                    return 1;
                }
                else
                {
                    // ShowDialog blocks until the user answers; only Results.YES opens the
                    // download page, and every other result just logs.
                    MessageWindow.Results results = MessageWindow.ShowDialog(ParentWindow, " start.exe 파일이 발견되지 않습니다. , \n 앱을 다시 설치해 주세요. 해결이 되지 않는 경우, \n 귀하의 파일이 격리되었는지 더블 검사하기 위해서는 도구를 사용해야 합니다.", "파일이 발견되지 않음 !!!", "가속기 정지");

                    if (results == MessageWindow.Results.YES)
                    {
                        FileHelpUtils.Log("설치 파일 확인");
                        // Passing a link to Process.Start hands it to the shell's default handler;
                        // the method still returns 0 because nothing was started from the local
                        // folder.
                        Process.Start("https://files.example/downloads/tools.zip");
                        return 0;

                    }
                    else
                    {
                        FileHelpUtils.Log("파일을 확인하고 닫습니다 !");
                        return 0;
                    }
                }
            }





            /// <summary>
            /// Launches bhzy.exe with this process's id and the logged-in user name, returning 1; a
            /// missing file gives the same YES/other dialog as Off_START and a result of 0.
            /// StartGameButtonExecute calls this on the stop path for the gid_BAOLEI_* ids and
            /// ignores the result.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            private int Off_BAOLEIZHIYE()
            {
                if (File.Exists("bhzy.exe"))
                {
                    var startinfo1 = new System.Diagnostics.ProcessStartInfo();

                    startinfo1.FileName = System.IO.Path.Combine(
                            Environment.CurrentDirectory,
                            "bhzy.exe");

                    // Arguments are space-separated, process id first and user name second; for
                    // example, pid 4120 and user kim produce "4120 kim".
                    int processid = System.Diagnostics.Process.GetCurrentProcess().Id;
                    startinfo1.Arguments = processid + " " + ParentWindow.ViewModel.User.UserName;
                    // The complete argument string, user name included, goes into the log before
                    // launch.
                    FileHelpUtils.Log(startinfo1.Arguments);
                    startinfo1.WindowStyle = ProcessWindowStyle.Normal;
                    System.Diagnostics.Process.Start(startinfo1);
                    return 1;
                }
                else
                {

                    MessageWindow.Results results = MessageWindow.ShowDialog(ParentWindow, "의 bhzy.exe 를 가속도계의 동일한 폴더에 넣습니다. , \n 조합법칙: 중국어는 상용 발사체 영어버전을 곱한다. \n 설치 디렉터리: 무적화 깊은 우물 중독 \n 오류해결 하이퍼텍스트 및 이유", "노프로그램 안전 저하 !!!", "가속기 정지");

                    if (results == MessageWindow.Results.YES)
                    {
                        FileHelpUtils.Log("설치 파일 확인");
                        Process.Start("https://files.example/downloads/tools.zip");
                    }
                    else
                    {
                        FileHelpUtils.Log("파일을 확인하고 닫습니다 !");
                    }

                }

                // One shared return of 0 covers both dialog answers; only the launch branch
                // returns 1 early.
                return 0;
            }




            /// <summary>
            /// Launches h1z1.exe with only the user name as its argument and returns 1; a missing
            /// file shows a dialog, optionally opens the download link, and returns 0.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            private int Off_H1Z1()
            {
                if (File.Exists("h1z1.exe"))
                {
                    var startinfo1 = new System.Diagnostics.ProcessStartInfo();


                    startinfo1.FileName = System.IO.Path.Combine(
                            Environment.CurrentDirectory,
                            "h1z1.exe");

                    // The argument starts with a space and carries no process id, so user kim
                    // gives " kim", unlike Off_BAOLEIZHIYE.
                    startinfo1.Arguments = " " + ParentWindow.ViewModel.User.UserName;
                    FileHelpUtils.Log(startinfo1.Arguments);
                    startinfo1.WindowStyle = ProcessWindowStyle.Normal;
                    System.Diagnostics.Process.Start(startinfo1);
                    return 1;
                }
                else
                {

                    MessageWindow.Results results = MessageWindow.ShowDialog(ParentWindow, "의 h1z1.exe을 가속도계의 동일한 폴더에 넣습니다. , \n 조합법칙: 중국어는 상용 발사체 영어버전을 곱한다. \n 설치 디렉터리: 생존 H1Z1 \n 오류해결 하이퍼텍스트 및 이유", "H1Z1 보안보호 !!!", "가속기 정지");

                    if (results == MessageWindow.Results.YES)
                    {
                        FileHelpUtils.Log("설치 파일 확인");
                        Process.Start("https://files.example/downloads/tools.zip");
                    }
                    else
                    {
                        FileHelpUtils.Log("파일을 확인하고 닫습니다 !");
                    }

                }

                return 0;
            }





            // 시작 게임
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            private void StartGameButtonExecute(Object param)
            {
                
                #region 게임 시작 명령 
                // Everything below is one try block. Any exception from either the stop or start
                // path is logged and swallowed, and the finally block always restores the cursor,
                // so a failure midway leaves b_Speeding and mDefine in whatever state they had
                // reached.
                try{

                // SDK_Error is cleared at the start of both paths; Listen_l3 sets it back to true
                // only when it shuts acceleration down itself.
                mDefine.SDK_Error = false;
                    

                // 가속화 정지 
                if(b_Speeding == true)
                {
                    // b_Speeding is cleared before StopSpeed; the Listen loops test it at the top
                    // of each 2-second pass and leave their while loops once they see it false.
                    b_Speeding = false;

                    FileHelpUtils.Log("가속화 탈퇴, 청");
                    AcceleratorUtils.StopSpeed();

                    // Reverting game changes needs both is_China and is_China_Setting equal to 1,
                    // the same pair the start path tests together with is_China_Show.
                    if (Game.is_China == 1 && Game.is_China_Setting == 1)
                    {

                        //NCSoft_kr
                        if (Game.GameId == mDefine.gid_Jianling_k)
                        {
                           // NCSoft_kr_off only needs the installation path, so it runs even when
                           // LocalVersion is null, unlike the reverts below.
                           if(Game.InstallationPath != null)
                            {
                                //刪除NCSoft
                                VelmeVo.hanhua.NCSoft.NCSoft NCSoft_kr_s = new VelmeVo.hanhua.NCSoft.NCSoft();
                                NCSoft_kr_s.NCSoft_kr_off(Game.InstallationPath);


                            }
                           
                        }
                           

                        // The remaining reverts require both InstallationPath and LocalVersion; if
                        // either is null, nothing is undone for these ids.
                        if ( Game.InstallationPath != null && Game.LocalVersion != null)
                        {                                                       

                            //H1Z1
                            if (Game.GameId == mDefine.gid_HIZ1_u || Game.GameId == mDefine.gid_HIZ1_j || Game.GameId == mDefine.gid_HIZ1_ao || Game.GameId == mDefine.gid_HIZ1_o)
                            {
                                // The return value is dropped, so a missing h1z1.exe only produces
                                // its dialog and the stop path carries on.
                                Off_H1Z1();


                            }

                            if (Game.GameId == mDefine.gid_BAOLEI_j || Game.GameId == mDefine.gid_BAOLEI_u || Game.GameId == mDefine.gid_BAOLEI_o || Game.GameId == mDefine.gid_BAOLEI_ao)
                            {

                                Off_BAOLEIZHIYE();


                            }

                            if (Game.GameId == mDefine.gid_LOL_j)
                            {
                                // The second argument matches the start path for the same id:
                                // gid_LOL_j uses 3, gid_LOL_u uses 2, and gid_LOL_k uses 1 through
                                // UpdateConfigFiles_kr_New.
                                UpdateConfigFiles(2, 3);
                            }

                            if (Game.GameId == mDefine.gid_LOL_u)
                            {
                                UpdateConfigFiles(2, 2);
                            }

                       
                            if (Game.GameId == mDefine.gid_LOL_k)
                            {
                                UpdateConfigFiles_kr_New(2, 1);
                            }



                        }

                    }




                    // is_SpeedNow is reset, and the first LocalGameList entry whose Name equals
                    // this game's Name has its RunningName cleared; the break means a later entry
                    // with the same name keeps its RunningName.
                    Game.is_SpeedNow = 0;
                    for (int i = 0; i < ParentWindow.LocalGameList.Count; i++)
                    {
                        if (ParentWindow.LocalGameList[i].Name == Game.Name)
                        {
                            ParentWindow.LocalGameList[i].RunningName = "";
                            break;
                        }
                    }

                    // Remove followed by Insert at index 0 moves this game to the top of the list,
                    // so the last stopped game shows first.
                    ParentWindow.LocalGameList.Remove(Game);//램의 원소 제거
                    ParentWindow.LocalGameList.Insert(0, Game);//램 원소삽입

                    // This dialog is informational only; its result is not read.
                    MessageWindow.ShowDialog(ParentWindow, "가속화를 시작합니다.", "사용자 요청으로 종료", "[ 확인 ]");


                    // User_Info is checked first, so User_Info 1 overrides any User_Type. Types 2
                    // and 3 get their own labels, and every other type, 4 included, gets the same
                    // label as User_Info 1.
                    if (mDefine.User_Info == 1)
                    {
                        this.Speed_Type_Information = "|사용자 표시가 없는 보안 모드| 가속 중";
                    }
                    else if (mDefine.User_Type == 2)
                    {

                        //월간
                        this.Speed_Type_Information = "|월회원 보안모드| 가속 중";

                    }
                    else if (mDefine.User_Type == 3)
                    {
                        //년도별
                        this.Speed_Type_Information = "|연간 회원 보안모드| 가속 중";


                    }
                    else
                    {
                        this.Speed_Type_Information = "|사용자 표시가 없는 보안 모드| 가속 중";
                    }


                    // The mode is derived in a fixed order: type 4 gives 0, type 2 gives 2, type 3
                    // gives 3, and then type 4 or User_Info 1 forces 0. For example, User_Type 3
                    // with User_Info 1 ends at 0. Other types leave the previous value in place.
                    if (mDefine.User_Type == 4)
                    {

                        mDefine.Speed_Mode = 0;

                    }


                    if (mDefine.User_Type == 2) {

                        mDefine.Speed_Mode = 2;
                    }

                    if (mDefine.User_Type == 3)
                    {

                        mDefine.Speed_Mode = 3;

                    }


                    if (mDefine.User_Type == 4 || mDefine.User_Info == 1)
                    {

                        mDefine.Speed_Mode = 0;
                    }


                    // A value of 1, which only the YY-matched start sets, is dropped to 0, so
                    // Speed_Mode never stays 1 after a stop.
                    if (mDefine.Speed_Mode == 1)
                    {
                        mDefine.Speed_Mode = 0;
                    }
                }
                else
                {
                    // Start path. Every early return below leaves b_Speeding false and skips both
                    // the Chinese-version launchers and StartGameButtonExecute_Normal.
                    FileHelpUtils.Log("가속화를 시작합니다.");

                  
                    //로컬 SDK 초기화가 비정상이면 가속을 시작하지 않습니다.
                    if (mDefine.SDK_login == false)
                    {
                        // With no SDK login the start is refused: both dialog answers log the same
                        // text, the failure status is shown, and the method returns before any
                        // mode work.
                        MessageWindow.Results results3;

                        results3 = MessageWindow.ShowDialog(ParentWindow, "현재 로그인 초기화가 정상적이지 않아 게임 가속이 불가능합니다., \n 시각이 동기화되지 않았일 수 있으니, 가속기를 다시 시작할 수 있습니다. \n 다른 문제가 있는 경우, 두 번째 원격 접근 기능을 사용하여 시정하기 위해서는 연락하시기 바랍니다. ≦확인z = ", "초기화 로컬 계정 !", "[ 확인 ]");

                        if (results3 == MessageWindow.Results.YES)
                        {
                            FileHelpUtils.Log("알림, 외장 링크 닫기");
                        }
                        else {

                            FileHelpUtils.Log("알림, 외장 링크 닫기");

                        }



                        SpeedInformation = "가속화에 실패했습니다.";
                        return;


                    }


                    //오류 코드 초기화
                    mDefine.SDK_Error = false;

                    // Same mode derivation as the stop path; the YY match further down can still
                    // raise the result to 1.
                    if (mDefine.User_Type == 4)
                    {

                        mDefine.Speed_Mode = 0;

                    }


                    if (mDefine.User_Type == 2) {

                        mDefine.Speed_Mode = 2;
                    }

                    if (mDefine.User_Type == 3)
                    {

                        mDefine.Speed_Mode = 3;

                    }


                    // Free users (type 4) and User_Info 1 must pass a YY check before starting;
                    // other types go straight to the Chinese-version or normal start.
                    if (mDefine.User_Type == 4 || mDefine.User_Info == 1)
                    {

                        mDefine.Speed_Mode = 0;

                        FileHelpUtils.Log("udp0 무료 속도 가속기 ");


                        // When Game_YYID equals 9999999, no channel comparison happens; the
                        // StartGameFromNon dialog decides instead, with result 0 continuing and
                        // anything else returning.
                        if (Game.Game_YYID == 9999999)
                        {


                            FileHelpUtils.Log("무료 가속도계: Game_YYID 값이 기본값입니다.");

                            int results = (int)StartGameFromNon.MyShowDialog(ParentWindow);

                            if (results == 0)
                            {

                                FileHelpUtils.Log("OK를 클릭하고 가속화를 종료합니다.");
                            }
                            else
                            {

                                FileHelpUtils.Log(" Cancel 클릭실패!");

                                return;
                            }

                        }
                        else
                        {


                            // GetYYChannel refreshes YYChannel first. YY_Info is YY_Start with the
                            // game's id appended, so a YY_Start of "ab" and id 123 give "ab123".
                            GetYYChannel();

                            string GameYyid = Game.Game_YYID.ToString();

                            mDefine.YY_Info = mDefine.YY_Start + GameYyid;


                            FileHelpUtils.Log("유니콘 데스 튜터리얼 제목: ");

                            FileHelpUtils.Log(mDefine.YY_Info);


                            // The literal text "null" marks a channel that could not be read; it
                            // is a string comparison, not a null-reference check.
                            if (YYChannel == "null")
                            {
                                //채팅방 닉네임이 "null"이면.
                            
                                FileHelpUtils.Log("트랜스-가속기: YY ");
                                int results = (int)StartGameFromFree.MyShowDialog(ParentWindow);

                                if (results == 0)
                                {

                                    FileHelpUtils.Log("OK를 클릭하고 가속화를 종료합니다.");
                                }
                                else
                                {

                                    FileHelpUtils.Log(" Cancel 클릭실패!");

                                    return;
                                }

                            }
                            else
                            {

                                // string.Compare returns 0 only for equal text, for example id 123
                                // against channel "123". A match sets Speed_Mode to 1, which makes
                                // Listen_l3 keep re-checking the channel while running.
                                int results2 = string.Compare(GameYyid, YYChannel);
                                if (results2 == 0)
                                {

                                    FileHelpUtils.Log("가속기-쿠워로그인-채팅방 닉네임은 게임코어의 버라이어티와 일치합니다.");

                                    mDefine.Speed_Mode = 1;


                                    // A matched channel reuses the yearly-member status text.
                                    this.Speed_Type_Information = "|연간 회원 보안모드| 가속 중";



                                }
                                else {


                                    FileHelpUtils.Log("무료네임 가속화 계정 번호를 조정합니다.");

                                    // A mismatched channel gets the same StartGameFromFree dialog
                                    // as an unread one: 0 continues and any other result returns.
                                    int results = (int)StartGameFromFree.MyShowDialog(ParentWindow);

                                    if (results == 0)
                                    {

                                        FileHelpUtils.Log("OK를 클릭하고 가속화를 종료합니다.");
                                    }
                                    else
                                    {

                                        FileHelpUtils.Log(" Cancel 클릭실패!");

                                        return;
                                    }




                              }

                            }



                        }

                    }


                    // The Chinese-version branch needs is_China, is_China_Setting and
                    // is_China_Show all equal to 1; any other combination starts through
                    // StartGameButtonExecute_Normal.
                    if ( (Game.is_China == 1 && Game.is_China_Setting == 1) && Game.is_China_Show == 1)
                    {
                        SpeedInformation = "중화항구/대만 중국어화를 동시에 표시, 대조 예정";


                        MessageWindow.Results results4;
                        // Only YES continues. Any other answer sets the failure text and returns
                        // before any per-game launcher runs.
                        results4 = MessageWindow.ShowDialog(ParentWindow, "주의: 당신이 선택한 게임은 공식 플랫폼에 중국어로 된 버전입니다., 게임이 중국어로 완전히 번역되지 않을 수 있습니다., \n 실제 캡처 기능이 사용되지 않을 수 있습니다., 전자상거래 가속 조항: 중국어 가속 게임 입니다..,\n문의: QQ 10000000", "Warning: 선두의 중국어 번역본.", "[ 확인 ]");



                        if (results4 == MessageWindow.Results.YES)
                        {
                            FileHelpUtils.Log("닫기 알림, 외부 링크 확인 ETC");



                        }
                        else {

                            FileHelpUtils.Log("닫기 알림, 외부 링크 확인 ETC");

                            SpeedInformation = "가속화에 실패했습니다.";
                            return;
                        }



                        // GameTypes_longcq becomes true when the launcher for this id returns 1.
                        // Each id group is tested on its own, and an id outside every group leaves
                        // it false, so no SDK message or timing dialog follows and the status
                        // keeps the Chinese-version text.
                        bool GameTypes_longcq = false;

                        if (Game.GameId == mDefine.gid_Jianling_k)
                        {

                            // Each group sets the status to started or failed from the launcher's
                            // result; a failed launcher does not return early, so later groups are
                            // still tested.
                            if (this.StartGameButtonExecute_IsChinesize_NCSoft_kr(param) == 1)
                            {

                                SpeedInformation = "가속화를 시작합니다.";


                                GameTypes_longcq = true;

                            }
                            else 
                            {
                                SpeedInformation = "가속화에 실패했습니다.";


                            }


                        }

                        if (Game.GameId == mDefine.gid_START_u || Game.GameId == mDefine.gid_START_r || Game.GameId == mDefine.gid_START_o)
                        {

                            if (this.StartGameButtonExecute_IsChinesize_START(param) == 1)
                            {

                                SpeedInformation = "가속화를 시작합니다.";


                                GameTypes_longcq = true;

                            }
                            else
                            {

                                SpeedInformation = "가속화에 실패했습니다.";

                            }




                        }

                        //H1Z1
                        if (Game.GameId == mDefine.gid_HIZ1_u || Game.GameId == mDefine.gid_HIZ1_j || Game.GameId == mDefine.gid_HIZ1_ao || Game.GameId == mDefine.gid_HIZ1_o)
                        {

                            if (this.StartGameButtonExecute_IsChinesize_H1Z1(param) == 1)
                            {

                                SpeedInformation = "가속화를 시작합니다.";


                                GameTypes_longcq = true;

                            }
                            else
                            {

                                SpeedInformation = "가속화에 실패했습니다.";


                            }




                        }

                        if (Game.GameId == mDefine.gid_BAOLEI_j || Game.GameId == mDefine.gid_BAOLEI_u || Game.GameId == mDefine.gid_BAOLEI_o || Game.GameId == mDefine.gid_BAOLEI_ao)
                        {

                            if (this.StartGameButtonExecute_IsChinesize_BAOLEIZHIYE(param) == 1)
                            {

                                SpeedInformation = "가속화를 시작합니다.";


                                GameTypes_longcq = true;

                            }
                            else
                            {

                                SpeedInformation = "가속화에 실패했습니다.";

                            }




                        }

                        // KR LOL
                        if (Game.GameId == mDefine.gid_LOL_k)
                        {

                            // The LOL ids share one launcher, passing 1, 2 and 3 for k, u and j;
                            // the stop path reverts with the same numbers.
                            if (this.StartGameButtonExecute_IsChinesize(param,1) == 1)
                            {

                                SpeedInformation = "가속화를 시작합니다.";


                                GameTypes_longcq = true;

                            }
                            else
                            {

                                SpeedInformation = "가속화에 실패했습니다.";

                            }




                        }

                        if (Game.GameId == mDefine.gid_LOL_u)
                        {

                            if (this.StartGameButtonExecute_IsChinesize(param, 2) == 1)
                            {

                                SpeedInformation = "가속화를 시작합니다.";


                                GameTypes_longcq = true;

                            }
                            else
                            {

                                SpeedInformation = "가속화에 실패했습니다.";

                            }




                        }

                        if (Game.GameId == mDefine.gid_LOL_j)
                        {

                            if (this.StartGameButtonExecute_IsChinesize(param,3) == 1)
                            {

                                SpeedInformation = "가속화를 시작합니다.";


                                GameTypes_longcq = true;

                            }
                            else
                            {

                                SpeedInformation = "가속화에 실패했습니다.";

                            }




                        }


                        if (GameTypes_longcq == true)
                        {

                            // L3_SendChinesizeType is sent only after a launcher succeeded. The
                            // two dialogs that follow have identical text and differ only in
                            // title, one for the gid_HIZ1_* and gid_BAOLEI_* ids and one for the
                            // rest.
                            AcceleratorUtils.L3_SendChinesizeType(Game.GameId);


                            if (Game.GameId == mDefine.gid_HIZ1_u || Game.GameId == mDefine.gid_HIZ1_j || Game.GameId == mDefine.gid_HIZ1_ao || Game.GameId == mDefine.gid_HIZ1_o || Game.GameId == mDefine.gid_BAOLEI_j || Game.GameId == mDefine.gid_BAOLEI_u || Game.GameId == mDefine.gid_BAOLEI_o || Game.GameId == mDefine.gid_BAOLEI_ao)
                            {

                                MessageWindow.ShowDialog(ParentWindow, "휴대폰의 스타트 가속도계를 발사하는 데 시간이 필요합니다.. , \n스타트 가속도계 응답 중.(꺼짐 상태가 아닌 경우 꼭 - 확인을 클릭하십시오)정상적으로는 10초이 필요함.. , \n몇초에 가속화될걸로 전송-open중국어화로 지정된 프로그램과 의 중국어 채팅 기능.,", "가속화 시간 안내", "[ 확인 ]");



                            }
                            else {


                                MessageWindow.ShowDialog(ParentWindow, "휴대폰의 스타트 가속도계를 발사하는 데 시간이 필요합니다.. , \n스타트 가속도계 응답 중.(꺼짐 상태가 아닌 경우 꼭 - 확인을 클릭하십시오)정상적으로는 10초이 필요함.. , \n몇초에 가속화될걸로 전송-open중국어화로 지정된 프로그램과 의 중국어 채팅 기능.,", "Boot 가속화 !", "[ 확인 ]");


                            }

                        }

                    }
                    else
                    {

                         // Any game not flagged for the Chinese version starts here, after the
                         // same login and YY checks.
                         StartGameButtonExecute_Normal(param);

                     }

                }



                }
                catch(Exception e)
                {
                    // The exception text goes to the log and is not rethrown, so the command
                    // binding never sees a failure.
                    FileHelpUtils.Log("오류 메시지" + e.ToString());
                }
                    finally
                {

                    // The cursor is reset on every exit route, early returns included, because
                    // they all pass through finally.
                    ParentWindow.Cursor = Cursors.Arrow;

                }

                #endregion

            }




            /// <summary>
            /// Shows a fixed notice through the standard WPF MessageBox instead of MessageWindow;
            /// the returned result is not used.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            public void MessageBoxInfo()
            {
                MessageBox.Show("이 게임은 공식 플랫폼의 중국어판에 가깝습니다. , \nIS 튜터리얼을 탐색하는 내용이 지정된 플랫폼 중국어 시스템 및 게임의 기능을 캡처하지 않을 수 있습니다., \n정상적으로 가속화 중국어 채팅 및 게임의 기능을 수행하지 않을 수 있습니다.♤");
            }




            /// <summary>
            /// Runs the selected loop on the calling thread and returns only when that loop ends,
            /// up to one 2-second sleep after b_Speeding is cleared; Listen_l3 may instead
            /// terminate the process.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            public void Listen()
            {

                // SDK_L3 picks the listener: the L3 one reads counters through SDK_Bribetro, the
                // other through the B5 calls.
                if(mDefine.SDK_L3 == true)
                {

                    Listen_l3();

                }
                else
                {

                    Listen_L2();

                }
                
            }


            /// <summary>
            /// Polls every 2 seconds while b_Speeding is true and stops early when ExitSpeed
            /// reports true. A counter of zero or less leaves its displayed value unchanged, so the
            /// page keeps the last positive reading.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            public void Listen_L2()
            {
                // 가속화된
                bool isExitThread = false;

                int recvByte = 0;
                int sendByte = 0;

                while(b_Speeding)
                {

                    // 종료
                    isExitThread = AcceleratorUtils.ExitSpeed();
                    // ExitSpeed is checked before the counters are read, so once it reports an
                    // exit, that pass updates no values.
                    if (isExitThread == true)
                        break;



                    //데이터를 수신하다.
                    recvByte = 0;
                    recvByte = AcceleratorUtils.B5_RecvByte();
                    if(recvByte > 0)
                    {
                        SendByte = recvByte.ToString();
                    }




                    //数据송신하다.
                    sendByte = 0;
                    sendByte = AcceleratorUtils.B5_SendByte();
                    if (sendByte > 0)
                    {
                        RecvByte = sendByte.ToString();
                    }



                    // The 2-second sleep sets both the refresh rate and the longest delay before a
                    // cleared b_Speeding is noticed.
                    Thread.Sleep(2000);

                }



                // 가속화 종료
                b_Speeding = false;

                // Either way out of the loop, including a user stop, clears b_Speeding and shows
                // the failure text.
                this.SpeedInformation = "가속화에 실패했습니다.";

            }


            /// <summary>
            /// Works like Listen_L2 but reads counters from an SDK_Bribetro instance. In Speed_Mode
            /// 1 it re-reads YYChannel every 150 passes, about 300 seconds at 2 seconds each. If
            /// checkClose is set when the loop ends, it stops the accelerator, reports the reason,
            /// sets SDK_Error and exits the process.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            public void Listen_l3()
            {
                // 가속화된
       
                bool isExitThread = false;//정지실패

                int recvByte = 0;
                int sendByte = 0;

                // checkClose is set by ExitSpeed, by a failed channel check, and also at the start
                // of every 150-pass check in Speed_Mode 1. It is never reset, so once true, any
                // later end of the loop leads to the shutdown block.
                bool checkClose = false;//닫음확인

                int i = 0;
                // yyMatchCount counts successful channel matches in this call, so Send_YY_Info
                // fires only on the first one.
                int yyMatchCount = 0;

                // A single SDK_Bribetro serves every pass, so both counters are read from the same
                // instance.
                VelmeVo.SDK.SDK_Bribetro  sdk=new SDK.SDK_Bribetro();
                while (b_Speeding) {


                    isExitThread = AcceleratorUtils.ExitSpeed();
                    if (isExitThread == true) {
                        FileHelpUtils.Log("SDK 함수 Exit 가속화 중지");
                        checkClose = true;
                        break;
                    }



                    //수신 Long
                    recvByte = 0;
                    recvByte = (int)sdk.L3_RecvByte();
                    if (recvByte > 0)
                    {
                        SendByte = recvByte.ToString();
                    }




                    //송신 Long
                    sendByte = 0;
                    sendByte = (int)sdk.L3_SendByte();

                    if (sendByte > 0)
                    {
                        RecvByte = sendByte.ToString();
                    }
                    



                    // The channel check runs only in Speed_Mode 1, which the start path sets
                    // solely when the YY channel matched.
                    if (mDefine.Speed_Mode == 1)
                    {
                        //150회 반복마다 채팅방 닉네임 정보가 게임과 같은지 확인합니다.

                        if (i >= 150)
                        {

                            checkClose = true;
                            i = 0;
                            // i goes back to 0 before the check, and the i++ below makes it 1, so
                            // the next check comes 150 passes later.
                            GetYYChannel();

                            if (YYChannel == "null")
                            {
                                //채팅방 닉네임이 "null"이면.
                                FileHelpUtils.Log("채널 정보가 레이더를 통과하지 못하고 다운됩니다.");

                                // An unread channel ("null" text) ends the loop and triggers the
                                // shutdown.
                                checkClose = true;
                                break;
                            }


                            string GameYyid = Game.Game_YYID.ToString();

                            FileHelpUtils.Log("현재 YY채널: " + YYChannel +" 예정　英　凡　入력の 게임의遭遇, di찰의영어:" + GameYyid);


                            // Equal text keeps acceleration running; any difference ends the loop,
                            // for example id 123 against channel "124".
                            int results2 = string.Compare(GameYyid, YYChannel);
                          
                            if (results2 == 0) {

                                //동등하다
                                yyMatchCount++;

                                if (yyMatchCount == 1)
                                {

                                    // On the first match, usually at pass 150, Send_YY_Info runs;
                                    // later matches at each following check only raise the
                                    // counter.
                                    AcceleratorUtils.Send_YY_Info(Game.GameId, Game.Game_YYID);
                                }


                            }
                            else {

                                FileHelpUtils.Log("캡처채널神 변祖가하한寬已, 확보失採用肯,直接 자정追加少下所s定だ.　하고 가속을 종료한다..");
                                checkClose = true;
                                break;

                            }

                        }

                    }

                    // i advances on every pass in every mode, but only Speed_Mode 1 ever reads or
                    // resets it.
                    i++;

                    Thread.Sleep(2000);

                }



                FileHelpUtils.Log("가속화 요청 잔여： 컨버트가 응용프로그램 루프 속도를 가속합니다.　정상이 대기 명령..");
                // Same ending as Listen_L2: b_Speeding cleared and failure text shown, whether or
                // not the shutdown below runs.
                b_Speeding = false;

                this.SpeedInformation = "가속화에 실패했습니다.";



                // The text embeds mDefine.YY_KEY and is built on every exit, but it is shown only
                // in the Speed_Mode 1 shutdown.
                string Mks_Titles_results3 = "친애하는 사용자! \n\n 선두 평가의 가속도에 대한 검사 정의. \n\n 가속도 검사를 위한 정보 오류 ,∠"+ mDefine.YY_KEY + ",잠시 후에 가속기를 통해 다시 실행 하거나 가속 시스템의 원격 접근에 도움을 요청할 수 있습니다. \n\n 가속화 자금에서 별도 해결 방법을 사용하는 경우 또는 문의하십시오. \n\n.";




                if (checkClose == true)
                {

                    FileHelpUtils.Log("가속기 정지를 요청합니다.");

                    AcceleratorUtils.StopSpeed();

                    FileHelpUtils.Log("가속기가 정류소로 나가는 및.　정려우 스사락");



                    if (mDefine.Speed_Mode == 1)
                    {

                        FileHelpUtils.Log("가속기-쿠워-오르슈-채팅방 닉네임차 탈퇴는 인상이다, 정보, 악마가 있다");

                        MessageBox.Show(Mks_Titles_results3);

                    }
                    else
                    {

                        FileHelpUtils.Log("비닉명기상");

                        // In other modes an error report is made only when SDK_stopping is 0; the
                        // code 2 is passed to GetAndTypeErrorInfo as is.
                        if (mDefine.SDK_stopping == 0)
                        {

                            FileHelpUtils.Log("토지사부의:2");
                            GetAndTypeErrorInfo(2);

                            FileHelpUtils.Log("토지사완료:2");

                        }

                    }




                    FileHelpUtils.Log("가속기 응답速 망차");

                    mDefine.SDK_Error = true;


                    // Environment.Exit(0) ends the whole application with code 0 even though
                    // acceleration failed, so control never returns to Listen's caller on this
                    // path.
                    Environment.Exit(0);

                }

            }




            /// <summary>
            /// Polls every 20 ms while b_Speeding is true for a running process with the given
            /// name. When one appears, it calls UpdateConfigFiles_kr_New_Recove(2, 1) once and
            /// returns; if acceleration stops first, it returns without that call.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            public void LOL_KR_Listen()
            {
                // 가속화된


                while (b_Speeding)
                {

                    Process[] pro;



                    // GetProcessesByName matches the process name without its extension and
                    // returns an empty array when no such process runs.
                    pro = Process.GetProcessesByName("League of Legends");



                    if (pro.Length > 0)
                    {

                        UpdateConfigFiles_kr_New_Recove(2, 1);


                        return;

                    }


                    // The 20 ms wait is far shorter than the 2-second counter loops, so the update
                    // follows soon after the process appears.
                    Thread.Sleep(20);

                }

            }



            #endregion


        }
        #endregion Nested Type : StartGameViewModel
    }
}
