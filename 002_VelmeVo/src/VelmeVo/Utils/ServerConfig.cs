/*
 * Holds server login and mode settings as a data contract, so a data contract serializer, such as
 * the JSON one, reads and writes each of the four properties under the key named in its DataMember
 * attribute. The private fields carry no attribute, so they are reached only through those
 * properties.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace VelmeVo.Utils
{
    [DataContract]
    public class ServerConfig
    {
        /// <summary>
        /// When a key is missing from the input, its field keeps its default: null for both
        /// strings, 0 for ShowGameId and false for IsBackupMode.
        /// </summary>
        private string username;
        private string password;
        private int showGameId;
        private bool isBackupMode;

        /// <summary>
        /// The serialized key is spelled "Username" with a lower-case n, unlike the property name,
        /// so input must use that spelling to fill this field.
        /// </summary>
        [DataMember(Name = "Username")]
        public string UserName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.username; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.username = value; }
        }

        [DataMember(Name = "Password")]
        public string Password
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.password; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.password = value; }
        }

        [DataMember(Name = "ShowGameId")]
        public int ShowGameId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.showGameId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.showGameId = value; }
        }


        [DataMember(Name = "IsBackupMode")]
        public bool IsBackupMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.isBackupMode; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.isBackupMode = value; }
        }
    }
}
