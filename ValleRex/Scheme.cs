/*
 * Decodes a base64url launch argument and routes it: the ui= and fm= prefixes store the remaining
 * text in Program, and anything else is read as JSON login data into GameDll.Arguments.
 * GetFileNameFromUrl reduces an absolute or relative url to its last path segment.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ValleRex
{
    class Scheme
    {
        /// <summary>
        /// JSON shape of the login payload; the short member names are the keys read from the
        /// decoded text.
        /// </summary>
        [DataContract]
        public class Base64Info
        {
            [DataMember( Name = "ip" )]
            public string IP { get; set; }
            [DataMember( Name = "p" )]
            public ushort Port { get; set; }
            [DataMember( Name = "a" )]
            public string Account { get; set; }
            [DataMember( Name = "t" )]
            public string Token { get; set; }
        }

        /// <summary>
        /// Returns true whenever a non-empty cmd decodes without error, including ui= and fm=,
        /// which leave Ready false. An empty cmd or any exception returns false.
        /// </summary>
        public static bool Parse(string cmd)
        {
            try
            {
                // Cleared first, so a failed or non-login parse never leaves an earlier login
                // marked ready.
                GameDll.Arguments.Ready = false;
                if( !string.IsNullOrEmpty( cmd ) )
                {
                    string json = Common.Base64URLDecode( cmd );
                    if( json.StartsWith("ui=") )
                    {
                        Program.UIRequest = json.Substring( 3 );
                    }
                    else if( json.StartsWith("fm=") )
                    {
                        Program.UIFloatingMessages = json.Substring( 3 );
                    }
                    else
                    {
                        using( MemoryStream ms = new MemoryStream( Encoding.UTF8.GetBytes( json ) ) )
                        {
                            DataContractJsonSerializer dcjs = new DataContractJsonSerializer( typeof( Base64Info ) );
                            // A payload that isn't a Base64Info makes args null, so the next line
                            // throws and Parse returns false.
                            var args = dcjs.ReadObject( ms ) as Base64Info;

                            GameDll.Arguments.Host = args.IP;
                            GameDll.Arguments.Port = args.Port;
                            GameDll.Arguments.Account = args.Account;
                            GameDll.Arguments.Pass = args.Token;
                            GameDll.Arguments.Path = new FileInfo( ValleRex.Properties.Settings.Default.Path );
							GameDll.Arguments.Ready = true;
                        }
                    }

                    if( Program.IsDebug)
                    {
                        // Login payloads carry the token, so only a placeholder is logged when
                        // Ready is set.
                        Logger.Debug(string.Format("Json: [{0}]", GameDll.Arguments.Ready ? "<login>" : json));
                    }

                    return true;
                }
            }
            catch( Exception ex )
            {
                // Only the length of cmd is logged, not its content.
                Logger.Error( string.Format( "Scheme Parse Error [{0}]", cmd?.Length ?? 0 ), ex, true );
            }

            return false;
        }

        public static string GetFileNameFromUrl( string url )
        {
            Uri uri;
            if( !Uri.TryCreate( url, UriKind.Absolute, out uri ) )
            {
                // Relative urls are resolved against a fixed base; e.g. files/ui.zip becomes the
                // path /files/ui.zip and returns ui.zip, and LocalPath drops any query string.
                uri = new Uri( new Uri("https://game-shard.example"), url );
            }
            return Path.GetFileName( uri.LocalPath );
        }
    }
}
