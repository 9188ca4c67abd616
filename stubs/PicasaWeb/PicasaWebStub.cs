// PicasaWebStub: a stand-in for the two Google servers that the Share Wizard
// talks to and that no longer answer anywhere, Google's ClientLogin and the
// Picasa Web Albums data API. It listens on 127.0.0.1 only, keeps the albums of
// its accounts in memory, stores each uploaded photo and its Atom part in the
// data folder, and answers what GDataHelper sends in the form that it reads.
//
//   mono PicasaWebStub.exe [--port N] [--data DIR] NAME:PASSWORD...

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

class PicasaWebStub {
    private const string FEED_PATH = "/data/feed/api/user/";
    private const string ATOM_TYPE = "application/atom+xml; charset=UTF-8";
    private const string NAMESPACES = "xmlns='http://www.w3.org/2005/Atom'"
        + " xmlns:gphoto='http://schemas.google.com/photos/2007'"
        + " xmlns:media='http://search.yahoo.com/mrss/'"
        + " xmlns:georss='http://www.georss.org/georss'"
        + " xmlns:gml='http://www.opengis.net/gml'";
    private const int THUMBNAIL_SIZE = 144;

    class Album {
        public string id = "";
        public string name = "";
        public string title = "";
        public string summary = "";
        public string access = "public";
        public int numphotos = 0;
    }

    private static Dictionary<string, string> passwords = new Dictionary<string, string>();
    private static Dictionary<string, string> token_users = new Dictionary<string, string>();
    private static Dictionary<string, List<Album>> albums = new Dictionary<string, List<Album>>();
    private static string base_url = "";
    private static string data_dir = "stub-data";
    private static int last_id = 1000;
    private static Random random = new Random();

