// Stand-in for the HTTPMail (WebDAV) service that MailManager signs in to. It serves one account on
// 127.0.0.1 whose inbox is a folder of *.eml files, and answers only what MailManager reads:
// Basic sign-in with a session cookie, PROPFIND on the service URL and on the inbox, GET of a message.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace HttpMailServer
{
  public class MailServer
  {
    const string SERVICE_PATH = "/svcs/hotmail/httpmail.asp";
    const string INBOX_PATH = "/folders/inbox/";

    HttpListener m_listener = new HttpListener();
    Thread m_thread = null;
    string m_sBaseUrl;
    string m_sAuthorization;
    string m_sFolder;
    string m_sSession = Guid.NewGuid().ToString("N");
    Hashtable m_readMessages = new Hashtable();

    public MailServer(int iPort, string sUser, string sPassword, string sFolder)
    {
      m_sBaseUrl = "http://127.0.0.1:" + iPort;
      m_sAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sUser + ":" + sPassword));
      m_sFolder = sFolder;
      m_listener.Prefixes.Add(m_sBaseUrl + "/");
    }

    public string ServiceUrl
    {
      get { return m_sBaseUrl + SERVICE_PATH; }
    }

    public void Start()
    {
      m_listener.Start();
      m_thread = new Thread(Listen);
      m_thread.IsBackground = true;
      m_thread.Start();
    }

    public void Stop()
    {
      m_listener.Close();
      m_thread.Join();
    }

    private void Listen()
    {
      while (true)
      {
        HttpListenerContext context;
        try
        {
          context = m_listener.GetContext();
        }
        catch
        {
          return; // stopped
        }

        try
        {
          Serve(context.Request, context.Response);
        }
        catch (Exception e)
        {
          Console.Error.WriteLine(e);
        }

        context.Response.Close();
      }
    }

    private void Serve(HttpListenerRequest request, HttpListenerResponse response)
    {
      // The request body is read and dropped, so every PROPFIND gets the same fixed properties
      // whatever it asks for, unlike a WebDAV server such as HTTPMail, which answers with the
      // properties named in the request.
      new StreamReader(request.InputStream).ReadToEnd();

      if (!SignedIn(request, response))
        return;

      string sPath = request.Url.AbsolutePath;
      string sFile = Path.Combine(m_sFolder, Path.GetFileName(sPath));
      if ((request.HttpMethod == "PROPFIND") && (sPath == SERVICE_PATH))
        Answer(response, 207, "text/xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
               "<D:multistatus xmlns:D=\"DAV:\" xmlns:hm=\"urn:schemas:httpmail:\">" +
               "<D:response><D:href>" + ServiceUrl + "</D:href><D:propstat><D:prop>" +
               "<hm:inbox>" + m_sBaseUrl + INBOX_PATH + "</hm:inbox>" +
               "</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>" +
               "</D:multistatus>");
      else if ((request.HttpMethod == "PROPFIND") && (sPath == INBOX_PATH))
        Answer(response, 207, "text/xml", ListInbox());
      else if ((request.HttpMethod == "GET") && sPath.StartsWith(INBOX_PATH) && File.Exists(sFile))
      {
        m_readMessages[Path.GetFileName(sFile)] = true;
        Answer(response, 200, "message/rfc822", File.ReadAllText(sFile));
      }
      else
        Answer(response, 404, "text/plain", "X-Dav-Error: 404 Not Found: " + sPath + "\r\n");
    }

    private bool SignedIn(HttpListenerRequest request, HttpListenerResponse response)
    {
      Cookie cookie = request.Cookies["HttpMailSession"];
      if ((cookie != null) && (cookie.Value == m_sSession))
        return true;

      string sAuthorization = request.Headers["Authorization"];
      if (sAuthorization == m_sAuthorization)
      {
        response.AppendHeader("Set-Cookie", "HttpMailSession=" + m_sSession + "; path=/");
        return true;
      }

      if (sAuthorization == null)
      {
        response.AppendHeader("WWW-Authenticate", "Basic realm=\"HTTPMail\"");
        Answer(response, 401, "text/plain", "Sign in required\r\n");
      }
      else
        Answer(response, 401, "text/plain", "X-Dav-Error: 401 Unauthorized: the user name or password is incorrect\r\n");

      return false;
    }

    private string ListInbox()
    {
      StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
        "<D:multistatus xmlns:D=\"DAV:\" xmlns:hm=\"urn:schemas:httpmail:\" xmlns:m=\"urn:schemas:mailheader:\">");

      string[] files = Directory.GetFiles(m_sFolder, "*.eml");
      Array.Sort(files);
      foreach (string sFile in files)
      {
        string sName = Path.GetFileName(sFile);
        string sHeader = File.ReadAllText(sFile);
        int iEnd = sHeader.IndexOf("\r\n\r\n");
        if (iEnd != -1)
          sHeader = sHeader.Substring(0, iEnd);
        sHeader = "\r\n" + sHeader.Replace("\r\n\t", " ").Replace("\r\n ", " ");

        DateTimeOffset dtDate = DateTimeOffset.Parse(HeaderField(sHeader, "Date"), CultureInfo.InvariantCulture);
        sb.Append("<D:response><D:href>" + SecurityElement.Escape(m_sBaseUrl + INBOX_PATH + sName) + "</D:href><D:propstat><D:prop>" +
                  "<hm:read>" + (m_readMessages.ContainsKey(sName) ? "1" : "0") + "</hm:read>" +
                  "<m:to>" + SecurityElement.Escape(HeaderField(sHeader, "To")) + "</m:to>" +
                  "<m:from>" + SecurityElement.Escape(HeaderField(sHeader, "From")) + "</m:from>" +
                  "<m:subject>" + SecurityElement.Escape(HeaderField(sHeader, "Subject")) + "</m:subject>" +
                  "<m:date>" + dtDate.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "</m:date>" +
                  "<D:getcontentlength>" + new FileInfo(sFile).Length + "</D:getcontentlength>" +
                  "</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>");
      }

      return sb.Append("</D:multistatus>").ToString();
    }

    // the value of a header line, sHeader being the unfolded header with a line end before each line
    private static string HeaderField(string sHeader, string sName)
    {
      int iPos = sHeader.IndexOf("\r\n" + sName + ":", StringComparison.OrdinalIgnoreCase);
      if (iPos == -1)
        return "";

      iPos += sName.Length + 3;
      int iEnd = sHeader.IndexOf("\r\n", iPos);
      return ((iEnd == -1) ? sHeader.Substring(iPos) : sHeader.Substring(iPos, iEnd - iPos)).Trim();
    }

    private static void Answer(HttpListenerResponse response, int iStatus, string sContentType, string sBody)
    {
      byte[] data = Encoding.UTF8.GetBytes(sBody);
      response.StatusCode = iStatus;
      response.ContentType = sContentType + "; charset=utf-8";
      response.ContentLength64 = data.Length;
      response.OutputStream.Write(data, 0, data.Length);
    }
  }

  class Program
  {
    static int Main(string[] args)
    {
      if (args.Length != 4)
      {
        Console.Error.WriteLine("usage: HttpMailServer.exe PORT USER PASSWORD MAIL-FOLDER");
        return 2;
      }

      MailServer server = new MailServer(Int32.Parse(args[0]), args[1], args[2], args[3]);
      server.Start();
      Console.WriteLine(server.ServiceUrl);
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }
  }
}
