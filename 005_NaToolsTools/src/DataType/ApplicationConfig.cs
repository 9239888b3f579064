/*
 * Settings holder for a username, a password and a game id that defaults to -1.
 */
using System;

namespace NaTools.Tools.DataType
{
    public class ApplicationConfig
    {
        public String Username = "";
        public String Password = "";

        public Int32 ShowGameId = -1;
    }
}
