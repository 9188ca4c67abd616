/*
 * Talks to the Picasa Web Albums Data API through the Google Data client library. It logs in for
 * an auth token, lists and creates albums, and uploads photos, adding the photo's EXIF GPS
 * position as a georss tag. SetCredentials must come first: the username goes into every feed URI
 * and the credentials go into the login request. Album creation and photo upload build their own
 * HTTP POSTs. They copy headers, proxy and cookie from the GAuth request factory and add the
 * token, which AddAuthentication fetches through GenerateAuthToken on first use. Replies are
 * parsed as Atom feeds and flattened by GetGPhotoData into StringMaps keyed by gphoto element
 * names, media URLs and link relations.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;

using Google.GData.Client;

/// <summary>
/// Extends the library Service, so one object carries the credentials, the request factory and the
/// cached token that the hand-built requests use.
/// </summary>
public class GDataHelper : Service
{
    /// <summary>
    /// Prefix of every feed URI below; the PicasaWebBaseUrl app setting overrides the built-in
    /// host.
    /// </summary>
    private static readonly string BASE_URL = ConfigurationManager.AppSettings["PicasaWebBaseUrl"] ?? "https://picasaweb.google.com";
    /// <summary>
    /// Set only by SetCredentials; while it is empty, feed URIs have nothing after /user/.
    /// </summary>
    private string _username   = "";
    private string _password   = "";
    /// <summary>
    /// Cached login token. Empty means not yet obtained, which makes AddAuthentication call
    /// GenerateAuthToken before a hand-built request.
    /// </summary>
    private string _auth_token = "";
    
    /// <summary>
    /// Static, so shared by every instance, and separate from Helper.Log; several paths below write
    /// to Console.Error instead.
    /// </summary>
    private static TextWriter log = Console.Error;

    public static TextWriter Log {
        get {
            return log;
        }
        set {
            log = value;
        }
    }
    
    public GDataHelper()
        : base()
    {}
    
    public GDataHelper(string appname)
        : base(appname)
    {}

    public GDataHelper(string service, string appname): base(service, appname)
    {}

    public GDataHelper(string service, string appname, string library)
        : base(service, appname, library)
    {}

    public string Username {
        get {
            return _username;
        }
    }

    public string Password {
        get {
            return _password;
        }
    }

    /// <summary>
    /// The setter lets a caller reuse a token obtained earlier; no login request is made while a
    /// non-empty token is held.
    /// </summary>
    public string AuthToken {
        get {
            return _auth_token;
        }
        set {
            _auth_token = value;
        }
    }

    /// return true if authenticated
    /// false if failed to authenticate
    public bool GenerateAuthToken()
    {
        // Client certificate file in the executable's directory; it is offered only on the second
        // and third attempts.
        string cert_file = Helper.GetExeDir() + "\\google.cer";
        
        // Up to three logins: attempt 0 sends no client certificate, attempts 1 and 2 send
        // google.cer. Any exception, including the WebException that QueryGoogleAuthToken
        // rethrows, is printed and counts as a failed try.
        for (int retry=0; retry<3; ++retry) {
            _auth_token = "";
            try {
                _auth_token = QueryGoogleAuthToken(this, retry>0 ? cert_file : null);
                
            } catch (Exception e) {
                Console.Error.WriteLine(e);
            }
            
            // A null token (reply was not HTTP) or an empty one (no request factory, or an error)
            // leads to the next attempt.
            if (_auth_token != null && _auth_token != "")
                return true;
        }
        // Reached only after all three attempts failed, so this evaluates to false.
        return _auth_token != null && _auth_token != "";
    }

    /// Photo Album
    public class Album {
        /// <summary>
        /// name holds the gphoto:name value, title the Atom title and desc the Atom summary.
        /// </summary>
        public string name  = "";
        public string title = "";
        public string desc  = "";
        public uint numphotos = 0;
        /// <summary>
        /// Any access text other than "public" maps to 1.
        /// </summary>
        public int  access  = 0;    // 0:public 1:private
        /// <summary>
        /// Returns the title, so the object shows as its title wherever it is turned into text.
        /// </summary>
        override public string ToString () {
            return title;
        }
    };

    /// <summary>
    /// Fetches the user's album feed and maps each entry. Returns null when the query throws, and
    /// an empty list when the feed holds no albums.
    /// </summary>
    public List<Album> GetAlbumList()
    {
        FeedQuery query = new FeedQuery();
        // kind=album restricts the user feed to album entries.
        query.Uri = new Uri(BASE_URL + "/data/feed/api/user/" + _username + "?kind=album");

        AtomFeed feed = null;

        try {
            feed = Query(query);
        } catch (Exception ex) {
            Log.WriteLine(ex);
            return null;
        }
        
        List<Album> albums = new List<Album>();
        
        foreach (AtomEntry entry in feed.Entries) {
            Album album = new Album();

            // Each entry must carry gphoto name, numphotos and access. A missing key makes the
            // StringMap indexer throw, and that exception leaves the method instead of producing
            // null.
            StringMap data = GetGPhotoData(entry);

            album.title     = entry.Title.Text;
            album.name      = data["name"];
            album.desc      = entry.Summary.Text;
            // numphotos arrives as text, e.g. "12" gives 12; non-numeric text throws from
            // UInt32.Parse.
            album.numphotos = UInt32.Parse(data["numphotos"]);
            album.access    = data["access"]=="public" ? 0: 1;

            albums.Add(album);
        }
        
        return albums;
    }

    public Album NewAlbum(string album_title, string access)
    {
        // Creates an album with an empty description.
        return NewAlbum(album_title, access, null);
    }


    /// <summary>
    /// Posts a new album entry to the user's feed and returns it as an Album. Returns null on any
    /// request, response or parsing failure. The request is built by hand and authenticated the
    /// same way as in UploadPhoto.
    /// </summary>
    public Album NewAlbum(string album_title, string access, string album_desc)
    {
        Uri postUri = new Uri(BASE_URL + "/data/feed/api/user/" + _username);
        // Its user agent and keep-alive setting are copied onto the raw request; the cast assumes
        // the service uses a GDataGAuthRequestFactory.
        GDataGAuthRequestFactory rf = this.RequestFactory as GDataGAuthRequestFactory;
        
        // Create POST HTTP request
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(postUri);
        if (request == null) 
                throw new System.OutOfMemoryException("Could not create a new HttpWebRequest");
        
        request.Method               = "POST";
        request.Credentials          = this.Credentials;
        request.UserAgent            = rf.UserAgent;
        request.KeepAlive            = rf.KeepAlive;
        request.ContentType          = "application/atom+xml;charset=UTF-8";
        
        // Headers, cookie and proxy come first; AddAuthentication may send a login request here if
        // no token is cached.
        AddCustomHeaders(request);
        AddAuthentication(request);
        
        
        // The summary element is always written, empty when no description is given.
        if (album_desc == null)
            album_desc = "";

        // Write XML part
        string part_album = string.Format(
@"<atom:entry xmlns:atom='http://www.w3.org/2005/Atom'
            xmlns:media='http://search.yahoo.com/mrss/'
            xmlns:gphoto='http://schemas.google.com/photos/2007'
>
  <atom:category scheme='http://schemas.google.com/g/2005#kind'
                 term='http://schemas.google.com/photos/2007#album'></atom:category>
  <atom:title type='text'>{0}</atom:title>
  <atom:summary type='text'>{1}</atom:summary>
  <gphoto:access>{2}</gphoto:access>
  <gphoto:commentingEnabled>true</gphoto:commentingEnabled>
</atom:entry>",
            System.Security.SecurityElement.Escape(album_title),
            System.Security.SecurityElement.Escape(album_desc),
            access
        );
        
        // write request
        Stream stream = null;

        try{
            // A WebException while opening the request stream returns null.
            stream = request.GetRequestStream();
        } catch (WebException ex) {
            Console.Error.WriteLine(ex);
            return null;
        }

        // The writer is flushed and the stream closed before GetResponse, which needs the body to
        // be complete.
        StreamWriter writer = new StreamWriter(stream);
        
        // CRLF line ends, as used in HTTP bodies.
        writer.NewLine = "\r\n";
        writer.WriteLine(part_album);
        
        writer.Flush();
        
        stream.Close();
        
        
        AtomEntry entry = null;
        
        // get response
        HttpWebResponse response = null;
        try{
            // Error status codes make GetResponse throw WebException, which the catch below turns
            // into null.
            response = (HttpWebResponse)request.GetResponse();
            if (response == null)
                return null;

            Stream response_stream = response.GetResponseStream();
            if (response_stream == null)
                return null;
        
            // parse new entry and add to XML tree
            AtomFeed feed = new AtomFeed(postUri, this);

            // The reply is a single Atom entry; parsing it through an AtomFeed places it in
            // Entries.
            feed.Parse(response_stream, AlternativeFormat.None);
            response_stream.Close();

            entry = feed.Entries[0];
            
            if (entry == null)
                return null;
        
        } catch (Exception ex) {
            Console.Error.WriteLine(ex);
            return null;
        } finally {
            // Closed on every path, after the response stream has been parsed.
            if (response != null) response.Close();
        }
        
        // Links the parsed entry back to this service.
        entry.Service = this;

        StringMap data = GetGPhotoData(entry);
        
        Album album = new Album();
        // Unlike GetAlbumList, a missing key or a bad number here is logged and returns null.
        try {
            album.title = entry.Title.Text;
            album.name  = data["name"];
            album.desc  = entry.Summary.Text;
            album.numphotos = UInt32.Parse(data["numphotos"]);
            album.access    = data["access"] == "public" ? 0 : 1;
        } catch (Exception ex) {
            Log.WriteLine(ex);
            return null;
        }
        
        return album;
    }


    /// Photo and Metadata
    public class PhotoEntry : AtomEntry
    {
        /// <summary>
        /// gphoto, media and link values of the uploaded photo, filled by UploadPhoto from
        /// GetGPhotoData.
        /// </summary>
        private StringMap _map_data = null;
        public  StringMap Data {
            get { return _map_data; }
            set { _map_data = value; }
        }
        
        /// <summary>
        /// Exposes the protected CopyEntry so UploadPhoto can turn the parsed AtomEntry into a
        /// PhotoEntry.
        /// </summary>
        public void Copy(AtomEntry entry) {
            base.CopyEntry(entry);
        }
    };

    public PhotoEntry UploadPhoto(string filepath, string album)
    {
        // Uploads with no title or description.
        return UploadPhoto(filepath, album, null, null);
    }
    
    public PhotoEntry UploadPhoto(string filepath, string album, string name)
    {
        return UploadPhoto(filepath, album, name, null);
    }
    
    /// <summary>
    /// Uploads a file to an album as a multipart/related POST: first an Atom entry with title,
    /// summary and optional GPS position, then the file bytes. Returns the created entry with its
    /// flattened Data. Returns null on an empty path or album, or on a request or response failure;
    /// a missing or unreadable file throws from the FileStream.
    /// </summary>
    public PhotoEntry UploadPhoto(string filepath, string album, string name, string desc)
    {
        if (filepath == null || filepath == "" ||
            album    == null || album == "")
            return null;
        
        // album is inserted as given after /album/ in the URI.
        Uri postUri = new Uri(BASE_URL + "/data/feed/api/user/" + _username + "/album/" + album);
        GDataGAuthRequestFactory rf = this.RequestFactory as GDataGAuthRequestFactory;
        
        Random random   = new Random();
        
        // Boundary such as "PART_0A1B2C3D": Random.Next is non-negative and X08 pads it to eight
        // hex digits.
        string boundary = "PART_" + random.Next().ToString("X08");

        // Create POST HTTP request
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(postUri);
        if (request == null) 
                throw new System.OutOfMemoryException("Could not create a new HttpWebRequest");
        
        request.Method               = "POST";
        request.Credentials          = this.Credentials;
        request.UserAgent            = rf.UserAgent;
        request.KeepAlive            = rf.KeepAlive;
        // The boundary is quoted in this header; between parts it is written unquoted after "--".
        request.ContentType          = "multipart/related; charset=UTF-8; boundary=\"" + boundary + "\"";
        
        AddCustomHeaders(request);
        AddAuthentication(request);
        
        
        // build a MIME package: a part XML, followed by a part JPEG
        // Writer XML part header
        
        Stream stream = null;
        
        try{
            stream = request.GetRequestStream();
        } catch (WebException ex) {
            // Failure to open the request stream returns null.
            Log.WriteLine(ex);
            return null;
        }
        
        StreamWriter writer = new StreamWriter(stream);
        
        writer.NewLine = "\r\n";
        // Preamble text before the first boundary, which MIME readers skip.
        writer.WriteLine("Media multipart posting");
        writer.WriteLine("--" + boundary);
        writer.WriteLine("Content-Type: application/atom+xml;charset=UTF-8");
        writer.WriteLine();
        
        writer.Flush();

        
        // Write XML part
        XmlDocument xml_doc = new XmlDocument();
        // Setting InnerText and reading back InnerXml escapes &, < and >, e.g. "A&B" becomes
        // "A&amp;B", so the values can go into the entry template.
        XmlElement xml_name = xml_doc.CreateElement("name");
        XmlElement xml_desc = xml_doc.CreateElement("desc");
        
        xml_name.InnerText = name;
        xml_desc.InnerText = desc;
        
        // Add geotag to part data
        string part_geo = "";
        // Returns {latitude, longitude, altitude} strings, or null when the file lacks complete
        // GPS tags; only the first two are used.
        string[] gpsinfo = ExtractGpsInfo(filepath);

        if (gpsinfo != null) {
            // gml:pos holds latitude and longitude separated by a space, e.g. "35.505000
            // 139.700000".
            part_geo = string.Format("<georss:where><gml:Point><gml:pos>{0} {1}</gml:pos></gml:Point></georss:where>\r\n",
                                     gpsinfo[0], gpsinfo[1]);

            Log.WriteLine("Geo info of {0}:\r\n{1}", name, part_geo);
        }

        // write XML header
        string part_data = string.Format(
@"<atom:entry xmlns:atom='http://www.w3.org/2005/Atom'
            xmlns:media='http://search.yahoo.com/mrss/'
            xmlns:geo='http://www.w3.org/2003/01/geo/wgs84_pos#'
            xmlns:photo='http://www.pheed.com/pheed/'
            xmlns:georss='http://www.georss.org/georss'
            xmlns:gphoto='http://schemas.google.com/photos/2007'
            xmlns:exif='http://schemas.google.com/photos/exif/2007'
            xmlns:gml='http://www.opengis.net/gml'
>
<atom:title type=""text"">{0}</atom:title>
<atom:category term=""http://schemas.google.com/photos/2007#photo"" scheme=""http://schemas.google.com/g/2005#kind"" />
<atom:summary type=""text"">{1}</atom:summary>
{2}</atom:entry>
",
            xml_name.InnerXml,
            xml_desc.InnerXml,
            part_geo);
        
        // Write, not WriteLine, because the template already ends in a line break; the WriteLine
        // after it adds the CRLF that precedes the next boundary.
        writer.Write(part_data);

        writer.WriteLine();
        writer.WriteLine("--" + boundary);
        writer.WriteLine("Content-Type: image/jpeg");
        writer.WriteLine();
        
        // Must flush before the raw file bytes go straight to the underlying stream, or the
        // buffered text would land after them and break the part order.
        writer.Flush();
        
        // write JPEG
        using (FileStream filestream = new FileStream(filepath, FileMode.Open, FileAccess.Read)) {
            // Copies the file in 1024-byte chunks, writing only the num bytes each Read returned.
            byte[] buf = new byte[1024];
            int    num;
            
            while ((num=filestream.Read(buf, 0, buf.Length)) > 0)
                stream.Write(buf, 0, num);
        }
        
        
        // write boundary terminator
        writer.WriteLine();
        // Closing delimiter: the boundary followed by "--".
        writer.WriteLine("--" + boundary + "--");
        
        writer.Flush();
        
        // Closing the request stream completes the body before GetResponse.
        stream.Close();
        
        
        AtomEntry entry = null;
        
        // get response
        HttpWebResponse response = null;
        try{
            // Failures here, including error status codes, are logged and give null.
            response = (HttpWebResponse)request.GetResponse();
            if (response == null)
                return null;

            Stream response_stream = response.GetResponseStream();
            if (response_stream == null)
                return null;
            
            // parse new entry and add to XML tree
            AtomFeed feed = new AtomFeed(postUri, this);
            feed.Parse(response_stream, AlternativeFormat.None);
            response_stream.Close();
            
            entry = feed.Entries[0];
            
            if (entry == null)
                return null;
            
        } catch (Exception ex) {
            Log.WriteLine(ex);
            return null;
        } finally {
            if (response != null) response.Close();
        }
        
        entry.Service = this;
        
        // A fresh PhotoEntry receives a copy of the parsed entry, then its flattened data.
        PhotoEntry photo_entry = new PhotoEntry();
        
        photo_entry.Copy(entry);
        photo_entry.Data = GetGPhotoData(photo_entry);
        
        return photo_entry;
    }
    
    /// same as below, without a certificate file
    public static string QueryGoogleAuthToken(Service service)
    {
        // Logs in without a client certificate.
        return QueryGoogleAuthToken(service, null);
    }
    
    /**
     * Execute authentication query and return authentication key
     *
     * This is copied from GDataGoogleAuthentication::QueryGoogleAuthToken
     * But it has been modified so that it accepts certificate file.
     *
     * Creates a POST query for authentication with the Google servers. It
     * uses the parameters stored in the given service object.
     *
     * @param cert_file If specified, the certificate read from this file is
     * added to the request as client certificate.
     *
     * @returns The result of the query
     */
    public static string QueryGoogleAuthToken(Service service, string cert_file)
    {
        // throws ArgumentNullException if NetWorkCredential is null
        NetworkCredential nc = service.Credentials as NetworkCredential;
        // Only a NetworkCredential supplies the Email and Passwd fields sent below.
        if (nc == null)
            throw new ArgumentNullException("nc", "No credentials supplied");

        GDataGAuthRequestFactory rf = service.RequestFactory as GDataGAuthRequestFactory;
        // Without a GAuth request factory there is no handler URI or account settings, so an empty
        // token is returned.
        if (rf == null)
            return "";

        Uri target = null;
        try {
            // rf.Handler is the login endpoint; a malformed value is reported as
            // GDataRequestException.
            target = new Uri(rf.Handler);
        } catch {
            throw new Google.GData.Client.GDataRequestException("Invalid authentication handler URI given");
        }

        // read client certificate if specified
        X509Certificate client_cert = null;
        
        // A certificate that fails to load is logged, and the login goes on without one.
        try {
            if (cert_file != null) {
                Log.WriteLine("CreateFromCertFile: " + cert_file);
                client_cert = X509Certificate.CreateFromCertFile(cert_file);
            }

            // ServicePointManager holds this callback process-wide, and it stays installed after
            // the call, so it also judges later HttpWebRequest connections; it accepts a server
            // certificate only when there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback =
                new System.Net.Security.RemoteCertificateValidationCallback(MyRemoteCertificateValidation);

        } catch {
            Log.WriteLine("Failed to create ClientCertificate.");
        }
        
        WebRequest request = WebRequest.Create(target);

        // accountType is appended last; it is HOSTED_OR_GOOGLE when the factory sets none.
        string postData = "accountType=";
        if (rf.AccountType != null)
            postData += rf.AccountType;
        else
            postData += "HOSTED_OR_GOOGLE";

        if (rf.Proxy != null)
            request.Proxy = rf.Proxy;

        HttpWebRequest req = request as HttpWebRequest;

        // A handler scheme that yields no HttpWebRequest makes the login return an empty token.
        if (req == null)
            return "";

        // add client certificate to this HTTPS request
        if (client_cert != null)
            req.ClientCertificates.Add(client_cert);
     
        req.KeepAlive   = rf.KeepAlive;
        
        WebResponse response = null;
        string token = null;
        
        try {
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method      = "POST";

            ASCIIEncoding encoding = new ASCIIEncoding();

            // ClientLogin-style form body. Each value is URI-encoded and each field is followed by
            // "&", so accountType closes the string:
            // Email=...&Passwd=...&source=...&service=...&accountType=HOSTED_OR_GOOGLE.
            string post = "Email=" + Utilities.UriEncodeReserved(nc.UserName) + "&";
            post += "Passwd=" + Utilities.UriEncodeReserved(nc.Password) + "&";
            post += "source=" + Utilities.UriEncodeReserved(rf.ApplicationName) + "&";
            post += "service=" + Utilities.UriEncodeReserved(rf.Service) + "&";

            // Captcha fields are sent only when the factory holds them.
            if (rf.CaptchaAnswer != null)
                post += "logincaptcha=" + Utilities.UriEncodeReserved(rf.CaptchaAnswer) + "&";

            if (rf.CaptchaToken != null)
                post += "logintoken=" + Utilities.UriEncodeReserved(rf.CaptchaToken) + "&";

            post += postData;

            byte[] postBytes = encoding.GetBytes(post);

            // ContentLength has to be set before GetRequestStream is called.
            request.ContentLength = postBytes.Length;

            Stream requestStream = request.GetRequestStream();
            requestStream.Write(postBytes, 0, postBytes.Length);
            requestStream.Close();

            response = request.GetResponse();
        } catch (WebException wex) {
            Log.WriteLine(wex);
            // WebExceptions go up to the caller; GenerateAuthToken catches them and retries.
            throw wex;
        } catch (Exception ex) {
            Log.WriteLine(ex);
            // Any other failure yields an empty token.
            return "";
        }

        // If the reply is not an HttpWebResponse, the checks are skipped and null is returned.
        HttpWebResponse httpResponse = response as HttpWebResponse;
        if (httpResponse != null) try {
            // The reply must be text of at most 2048 bytes by its header; a ContentLength of -1,
            // meaning unknown, passes.
            if (!httpResponse.ContentType.StartsWith("text"))
                throw new GDataRequestException("Execution of authentication request returned unexpected content type: " +
                                                httpResponse.ContentType,
                                                httpResponse);

            if (httpResponse.ContentLength > 2048)
                throw new GDataRequestException("Execution of authentication request returned unexpected large content "
                                                + "length: " + httpResponse.ContentLength,
                                                httpResponse);

            // The body holds key=value lines; the value of the Auth line is the token.
            TokenCollection collection =
                Utilities.ParseStreamInTokenCollection(httpResponse.GetResponseStream());

            token = Utilities.FindToken(collection, "Auth");
            if (token == null)
                throw new AuthenticationException("Error authenticating");

            // The status is checked after the token is read, so a non-200 reply that carries an
            // Auth line still throws.
            int result = (int)httpResponse.StatusCode;
            if (result != 200)
                throw new GDataRequestException("Execution of authentication request returned unexpected result: " + result, httpResponse);
        } finally {
            httpResponse.Close();
        }

        return token;
    }

    ////////////////////////////////////////////////////////////////////////
    /// utilities and helpers
    
    #region GDataGAuthentication Helpers

    /**
     * These codes are _copied_ from GDataGAuthentication library distributed
     * by Google to overcome the problem that POST secure connection fails,
     * ( http://code.google.com/p/gdata-dotnet-client/issues/detail?id=57 )
     * I decided copy the code to patch the diabolical library.
     */
    private void AddCustomHeaders(HttpWebRequest req)
    {
        // Applies the factory's custom header lines (each "Name: value"), cookie and proxy to
        // requests built outside the library.
        GDataGAuthRequestFactory rf = this.RequestFactory as GDataGAuthRequestFactory;
        foreach (string line in rf.CustomHeaders)
            req.Headers.Add(line);

        if (rf.Cookie != null)
            req.Headers.Add("Cookie: " + rf.Cookie);

        if (rf.Proxy != null)
            req.Proxy = rf.Proxy;
    }

    private void AddAuthentication(HttpWebRequest req)
    {
        // GenerateAuthToken must be called when this GDataHelper is created
        if (_auth_token == null || _auth_token == "")
            GenerateAuthToken();

        // If login failed, the request goes out without an Authorization header.
        if (_auth_token != null && _auth_token.Length > 0)
            req.Headers.Add("Authorization: GoogleLogin auth=" + _auth_token);
    }

    #endregion

    public static StringMap GetGPhotoData(AtomEntry entry)
    {
        // Same flattening without trace output.
        return GetGPhotoData(entry, null);
    }

    /// <summary>
    /// Flattens an entry's extension elements and links into one StringMap; a key seen twice keeps
    /// its last value.
    /// </summary>
    public static StringMap GetGPhotoData(AtomEntry entry, StreamWriter log)
    {
        StringMap map = new StringMap();

        foreach (XmlNode node in entry.ExtensionElements) {
            // Optional trace of every extension element, including those skipped below.
            if (log != null)
                log.WriteLine(node.Name + ": " + node.InnerXml);
            
            XmlElement elem = node as XmlElement;
            if (elem == null)
                continue;

            // Elements are matched by qualified name, so only the literal media: and gphoto:
            // prefixes are recognised.
            if (elem.Name == "media:group") {
                foreach (XmlNode m in elem.ChildNodes) {
                    switch (m.Name) {
                    case "media:content":
                        // With several media:content children, the last url wins.
                        map["downloadUrl"] = m.Attributes["url"].InnerText;
                        break;
                    case "media:thumbnail":
                        {
                            // One key per thumbnail size, e.g. width 144 and height 108 give
                            // "thumbnail:144x108".
                            string size = m.Attributes["width"].InnerText + "x" + m.Attributes["height"].InnerText;
                            map["thumbnail:" + size] = m.Attributes["url"].InnerText;
                        }
                        break;
                    }
                }
                continue;
            }

            // Compares the first seven characters with "gphoto:"; other elements are ignored.
            if (String.Compare(elem.Name, 0, "gphoto:", 0, 7) != 0)
                continue;

            // Drops the prefix: gphoto:numphotos becomes the key "numphotos".
            string name = elem.Name.Substring(7);
            map[name] = elem.InnerText;
        }

        // Links are keyed by relation, e.g. rel "alternate" becomes "link:alternate".
        foreach (AtomLink link in entry.Links)
            map["link:" + link.Rel] = link.HRef.ToString();

        return map;
    }

    /// <summary>
    /// Debug dump of an entry's Atom fields, links and flattened gphoto data to Console.Error.
    /// </summary>
    public static void DumpAtomEntry(AtomEntry entry)
    {
        StringMap data = GetGPhotoData(entry);

        Console.Error.WriteLine("Filename: " + entry.Title.Text);
        Console.Error.WriteLine("  Summray: " + entry.Summary.Text);
        Console.Error.WriteLine("  Updated: " + entry.Updated);
        Console.Error.WriteLine("  EditUri: " + entry.EditUri);

        foreach (AtomLink link in entry.Links)
            Console.Error.WriteLine("  Link rel={0} href={1}", link.Rel, link.HRef);

        foreach (string key in data.Keys)
            Console.Error.WriteLine("   <{0}>: {1}", key, data[key]);
    }


    /// <summary>
    /// Installed as the server-certificate callback by QueryGoogleAuthToken; it returns true only
    /// when SslPolicyErrors is None.
    /// </summary>
    public static bool MyRemoteCertificateValidation(
        object sender, 
        X509Certificate certificate, 
        System.Security.Cryptography.X509Certificates.X509Chain chain, 
        System.Net.Security.SslPolicyErrors sslPolicyErrors
    )
    {
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    /// <summary>
    /// Reads four bytes little-endian from start, e.g. {0x10,0x27,0,0} gives 10000. A top byte of
    /// 0x80 or more gives a negative int, and start+3 must lie inside the array.
    /// </summary>
    public static int BytesToInt32(byte[] b, int start)
    {
        return (b[start+3]<<24) + (b[start+2]<<16) + (b[start+1]<<8) + b[start];
    }

    /// <summary>
    /// Must precede any other call, because the username goes into feed URIs and setUserCredentials
    /// feeds the login. A token already cached is not cleared here.
    /// </summary>
    public void SetCredentials(string username, string password)
    {
        _username = username;
        _password = password;
        this.setUserCredentials(_username, _password);
    }
    
    /// <summary>
    /// Reads EXIF GPS tags from an image and returns {latitude, longitude, altitude} as decimal
    /// strings. Returns null if the file cannot be opened or lacks any of the four latitude and
    /// longitude tags.
    /// </summary>
    public static string[] ExtractGpsInfo(string filename)
    {
        System.Drawing.Bitmap  bmp   = null;

        try {
            bmp   = new Bitmap(filename);
        } catch {
            Console.WriteLine("Failed to open " + filename);
            return null;
        }

        // The tag array is taken before the bitmap is disposed, and the loop reads only that
        // array.
        PropertyItem[]  items = bmp.PropertyItems;
        bmp.Dispose();
        // Bit mask of tags seen: 1 latitude ref, 2 latitude, 4 longitude ref, 8 longitude.
        // Altitude is optional and stays 0 when absent.
        int found = 0;

        bool ns = true;
        bool ew = true;

        double dd;
        double mm;
        double ss;
        
        double longitude = 0;
        double latitude  = 0;
        double altitude  = 0;

        foreach (PropertyItem pi in items) {
            switch (pi.Id) {
            case 1:  // GPS latitude ref, 'N' or 'S'
                ns = (pi.Value[0] == 'N');
                found |= 1;
                break;

            case 2:  // GPS latitude in the format of dms
                // Three EXIF rationals, each an 8-byte numerator and denominator pair: degrees,
                // minutes, seconds. E.g. 35/1, 30/1, 1800/100 give 35 + (30 + 18/60)/60 = 35.505.
                dd = BytesToInt32(pi.Value,  0) / (double)BytesToInt32(pi.Value,  4);
                mm = BytesToInt32(pi.Value,  8) / (double)BytesToInt32(pi.Value, 12);
                ss = BytesToInt32(pi.Value, 16) / (double)BytesToInt32(pi.Value, 20);
                latitude = dd + (mm + ss/60) / 60;
                found |= 2;
                break;

            case 3:  // GPS longitude ref, 'E' or 'W'
                ew = (pi.Value[0] == 'E');
                found |= 4;
                break;
                
            case 4:  // GPS longitude
                dd = BytesToInt32(pi.Value,  0) / (double)BytesToInt32(pi.Value,  4);
                mm = BytesToInt32(pi.Value,  8) / (double)BytesToInt32(pi.Value, 12);
                ss = BytesToInt32(pi.Value, 16) / (double)BytesToInt32(pi.Value, 20);
                longitude = dd + (mm + ss/60) / 60;
                found |= 8;
                break;
                
            case 6:  // GPS altitude, meters above sea level
                altitude = BytesToInt32(pi.Value,  0) / (double)BytesToInt32(pi.Value,  4);
                break;
                
            default:
                break;
            }
        }

        if (found != 1 + 2 + 4 + 8)
            return null;

        string[] coords = new string[3];

        // South and west become negative, e.g. 35.505 with ref 'S' becomes -35.505.
        if (!ns) latitude *= -1;
        if (!ew) longitude *= -1;
        
        // en-US number format with '.', so the gml:pos text does not depend on the machine's
        // culture; six decimals, with altitude rounded to a whole number.
        NumberFormatInfo nfo = new CultureInfo("en-US", false).NumberFormat;
        nfo.NumberDecimalSeparator = ".";
        
        coords[0] = string.Format(nfo, "{0:0.000000}", latitude);
        coords[1] = string.Format(nfo, "{0:0.000000}", longitude);
        coords[2] = string.Format(nfo, "{0:0}", altitude);

        return coords;
    }
}
