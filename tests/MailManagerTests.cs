/*
 * Each test runs MailManager against a private HttpMailServer on a free loopback port that serves
 * a temporary copy of the sample mailbox, and points HOTMAIL_SERVER at that server's service URL.
 * Calls follow the order the manager needs: Login, then LoadInbox, then GetMessageForInboxView or
 * GetMessageDetails by index. The assertions check return codes, the length caps and the
 * HTML-escaped text the manager produces, and the read flags the server keeps. Dispose stops the
 * server and then deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using HttpMailServer;
using MceHotmailReader;
using Xunit;

// HOTMAIL_SERVER is process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MceHotmailReader.Tests
{
  // each test gets the stand-in server on a free loopback port, serving a copy of the sample mailbox
  public class MailManagerTests : IDisposable
  {
    /// <summary>
    /// These match the credentials the server is built with, so signing in with them returns 0.
    /// </summary>
    const string USER = "reader@example.com";
    const string PASSWORD = "secret";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder name and its own
    /// server.
    /// </summary>
    string m_sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    MailServer m_server;

    /// <summary>
    /// Every file next to the test binaries under "mail" is copied, but the server only lists *.eml
    /// files, and SignedInWithInbox expects exactly three of them. The variable is set after Start,
    /// so the URL it holds already has a listener behind it.
    /// </summary>
    public MailManagerTests()
    {
      Directory.CreateDirectory(m_sFolder);
      foreach (string sFile in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail")))
        File.Copy(sFile, Path.Combine(m_sFolder, Path.GetFileName(sFile)));

      m_server = new MailServer(FreePort(), USER, PASSWORD, m_sFolder);
      m_server.Start();
      Environment.SetEnvironmentVariable("HOTMAIL_SERVER", m_server.ServiceUrl);
    }

    /// <summary>
    /// The server is stopped first, which closes the listener and joins its thread, so no request
    /// is still reading a file while the folder is deleted.
    /// </summary>
    public void Dispose()
    {
      m_server.Stop();
      Directory.Delete(m_sFolder, true);
    }

    static int FreePort()
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int iPort = ((IPEndPoint) listener.LocalEndpoint).Port;
      listener.Stop();
      return iPort;
    }

    /// <summary>
    /// 3 is the number of .eml files in the sample mailbox, so it changes whenever a sample message
    /// is added or removed.
    /// </summary>
    MailManager SignedInWithInbox()
    {
      MailManager manager = new MailManager();
      Assert.Equal(0, manager.Login(USER, PASSWORD));
      Assert.Equal(3, manager.LoadInbox());
      return manager;
    }

    /// <summary>
    /// Guid.Empty is passed as the interface id, and both masks are expected back as 3. Setting 3
    /// and 3 again must be accepted with 0.
    /// </summary>
    [Fact]
    public void TellsThePageItIsSafeForScripting()
    {
      MailManager manager = new MailManager();
      Guid riid = Guid.Empty;
      int iSupported = 0, iEnabled = 0;

      Assert.Equal(0, manager.GetInterfaceSafetyOptions(ref riid, ref iSupported, ref iEnabled));
      Assert.Equal(3, iSupported);
      Assert.Equal(3, iEnabled);
      Assert.Equal(0, manager.SetInterfaceSafetyOptions(ref riid, 3, 3));
    }

    [Fact]
    public void LoginAcceptsTheRightPasswordAndReportsFailures()
    {
      Assert.Equal(0, new MailManager().Login(USER, PASSWORD));

      MailManager manager = new MailManager();
      // The stub rejects a wrong Basic credential with a 401 whose body contains "401
      // Unauthorized". Login reports this as -2 and keeps that text as its last error.
      Assert.Equal(-2, manager.Login(USER, "wrong"));
      Assert.Contains("401 Unauthorized", manager.GetLastErrorText());

      // Nothing listens on this port, so the connection fails; Login reports this as -1 with a
      // connectivity message. The next test's constructor sets the variable again.
      Environment.SetEnvironmentVariable("HOTMAIL_SERVER", "http://127.0.0.1:" + FreePort() + "/svcs/hotmail/httpmail.asp");
      manager = new MailManager();
      Assert.Equal(-1, manager.Login(USER, PASSWORD));
      Assert.Contains("network connectivity", manager.GetLastErrorText());
    }

    [Fact]
    public void LoadInboxListsTheMessagesNewestFirst()
    {
      MailManager manager = new MailManager();
      // Loading the inbox before any sign-in gives -1.
      Assert.Equal(-1, manager.LoadInbox());
      manager = SignedInWithInbox();

      // The second argument caps the sender and the third caps the subject. A cap of 10 keeps
      // "Marie Dupo" (ten characters) and adds "...", and a cap of 6 turns the subject into
      // "Weekly...". Index 0 is the newest message even though the server lists files by name.
      Message newest = manager.GetMessageForInboxView(0, 255, 255);
      Message recipe = manager.GetMessageForInboxView(1, 10, 255);
      Message oldest = manager.GetMessageForInboxView(2, 255, 6);
      Assert.Equal("Project Team <team@example.net>", WebUtility.HtmlDecode(newest.FromSummary));
      Assert.True(newest.m_dtTime > recipe.m_dtTime && recipe.m_dtTime > oldest.m_dtTime);
      // A fresh server has no read messages, so every message starts unread.
      Assert.False(newest.IsRead);
      Assert.Equal("Marie Dupo...", recipe.FromSummary);
      Assert.Equal("Café crème recipe", WebUtility.HtmlDecode(recipe.Subject));
      Assert.Equal("Weekly...", oldest.Subject);
    }

    [Fact]
    public void GetMessageDetailsDecodesTheMultipartMessage()
    {
      MailManager manager = SignedInWithInbox();

      // The fourth argument caps the subject: the 60 characters up to "stoppin" are kept and "..."
      // is added. In the body, line ends become <br> followed by the line end, and ü, ß and the
      // apostrophe become numeric character references.
      Message message = manager.GetMessageDetails(0, 255, 255, 255, 60, 255);
      Assert.Equal("Hello,<br>\r\n<br>\r\nthe minutes of Thursday&#39;s meeting are attached.<br>\r\nGr&#252;&#223;e aus M&#252;nchen<br>\r\n", message.Body);
      Assert.Equal("minutes.txt", message.AttachmentFileNames);
      Assert.Equal("reader@example.com", message.To);
      Assert.Equal("Anna Berg &lt;anna@example.net&gt;", message.Cc);
      Assert.Equal("Project Team &lt;team@example.net&gt;", message.FromDetails);
      Assert.Equal("A very long subject line that goes on and on without stoppin...", message.Subject);

      // Opening message 0 made the stub record a GET for it, so a reload reports it read while
      // message 1 stays unread.
      Assert.Equal(3, manager.LoadInbox());
      Assert.True(manager.GetMessageForInboxView(0, 255, 255).IsRead);
      Assert.False(manager.GetMessageForInboxView(1, 255, 255).IsRead);
    }

    [Fact]
    public void GetMessageDetailsRendersQuotedPrintableAndHtml()
    {
      MailManager manager = SignedInWithInbox();

      // The café recipe body comes out with é and è as &#233; and &#232;, which shows its
      // quoted-printable text was decoded before escaping.
      string sBody = manager.GetMessageDetails(1, 255, 255, 255, 255, 255).Body;
      Assert.Contains("here is the caf&#233; cr&#232;me recipe I promised: two cups of strong coffee, a little cream", sBody);
      Assert.StartsWith("Bonjour,<br>\r\n<br>\r\n", sBody);

      Message offers = manager.GetMessageDetails(2, 255, 255, 255, 255, 255);
      // The & in the sender name is escaped as &amp;.
      Assert.Equal("Shop &amp; Co Newsletter &lt;news@shop.example.com&gt;", offers.FromDetails);
      sBody = offers.Body;
      // The HTML message keeps the underline markup, but the checks below require that onload, the
      // iframe, the tracking content, INPUT in any case and the text "Small" are all absent from
      // the result.
      Assert.Contains("See <u>all offers</u> now.", sBody);
      Assert.DoesNotContain("onload", sBody);
      Assert.DoesNotContain("iframe", sBody);
      Assert.DoesNotContain("tracking", sBody);
      Assert.DoesNotContain("INPUT", sBody.ToUpper());
      Assert.DoesNotContain("Small", sBody);
    }

    [Fact]
    public void GetMessageDetailsOfARemovedMessageGivesTheServersError()
    {
      MailManager manager = SignedInWithInbox();
      // The file goes after the inbox was loaded, so index 2 still exists in the list, but its GET
      // gets the stub's 404 answer. GetMessageDetails then returns null and keeps the server's
      // error text.
      File.Delete(Path.Combine(m_sFolder, "3-offers&news.eml"));

      Assert.Null(manager.GetMessageDetails(2, 255, 255, 255, 255, 255));
      Assert.Contains("404 Not Found", manager.GetLastErrorText());
    }

    [Fact]
    public void MessageDecodesBase64TextInItsCharset()
    {
      // The Cyrillic charsets decode to plain characters, while ü and ß from iso-8859-1 come out
      // as numeric references. Without a charset the text still decodes.
      Assert.Equal("Привет", Base64Body("; charset=windows-1251", "z/Do4uXy"));
      Assert.Equal("Привет", Base64Body("; charset=koi8-r", "8NLJ18XU"));
      Assert.Equal("Gr&#252;&#223;e", Base64Body("; charset=iso-8859-1", "R3L832U="));
      Assert.Equal("Hello", Base64Body("", "SGVsbG8="));
    }

    /// <summary>
    /// The message is one part with a header, a blank line and the base64 body. sCharset is
    /// appended to Content-Type as-is, so passing "" leaves the type with no charset parameter.
    /// </summary>
    static string Base64Body(string sCharset, string sBase64)
    {
      return new Message().PrepareMessageForDisplay("Content-Type: text/plain" + sCharset + "\r\nContent-Transfer-Encoding: base64\r\n\r\n" + sBase64);
    }
  }
}
