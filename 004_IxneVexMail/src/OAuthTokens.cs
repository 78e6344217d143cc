using System;
using System.Text;

#pragma warning disable 1591

namespace IxneVexMail
{
    /// <summary>
    /// OAuth2 token response
    /// </summary>
    internal sealed class OAuthTokens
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
            _access_token = JsonParser.GetJsonValue(_response, "access_token").Trim("\"\t\r\n ".ToCharArray());
            _refresh_token = JsonParser.GetJsonValue(_response, "refresh_token").Trim("\"\t\r\n ".ToCharArray());
            _id_token = JsonParser.GetJsonValue(_response, "id_token").Trim("\"\t\r\n ".ToCharArray());

            // expires_in may arrive as a JSON number or a quoted string, so the quotes are trimmed
            // before parsing.
            string seconds = JsonParser.GetJsonValue(_response, "expires_in").Trim("\"\t\r\n ".ToCharArray());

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

            string p = _id_token;

           // start from the second element
            int n = p.IndexOf('.');
            if (n == -1)
            {
                return;
            }
            p = p.Substring(n + 1);
            
            n = p.IndexOf('.');
            if(n == -1)
            {
                return;
            }
            p = p.Substring(0, n);
            byte[] fromData = Encoding.UTF8.GetBytes(p);
            byte[] outdata = null;

            // The first call passes a null buffer to get the output length; the second call fills
            // a buffer of exactly that size.
            int outlen = IdGenerator.chv(fromData, ref outdata);

            if(outlen <= 0)
            {
                return;
            }

            outdata = new byte[outlen];
            IdGenerator.chv(fromData, ref outdata);
            string s = Encoding.UTF8.GetString(outdata, 0, (int)outdata.Length);
            // The keys are tried in this order and the first non-empty value wins, so "email" is
            // preferred over "unique_name" and "preferred_username".
            string[] accKeys = new string[]{"email", "unique_name", "preferred_username"};
            for(int i=0; i<accKeys.Length; i++)
            {
                _email_id = JsonParser.GetJsonValue(s, accKeys[i]).Trim("\"\t\r\n ".ToCharArray());
                if(_email_id.Length > 0)
                {
                    break;
                }
            }
        }
    }
}

#pragma warning restore 1591