    public static int Main(string[] args) {
        int port = 8880;
        for (int i = 0; i < args.Length; i ++) {
            int pos = args[i].IndexOf(':');
            if (args[i] == "--port" && i + 1 < args.Length) {
                port = Convert.ToInt32(args[++ i]);
            } else if (args[i] == "--data" && i + 1 < args.Length) {
                data_dir = args[++ i];
            } else if (pos > 0) {
                string name = args[i].Substring(0, pos);
                passwords[name] = args[i].Substring(pos + 1);
                albums[name] = new List<Album>();
            } else {
                Console.Error.WriteLine("Usage: PicasaWebStub.exe [--port N] [--data DIR] NAME:PASSWORD...");
                return 2;
            }
        }

        base_url = "http://127.0.0.1:" + port;
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(base_url + "/");
        listener.Start();
        Console.WriteLine("PicasaWebStub listening on {0}, data in {1}", base_url, data_dir);

        while (true) {
            HttpListenerContext context = listener.GetContext();
            int status;
            try {
                status = Handle(context.Request, context.Response);
            } catch (Exception e) {
                status = Answer(context.Response, 400, "text/plain", e.Message);
            }
            Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.RawUrl, status);
        }
    }

    private static int Handle(HttpListenerRequest request, HttpListenerResponse response) {
        string path = request.Url.AbsolutePath;
        if (path == "/accounts/ClientLogin" && request.HttpMethod == "POST")
            return ClientLogin(request, response);
        if (!path.StartsWith(FEED_PATH))
            return Answer(response, 404, "text/plain", "Not found");

        // every request under the feed of a user needs a token issued to that user
        string[] segments = path.Substring(FEED_PATH.Length).Split('/');
        string user = Uri.UnescapeDataString(segments[0]);
        string auth = request.Headers["Authorization"];
        string token_user;
        if (auth == null)
            return Answer(response, 401, "text/plain", "Authorization required");
        // The real service showed public albums to anyone, even without a token, but this stub
        // refuses them as well.
        if (!auth.StartsWith("GoogleLogin auth=")
            || !token_users.TryGetValue(auth.Substring(17), out token_user) || token_user != user)
            return Answer(response, 403, "text/plain", "Token invalid");

        // Only the album list (kind=album), album creation and photo upload are answered. The
        // photo, comment and tag feeds, query options such as max-results, and PUT and DELETE, all
        // of which the real API served, give 404 here.
        if (segments.Length == 1 && request.HttpMethod == "GET" && request.QueryString["kind"] == "album")
            return AlbumFeed(user, response);
        if (segments.Length == 1 && request.HttpMethod == "POST")
            return NewAlbum(user, request, response);
        if (segments.Length == 3 && segments[1] == "album" && request.HttpMethod == "POST")
            return UploadPhoto(user, Uri.UnescapeDataString(segments[2]), request, response);
        return Answer(response, 404, "text/plain", "Not found");
    }

    private static int Answer(HttpListenerResponse response, int status, string type, string body) {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
        return status;
    }

    /// POST Email, Passwd, service, source and accountType: Auth=TOKEN for a known account
    private static int ClientLogin(HttpListenerRequest request, HttpListenerResponse response) {
        Dictionary<string, string> form = new Dictionary<string, string>();
        string body = new StreamReader(request.InputStream).ReadToEnd();
        foreach (string pair in body.Split('&')) {
            int pos = pair.IndexOf('=');
            if (pos > 0)
                form[pair.Substring(0, pos)] = Uri.UnescapeDataString(pair.Substring(pos + 1).Replace('+', ' '));
        }
        foreach (string field in new string[] { "Email", "Passwd", "service", "source", "accountType" }) {
            if (!form.ContainsKey(field))
                return Answer(response, 403, "text/plain", "Error=BadAuthentication\n");
        }

        string password;
        if (!passwords.TryGetValue(form["Email"], out password) || password != form["Passwd"])
            return Answer(response, 403, "text/plain", "Error=BadAuthentication\n");

        // Tokens live only in memory, so they never expire and a restart voids them, unlike
        // ClientLogin tokens, which expired.
        string token = NewToken();
        token_users[token] = form["Email"];
        return Answer(response, 200, "text/plain",
            "SID=" + NewToken() + "\nLSID=" + NewToken() + "\nAuth=" + token + "\n");
    }

    private static string NewToken() {
        byte[] bytes = new byte[24];
        random.NextBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    private static int AlbumFeed(string user, HttpListenerResponse response) {
        StringBuilder feed = new StringBuilder();
        feed.Append("<feed " + NAMESPACES + ">\n<title type='text'>" + Escape(user) + "</title>\n");
        foreach (Album album in albums[user])
            feed.Append(AlbumEntry(user, album));
        feed.Append("</feed>\n");
        return Answer(response, 200, ATOM_TYPE, feed.ToString());
    }

    private static int NewAlbum(string user, HttpListenerRequest request, HttpListenerResponse response) {
        XmlDocument doc = new XmlDocument();
        doc.Load(request.InputStream);

        Album album = new Album();
        album.id = (++ last_id).ToString();
        album.title = ChildText(doc, "atom:title");
        album.summary = ChildText(doc, "atom:summary");
        string access = ChildText(doc, "gphoto:access");
        if (access != "")
            album.access = access;

        // a name made from the title, unique for the user
        StringBuilder name = new StringBuilder();
        foreach (char c in album.title) {
            if (c < 128 && Char.IsLetterOrDigit(c))
                name.Append(c);
        }
        if (name.Length == 0)
            name.Append("Album");
        album.name = name.ToString();
        for (int n = 2; FindAlbum(user, album.name) != null; n ++)
            album.name = name.ToString() + n;

        albums[user].Add(album);
        return Answer(response, 201, ATOM_TYPE, AlbumEntry(user, album));
    }

    /// <summary>
    /// Album entries carry far fewer elements than the real feed, which also had id, author,
    /// published, gphoto:user, gphoto:timestamp and more. Here updated is always the time of the
    /// answer.
    /// </summary>
    private static string AlbumEntry(string user, Album album) {
        return "<entry " + NAMESPACES + ">\n"
            + "<updated>" + XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc) + "</updated>\n"
            + "<title type='text'>" + Escape(album.title) + "</title>\n"
            + "<summary type='text'>" + Escape(album.summary) + "</summary>\n"
            + "<link rel='alternate' type='text/html' href='" + Escape(base_url + "/" + user + "/" + album.name) + "'/>\n"
            + "<gphoto:id>" + album.id + "</gphoto:id>\n"
            + "<gphoto:name>" + Escape(album.name) + "</gphoto:name>\n"
            + "<gphoto:access>" + Escape(album.access) + "</gphoto:access>\n"
            + "<gphoto:numphotos>" + album.numphotos + "</gphoto:numphotos>\n"
            + "</entry>\n";
    }

    private static Album FindAlbum(string user, string name) {
        foreach (Album album in albums[user]) {
            if (album.name == name)
                return album;
        }
        return null;
    }

    /// POST multipart/related: an Atom part, then an image/jpeg part
    private static int UploadPhoto(string user, string album_name, HttpListenerRequest request, HttpListenerResponse response) {
        Album album = FindAlbum(user, album_name);
        if (album == null)
            return Answer(response, 404, "text/plain", "No such album: " + album_name);

        // Uploads must be multipart/related; the real API also took a bare image/jpeg body named
        // by a Slug header, which gets 400 here.
        int pos = request.ContentType.IndexOf("boundary=");
        if (!request.ContentType.StartsWith("multipart/related") || pos < 0)
            return Answer(response, 400, "text/plain", "multipart/related with a boundary expected");
        string boundary = request.ContentType.Substring(pos + 9).Trim('"');

        MemoryStream body = new MemoryStream();
        request.InputStream.CopyTo(body);
        byte[] atom = null;
        byte[] jpeg = null;
        foreach (byte[] part in SplitMultipart(body.ToArray(), boundary)) {
            int end = IndexOf(part, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
            if (end < 0)
                continue;
            string headers = Encoding.ASCII.GetString(part, 0, end).ToLower();
            byte[] content = new byte[part.Length - end - 4];
            Array.Copy(part, end + 4, content, 0, content.Length);
            if (headers.Contains("content-type: application/atom+xml"))
                atom = content;
            else if (headers.Contains("content-type: image/jpeg"))
                jpeg = content;
        }
        if (atom == null || jpeg == null)
            return Answer(response, 400, "text/plain", "An Atom part and an image/jpeg part expected");

        XmlDocument doc = new XmlDocument();
        doc.Load(new MemoryStream(atom));
        string title = ChildText(doc, "atom:title");
        XmlNode where = doc.DocumentElement.SelectSingleNode("georss:where", NamespaceManager(doc));
        int width, height;
        using (Image image = Image.FromStream(new MemoryStream(jpeg))) {
            width = image.Width;
            height = image.Height;
        }

        string id = (++ last_id).ToString();
        string dir = Path.Combine(Path.Combine(data_dir, user), album.name);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, id + ".jpg"), jpeg);
        File.WriteAllBytes(Path.Combine(dir, id + ".xml"), atom);
        album.numphotos ++;

        double scale = Math.Min(1.0, (double)THUMBNAIL_SIZE / Math.Max(width, height));
        // The media and thumbnail URLs lie under /data/media/, which Handle answers with 404,
        // unlike the real service, whose URLs served the image and its thumbnail.
        string media_url = base_url + "/data/media/" + user + "/" + album.name + "/" + id;
        string entry = "<entry " + NAMESPACES + ">\n"
            + "<updated>" + XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc) + "</updated>\n"
            + "<title type='text'>" + Escape(title) + "</title>\n"
            + "<summary type='text'>" + Escape(ChildText(doc, "atom:summary")) + "</summary>\n"
            + "<link rel='alternate' type='text/html' href='" + Escape(base_url + "/" + user + "/" + album.name + "#" + id) + "'/>\n"
            + "<gphoto:id>" + id + "</gphoto:id>\n"
            + "<gphoto:albumid>" + album.id + "</gphoto:albumid>\n"
            + "<gphoto:width>" + width + "</gphoto:width>\n"
            + "<gphoto:height>" + height + "</gphoto:height>\n"
            + "<gphoto:size>" + jpeg.Length + "</gphoto:size>\n"
            + "<media:group>\n"
            + "<media:content url='" + Escape(media_url + "/" + Uri.EscapeDataString(title)) + "' type='image/jpeg'"
            + " width='" + width + "' height='" + height + "'/>\n"
            + "<media:thumbnail url='" + Escape(media_url + "/s" + THUMBNAIL_SIZE + "/" + Uri.EscapeDataString(title)) + "'"
            + " width='" + (int)Math.Round(width * scale) + "' height='" + (int)Math.Round(height * scale) + "'/>\n"
            + "</media:group>\n"
            + (where != null ? where.OuterXml + "\n" : "")
            + "</entry>\n";
        return Answer(response, 201, ATOM_TYPE, entry);
    }

    /// the parts between the boundary lines; each part ends before the CRLF of the next boundary
    private static List<byte[]> SplitMultipart(byte[] body, string boundary) {
        List<byte[]> parts = new List<byte[]>();
        byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        int start = -1;
        for (int pos = IndexOf(body, delimiter, 0); pos >= 0; pos = IndexOf(body, delimiter, start)) {
            if (start >= 0) {
                byte[] part = new byte[pos - start];
                Array.Copy(body, start, part, 0, part.Length);
                parts.Add(part);
            }
            start = pos + delimiter.Length;
            if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-')
                break;
            start += 2;     // the CRLF after the boundary
        }
        return parts;
    }

    private static int IndexOf(byte[] data, byte[] pattern, int start) {
        for (int i = start; i + pattern.Length <= data.Length; i ++) {
            int j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j])
                j ++;
            if (j == pattern.Length)
                return i;
        }
        return -1;
    }

    private static XmlNamespaceManager NamespaceManager(XmlDocument doc) {
        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("atom", "http://www.w3.org/2005/Atom");
        ns.AddNamespace("gphoto", "http://schemas.google.com/photos/2007");
        ns.AddNamespace("georss", "http://www.georss.org/georss");
        return ns;
    }

    private static string ChildText(XmlDocument doc, string name) {
        XmlNode node = doc.DocumentElement.SelectSingleNode(name, NamespaceManager(doc));
        return node == null ? "" : node.InnerText;
    }

    private static string Escape(string text) {
        return System.Security.SecurityElement.Escape(text);
    }
}
