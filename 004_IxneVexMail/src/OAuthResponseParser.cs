using System;
using System.IO;
using System.Text;

#pragma warning disable 1591

namespace IxneVexMail
{
    /// <summary>
    /// OAuth2 token response
    /// </summary>
    public sealed class OAuthResponseParser
    {
        /// <summary>
        /// Raw response data
        /// </summary>
        private string _response = "";
        /// <summary>
        /// Access token
        /// </summary>
        private string _access_token = "";
        /// <summary>
        /// Refresh token
        /// </summary>
        private string _refresh_token = "";
        /// <summary>
        /// Id token
        /// </summary>
        private string _id_token = "";
        /// <summary>
        /// Token expiration time
        /// </summary>
        private int _expires_in = 600;
        /// <summary>
        /// User email extracted from id_token
        /// </summary>
        private string _email_id = "";
        /// <summary>
        /// User email extracted from id_token
        /// </summary>
        public string EmailInIdToken
        {
            get
            {
                return _email_id;
            }
        }

        /// <summary>
        /// Return Access Token
        /// </summary>
        public string AccessToken
        {
            get
            {
                return _access_token;
            }
        }

        /// <summary>
        /// Return Refresh Token
        /// </summary>
        public string RefreshToken
        {
            get
            {
                return _refresh_token;
            }
        }

        /// <summary>
        /// Return expiration time in second
        /// </summary>
        public int TokenExpiresInSeconds
        {
            get
            {
                return _expires_in;
            }
        }

        /// <summary>
        /// Return id Token
        /// </summary>
        public string IdToken
        {
            get
            {
                return this._id_token;
            }
        }

        /// <summary>
        /// Load OAuth2 response
        /// </summary>
        /// <param name="s">Response data</param>
        public void Load(string s) 
        {           
            // The raw response is kept so every field below is read from the same text; a missing
            // key yields an empty string, not an exception.
            _response = s;
            _access_token = SimpleJsonParser.GetJsonValue(_response, "access_token").Trim("\"\t\r\n ".ToCharArray());
            _refresh_token = SimpleJsonParser.GetJsonValue(_response, "refresh_token").Trim("\"\t\r\n ".ToCharArray());
            _id_token = SimpleJsonParser.GetJsonValue(_response, "id_token").Trim("\"\t\r\n ".ToCharArray());

            // expires_in may arrive as a JSON number or a quoted string, so the quotes are trimmed
            // before parsing.
            string seconds = SimpleJsonParser.GetJsonValue(_response, "expires_in").Trim("\"\t\r\n ".ToCharArray());

            // A value that does not parse leaves _expires_in unchanged, so the 600-second default
            // or a value from an earlier Load remains.
            try
            {
                _expires_in = Int32.Parse(seconds);
            }
            catch
            {
                // ignored
            }

            // should not happen, set min expire threshold to 10 minutes
            if (_expires_in <= 0)
            {
                _expires_in = 600;
            }

            // Must run after _id_token is set; it reads that field and clears the e-mail first, so
            // a response without id_token leaves EmailInIdToken empty.
            extractUserEmailFromIdToken();
        }

        /// <summary>
        /// Extracts user email value from id token JWT payload
        /// </summary>
        private void extractUserEmailFromIdToken()
        {
            _email_id = "";

            if (this._id_token.Length == 0)
            {
                return;
            }

            // The JWT payload (the part between the first and the second dot) is base64url JSON.
            string s = SimpleJsonParser.DecodeJwtPlayload(_id_token);
            if (s.Length == 0)
            {
                return;
            }
            // The keys are tried in this order and the first non-empty value wins, so "email" is
            // preferred over "unique_name" and "preferred_username".
            string[] accKeys = new string[]{"email", "unique_name", "preferred_username"};
            for(int i=0; i<accKeys.Length; i++)
            {
                _email_id = SimpleJsonParser.GetJsonValue(s, accKeys[i]).Trim("\"\t\r\n ".ToCharArray());
                if(_email_id.Length > 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Load OAuth2 response from a file saved by SaveToFile
        /// </summary>
        /// <param name="fileName">File path</param>
        /// <returns>false if the file can't be read</returns>
        public bool LoadFromFile(string fileName)
        {
            string s;
            try
            {
                s = File.ReadAllText(fileName, Encoding.UTF8);
            }
            catch
            {
                return false;
            }

            Load(s);
            return true;
        }

        /// <summary>
        /// Save the raw OAuth2 response to a file
        /// </summary>
        /// <param name="fileName">File path</param>
        public void SaveToFile(string fileName)
        {
            File.WriteAllText(fileName, _response, new UTF8Encoding(false));
        }
    }
}

#pragma warning restore 1591
