/*
 * Holds display strings for a running speed-up session. The constructor stores account, game and
 * version, turns the LSP flag into one of two labels, and starts a background task that creates a
 * one-second timer. On each tick, while Speedup.IsSpeedingup is true, the JSON from
 * App.NetWorkReturnInfo is formatted into latency, loss and speed strings, and byte counters are
 * read from SDK_Bribetro. Every property setter calls Notify, and because ticks run on thread-pool
 * threads, PropertyChanged is raised off the calling thread.
 */
using VelmeVo.Common;
using VelmeVo.SDK;
using LanveRix.API;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeVo.ViewModel
{
    public class SpeedupInfoViewModel : BinderBase
    {
        /// <summary>
        /// The setters run here before any handler can be attached, so these first values raise no
        /// notifications.
        /// </summary>
        public SpeedupInfoViewModel(string account, string currentGame, string version,bool isLSPMode)
        {
            this.Account = account;
            this.CurrentGame = currentGame;
            this.Version = version;
            this.LSPMode = isLSPMode ? "LSP开" : "LSP关";
            // The task only creates the timer and returns; the timer's first tick fires at once
            // because dueTime is zero.
            Task.Factory.StartNew(() => UpdateSpeedupInfo());
        }

        /// <summary>
        /// The field keeps the only reference to the timer, so the garbage collector does not
        /// collect it and stop the ticks.
        /// </summary>
        private Timer updateSpeedupInfoTimer;

        private void UpdateSpeedupInfo()
        {
            TimeSpan dueTime = TimeSpan.Zero;
            TimeSpan period = TimeSpan.FromSeconds(1);
            // The state argument is null and unused. If a tick runs longer than a second, the next
            // one can start while it is still running.
            updateSpeedupInfoTimer = new Timer((e) => SetSpeedupInfo(), null, dueTime, period);
        }

        private void SetSpeedupInfo()
        {
            // When speed-up is off, the tick does nothing and the last shown values stay.
            if (Speedup.IsSpeedingup)
            {
                string info = App.NetWorkReturnInfo();
                // Empty or whitespace info leaves Gateway, Game and Local unchanged, while the
                // byte counters below are still read.
                if (!string.IsNullOrWhiteSpace(info))
                {
                    JObject reInfo = JObject.Parse(info);
                    // For example, Gateway 30, recvPackageLossRate 2 and recvSpeedK 120 give "30ms
                    // (2%, 120kpbs)". A missing key yields null, which String.Format writes as
                    // empty text.
                    this.Gateway = String.Format("{0}ms ({1}%, {2}kpbs)", reInfo["Gateway"], reInfo["recvPackageLossRate"], reInfo["recvSpeedK"]);
                    this.Game = String.Format("{0}ms ({1}%, {2}kpbs)", reInfo["Game"], reInfo["sendPackageLossRate"], reInfo["recvSpeedG"]);
                    this.Local = String.Format("{0}ms ({1}%, {2}kpbs)", reInfo["Local"], reInfo["PackageLossRate"], reInfo["diff"]);
                }

                // A new SDK_Bribetro instance is created on every tick.
                SDK_Bribetro sdk = new SDK_Bribetro();
                // The cast to int drops any fraction. A count of zero or less keeps the previous
                // value, which is initially "0".
                int recv = (int)sdk.L3_RecvByte();
                if (recv > 0)
                    this.SendByte = recv.ToString();

                int send = (int)sdk.L3_SendByte();
                if (send > 0)
                    this.RecvByte = send.ToString();
            }
        }

        #region Properties

        private string local = string.Empty;
        public string Local
        {
            get { return this.local; }
            set
            {
                // The equality check skips Notify when the value has not changed. Game, Gateway
                // and the other guarded setters follow the same rule.
                if (this.local != value)
                {
                    this.local = value;
                    this.Notify("Local");
                }
            }
        }

        private string game = string.Empty;
        public string Game
        {
            get { return this.game; }
            set
            {
                if (this.game != value)
                {
                    this.game = value;
                    this.Notify("Game");
                }
            }
        }

        private string gateway = string.Empty;
        public string Gateway
        {
            get { return this.gateway; }
            set
            {
                if (this.gateway != value)
                {
                    this.gateway = value;
                    this.Notify("Gateway");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, SendByte and RecvByte call Notify on every assignment, even
        /// when the value is unchanged.
        /// </summary>
        private string sendByte = "0";
        public string SendByte
        {
            get { return this.sendByte; }
            set
            {
                this.sendByte = value;
                this.Notify("SendByte");
            }
        }

        private string recvByte = "0";
        public string RecvByte
        {
            get { return this.recvByte; }
            set
            {
                this.recvByte = value;
                this.Notify("RecvByte");
            }
        }

        private string lspMode;
        public string LSPMode
        {
            get { return this.lspMode; }
            set
            {
                if (this.lspMode != value)
                {
                    this.lspMode = value;
                    this.Notify("LSPMode");
                }
            }
        }

        private string account;
        public string Account
        {
            get { return this.account; }
            set
            {
                if (this.account != value)
                {
                    this.account = value;
                    this.Notify("Account");
                }
            }
        }

        private string currentGame;
        public string CurrentGame
        {
            get { return this.currentGame; }
            set
            {
                if (this.currentGame != value)
                {
                    this.currentGame = value;
                    this.Notify("CurrentGame");
                }
            }
        }

        private string version;
        public string Version
        {
            get { return this.version; }
            set
            {
                if (this.version != value)
                {
                    this.version = value;
                    this.Notify("Version");
                }
            }
        }
        #endregion

    }
}
