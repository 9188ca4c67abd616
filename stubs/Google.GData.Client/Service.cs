// Stand-in for Google's GData client library (Google.GData.Client), which NuGet
// does not serve. It holds only the members that GDataHelper calls: a Service
// that logs in by ClientLogin and queries an Atom feed, and its request factory.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Google.GData.Client
{
    public class Service
    {
        private GDataGAuthRequestFactory request_factory = new GDataGAuthRequestFactory();
        private ICredentials credentials = null;

        public Service()
            : this(null, null)
        {}

        public Service(string appname)
            : this(null, appname)
        {}

        public Service(string service, string appname)
            : this(service, appname, "GData-CSharp")
        {}

        public Service(string service, string appname, string library)
        {
            request_factory.Service = service;
            request_factory.ApplicationName = appname;
            request_factory.UserAgent = appname + " " + library;
        }

        public ICredentials Credentials {
            get { return credentials; }
        }

        public GDataGAuthRequestFactory RequestFactory {
            get { return request_factory; }
        }

        public void setUserCredentials(string username, string password)
        {
            credentials = new NetworkCredential(username, password);
        }

        /// log in by ClientLogin, then get and parse the feed of the query
        public AtomFeed Query(FeedQuery feed_query)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(feed_query.Uri);
            request.UserAgent = request_factory.UserAgent;
            request.KeepAlive = request_factory.KeepAlive;
            if (request_factory.Proxy != null)
                request.Proxy = request_factory.Proxy;
            // A new ClientLogin token is fetched for every Query in this stub, while the library
            // keeps the token in its request factory and reuses it.
            request.Headers.Add("Authorization: GoogleLogin auth=" + QueryAuthToken());

            // A failing HTTP status comes out as the WebException of GetResponse, while the
            // library wraps it in a GDataRequestException.
            using (WebResponse response = request.GetResponse()) {
                AtomFeed feed = new AtomFeed(feed_query.Uri, this);
                feed.Parse(response.GetResponseStream(), AlternativeFormat.None);
                return feed;
            }
        }

        private string QueryAuthToken()
        {
            NetworkCredential nc = credentials as NetworkCredential;
            if (nc == null)
                throw new AuthenticationException("No credentials supplied");

            string post = "Email=" + Utilities.UriEncodeReserved(nc.UserName)
                + "&Passwd=" + Utilities.UriEncodeReserved(nc.Password)
                + "&source=" + Utilities.UriEncodeReserved(request_factory.ApplicationName)
                + "&service=" + Utilities.UriEncodeReserved(request_factory.Service)
                + "&accountType=" + request_factory.AccountType;
            byte[] post_bytes = Encoding.ASCII.GetBytes(post);

            WebRequest request = WebRequest.Create(request_factory.Handler);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = post_bytes.Length;
            if (request_factory.Proxy != null)
                request.Proxy = request_factory.Proxy;
            using (Stream stream = request.GetRequestStream())
                stream.Write(post_bytes, 0, post_bytes.Length);

            // A refused login (403 with Error=BadAuthentication) comes out as a WebException, not
            // as the InvalidCredentialsException or CaptchaRequiredException that the library
            // throws.
            using (WebResponse response = request.GetResponse()) {
                TokenCollection tokens = Utilities.ParseStreamInTokenCollection(response.GetResponseStream());
                string token = Utilities.FindToken(tokens, "Auth");
                if (token == null)
                    throw new AuthenticationException("Error authenticating");
                return token;
            }
        }
    }

    /// how requests are made: the ClientLogin handler and the HTTP settings
    public class GDataGAuthRequestFactory
    {
        public string UserAgent { get; set; }
        public bool KeepAlive { get; set; } = true;
        public string Handler { get; set; } = "https://www.google.com/accounts/ClientLogin";
        public string AccountType { get; set; } = "HOSTED_OR_GOOGLE";
        public IWebProxy Proxy { get; set; }
        public string CaptchaAnswer { get; set; }
        public string CaptchaToken { get; set; }
        public string ApplicationName { get; set; }
        public string Service { get; set; }
        public List<string> CustomHeaders { get; } = new List<string>();
        public string Cookie { get; set; }
    }

    public class FeedQuery
    {
        public Uri Uri { get; set; }
    }
}
