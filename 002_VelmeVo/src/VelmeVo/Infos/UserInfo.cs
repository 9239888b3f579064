/*
 * Holds a user's name, password, type and expiry date as strings, and each setter stores the value
 * and then calls the base class's Notify with that property's name.
 */
using System;

using VelmeVo.Common;

namespace VelmeVo.Infos
{
    public class UserInfo : BinderBase
    {
        /// <summary>
        /// All fields start null, so every getter returns null until its setter runs.
        /// </summary>
        private string _UserName = null;
        private string _Password = null;
        private string _Type = null;
        private string _expire_date = null;

        public string UserName
        {
            get { return _UserName; }
            set
            {
                _UserName = value;
                // There is no equality check, so assigning an unchanged value still calls Notify.
                Notify("UserName");
            }
        }

        public string Password
        {
            get { return _Password; }
            set
            {
                _Password = value;
                Notify("Password");
            }
        }

        public string Type
        {
            get { return _Type; }
            set
            {
                _Type = value;
                Notify("Type");
            }
        }

        public string Expire_date
        {
            get { return _expire_date; }
            set
            {
                _expire_date = value;
                // The string passed matches the property name exactly, including the underscore
                // and capital E, not the field name.
                Notify("Expire_date");
            }
        }
   }
}
