// Stand-in for Google's GData client library (Google.GData.Client), which NuGet
// does not serve. It holds only the members that GDataHelper calls: the
// encoding of form fields, the reading of ClientLogin's "Name=Value" lines and
// the exceptions that GDataHelper throws.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Google.GData.Client
{
    /// names and values, in turn, as ClientLogin answers them
    public class TokenCollection : List<string>
    {}

    public class Utilities
    {
        public static string UriEncodeReserved(string text)
        {
            return text == null ? "" : Uri.EscapeDataString(text);
        }

        public static TokenCollection ParseStreamInTokenCollection(Stream stream)
        {
            TokenCollection tokens = new TokenCollection();
            StreamReader reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null) {
                int pos = line.IndexOf('=');
                if (pos < 0)
                    continue;
                tokens.Add(line.Substring(0, pos));
                tokens.Add(line.Substring(pos + 1));
            }
            return tokens;
        }

        public static string FindToken(TokenCollection tokens, string key)
        {
            for (int i = 0; i + 1 < tokens.Count; i += 2) {
                if (tokens[i] == key)
                    return tokens[i + 1];
            }
            return null;
        }
    }

    public class GDataRequestException : Exception
    {
        public GDataRequestException(string message)
            : base(message)
        {}

        public GDataRequestException(string message, WebResponse response)
            : base(message)
        {}
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message)
            : base(message)
        {}
    }
}
