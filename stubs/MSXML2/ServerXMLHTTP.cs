// Stand-in for MSXML2.ServerXMLHTTP, the COM type library of MSXML that exists only on Windows.
// It has only the members MailManager calls and does the real HTTP work with System.Net's HttpWebRequest.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace MSXML2
{
  public class ServerXMLHTTP
  {
    // the cookies the server sets are kept for the life of the object, like one HTTP session
    CookieContainer m_cookies = new CookieContainer();
    HttpWebRequest m_request = null;
    string m_sResponseText = null;

    public void open(string bstrMethod, string bstrUrl, object varAsync, object bstrUser, object bstrPassword)
    {
      m_request = (HttpWebRequest) WebRequest.Create(bstrUrl);
      m_request.Method = bstrMethod;
      m_request.CookieContainer = m_cookies;
      if (bstrUser != null)
        m_request.Credentials = new NetworkCredential((string) bstrUser, (string) bstrPassword);

      m_sResponseText = null;
    }

    public void setRequestHeader(string bstrHeader, string bstrValue)
    {
      // HttpWebRequest takes its content type only as a property
      if (String.Compare(bstrHeader, "Content-Type", true) == 0)
        m_request.ContentType = bstrValue;
      else
        m_request.Headers[bstrHeader] = bstrValue;
    }

    public void send(object varBody)
    {
      string sBody = varBody as string;
      if (sBody != null)
      {
        // Mono sends a PROPFIND body without Content-Length unless it is set
        byte[] data = Encoding.UTF8.GetBytes(sBody);
        m_request.ContentLength = data.Length;
        using (Stream stream = m_request.GetRequestStream())
          stream.Write(data, 0, data.Length);
      }

      HttpWebResponse response;
      try
      {
        response = (HttpWebResponse) m_request.GetResponse();
      }
      catch (WebException e)
      {
        // an HTTP error status is an answer too: its body becomes responseText
        response = e.Response as HttpWebResponse;
        if (response == null)
          throw;
      }

      using (response)
      using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        m_sResponseText = reader.ReadToEnd();
    }

    public string responseText
    {
      get { return m_sResponseText; }
    }
  }
}
