/*
 * Reads a web mailbox through WebDAV-style PROPFIND and GET requests, and turns each raw message
 * into an HTML fragment for display. MailManager.Login sends a folder-list query and stores the
 * inbox URL from the reply. LoadInbox then queries that folder and builds a newest-first list of
 * Message objects from the XML reply. GetMessageForInboxView and GetMessageDetails hand messages
 * out by index. Message parses the MIME text once its body is fetched: it reads headers, expands
 * encoded words, picks the text/plain or text/html part, undoes transfer encodings, then
 * HTML-encodes plain text or strips active tags from HTML. The ServerXMLHTTP object created by
 * Login is reused by every later request, so Login must run first.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using MSXML2;
using System.Xml;
using System.Text.RegularExpressions;

namespace MceHotmailReader
{
  /// <summary>
  /// One mailbox entry. It holds the header summary filled in from the folder listing, and the raw
  /// body until PrepareMessageForDisplay replaces it with a cached display version. The getters
  /// return HTML-encoded text cut to the widths set in the *StringLength fields.
  /// </summary>
  [Guid("A3662B47-1200-425a-B223-0BB64EC6288F")]
  public class Message : IComparable
  {
    /// <summary>
    /// Holds the local time set through Time. CompareTo reads it directly from the other instance
    /// to order messages.
    /// </summary>
    public DateTime m_dtTime;
    /// <summary>
    /// Display widths in characters, set by MailManager before the getters run. TruncateIfNecessary
    /// ignores any width of 3 or less and returns the text uncut.
    /// </summary>
    public int SubjectStringLength = 255;
    public int FromStringLength = 255;
    public int ToStringLength = 255;
    public int CcStringLength = 255;
    public int AttachmentStringLength = 255;
    string m_sUrl = null;
    bool m_fRead = false;
    string m_sTo = null;
    string m_sCc = null;
    string m_sFromSummary = null;
    string m_sSubject = null;
    int m_iSize = 0;
    string m_sFromSummaryDetails = null;
    string m_sAttachments = null;
    /// <summary>
    /// Holds the raw fetched message until PrepareMessageForDisplay runs, which sets it back to
    /// null once m_sMessageBody holds the result.
    /// </summary>
    string m_sRawMessageBody = null;
    /// <summary>
    /// Cached display body; once it is non-null, PrepareMessageForDisplay returns it without
    /// parsing again.
    /// </summary>
    string m_sMessageBody = null;

    public string MessageBodyUrl
    {
     // The URL is stored raw and handed out HTML-encoded; LoadMessageBody HtmlDecodes it again
     // before requesting it.
     get { return System.Web.HttpUtility.HtmlEncode(m_sUrl); }
     set { m_sUrl = value; }
    }

    public string Body
    {
      // Reading Body parses the stored raw text on the first read and marks the message read;
      // later reads return the cached result.
      get { return PrepareMessageForDisplay(m_sRawMessageBody); }
      set { m_sRawMessageBody = value; }
    }

    public bool IsRead
    {
      get { return m_fRead; }
      set { m_fRead = value; }
    }

    public string AttachmentFileNames
    {
      // Names are joined by "; " in DetermineAttachmentNames; ExpandSimpleEncoding HTML-encodes
      // them and decodes encoded words before the width cut.
      get { return TruncateIfNecessary(ExpandSimpleEncoding(m_sAttachments), AttachmentStringLength); }
      set { m_sAttachments = value; }
    }

    public string To
    {
      // No encoded-word expansion here; ProcessHeader stores To already expanded, while the value
      // from the folder listing is kept as sent.
      get { return TruncateIfNecessary(m_sTo, ToStringLength); }
      set
      {
        m_sTo = value;
      }
    }

    public string Cc
    {
      get { return TruncateIfNecessary(m_sCc, CcStringLength); }
      set
      {
        m_sCc = value;
      }
    }

    /// <summary>
    /// Returns a shortened copy only when the width is above 3 and TruncateHtmlString reports the
    /// text is too long; otherwise it returns the input. Example: width 5 and "abcdefgh" give
    /// "abcde...".
    /// </summary>
    private string TruncateIfNecessary(string sString, int iMax)
    {
      if (iMax > 3)
      {
        string sTruncated = TruncateHtmlString(sString, iMax);
        if (sTruncated != null)
          return sTruncated;
      }

      return sString;
    }

    public string FromSummary
    {
      get 
      {
        // The folder-listing From value may contain encoded words, so it is expanded and
        // HTML-encoded on every read.
        return TruncateIfNecessary(ExpandSimpleEncoding(m_sFromSummary), FromStringLength);
      }
      set
      {
        m_sFromSummary = value;
      }
    }

    public string FromDetails
    {
      // FromDetails is set from the full header by ProcessHeader, which has already expanded it,
      // so only the width cut is applied here.
      get { return TruncateIfNecessary(m_sFromSummaryDetails, FromStringLength); }
      set
      {
        m_sFromSummaryDetails = value;
      }
    }

    public string Subject
    {
      get
      {
        // After truncation, a subject longer than 30 characters gets spaces inserted so that no
        // run without a space is longer than 30. The work is done on the decoded text so entities
        // are not split, and the result is re-encoded. Example: a 70-character subject with no
        // spaces gets a space at 30 and at 61, giving runs of 30, 30 and 10.
        string sSubject = TruncateIfNecessary(ExpandSimpleEncoding(m_sSubject), SubjectStringLength);

        int iSubjectLength = sSubject.Length;
        if (iSubjectLength > 30)
        {
          int i = 0;
          int iPos = sSubject.IndexOf(" ");

          sSubject = System.Web.HttpUtility.HtmlDecode(sSubject);
          iSubjectLength = sSubject.Length;

          while (i < iSubjectLength)
          {
            // If the next space lies within 30 characters, jump to it; otherwise step 30 ahead and
            // insert a break there, unless that passes the end.
            if ((iPos > -1) && (iPos - i < 30))
              i = iPos;
            else
            {
              i += 30;
              if (i >= iSubjectLength)
                break;

              sSubject = sSubject.Insert(i, " ");
            }

            i++;
            if (i >= sSubject.Length)
              break;

            iPos = sSubject.IndexOf(" ", i);
          }

          sSubject = System.Web.HttpUtility.HtmlEncode(sSubject);
        }

        return sSubject;
      }
      set
      {
        m_sSubject = value;
      }
    }

    public DateTime Time
    {
      set
      {
        // Converted to local time on assignment; there is no getter, so callers read it through
        // Date, DateAndTime or CompareTo.
        m_dtTime = value.ToLocalTime();
      }
    }

    public String Date
    {
      get { return m_dtTime.ToShortDateString(); }
    }

    public String DateAndTime
    {
      get { return m_dtTime.ToLongDateString() + " " + m_dtTime.ToShortTimeString(); }
    }

    public Int32 Size
    {
      set
      {
        m_iSize = value;
      }

      get
      {
        return m_iSize;
      }
    }

    public Message()
    {
    }

    /// <summary>
    /// Returns the trimmed value of the first occurrence of sFieldName (case-sensitive) that starts
    /// the text or follows whitespace or a line break, or null if there is none. Lines ending in a
    /// comma are joined to the next, and quotes are removed. Non-displayable fields are also cut at
    /// the first ';'. Example: "Content-Type: text/plain; charset=\"utf-8\"\r\n" with "charset="
    /// yields "utf-8".
    /// </summary>
    private string ReadMailHeaderField(string sMimeConfiguration, string sFieldName, bool fDisplayableField)
    {
      String sData = null;
      while (true)
      { 
        int iPos;
        int iHeaderPos = sMimeConfiguration.IndexOf(sFieldName);
        if (iHeaderPos == -1)
          break;

        // The preceding-character check keeps "To:" from matching inside "Reply-To:"; such a hit
        // is skipped and the search resumes after it.
        bool fValidHeader = iHeaderPos == 0;
        if (!fValidHeader)
        {
          string EOLorSpace = sMimeConfiguration.Substring(iHeaderPos - 1, 1);

          switch (EOLorSpace)
          {
            case "\n":
            case "\r":
            case "\t":
            case " ":
              fValidHeader = true;
              break;
          }
        }

        if (!fValidHeader)
        {
          sMimeConfiguration = sMimeConfiguration.Substring(iHeaderPos + sFieldName.Length);
          continue;
        }

        sData = sMimeConfiguration.Substring(iHeaderPos + sFieldName.Length);
        
        // if the header field continues on multiple lines, append the lines together
        while (true)
        {
          int iEOLPos = sData.IndexOf("\r\n");
          // A comma before the line break means the list continues, so the CRLF is removed. A CRLF
          // at index 0 ends the loop with an empty value.
          if ((iEOLPos <= 0) || (sData.Substring(iEOLPos - 1, 1) != ","))
            break;
      
          sData = sData.Remove(iEOLPos, 2);
        }

        iPos = sData.IndexOf("\r\n");
        // Keeps the '\r' before the line break; the final Trim removes it.
        if (iPos != -1)
          sData = sData.Substring(0, iPos + 1);

        if (!fDisplayableField)
        {
          // Parameters such as "; charset=..." follow the main value, so only the part before the
          // first ';' is kept.
          iPos = sData.IndexOf(";");
          if (iPos != -1)
            sData = sData.Substring(0, iPos);

          sData = sData.Replace("\t", " ");
          sData = sData.Replace("  ", " ");
        }

        sData = sData.Replace("\"", "");

        break;
      }
      
      if (sData != null)
        sData = sData.Trim();

      return sData;
    }

    /// <summary>
    /// Splits sBody on "--" plus the boundary and returns the first part whose own header contains
    /// sMimeType, or the text found in a nested multipart part. The result is decoded according to
    /// that part's Content-Transfer-Encoding. Returns null if nothing matches. A part with a
    /// Content-Disposition other than "inline" ends the whole search with null, so parts after it
    /// are not examined.
    /// </summary>
    private string GetMimeSection(string sBody, string sMimeType, string sBoundary)
    {
      sBoundary = "--" + sBoundary;
      while (sBody != null)
      {
        int iPos;
        String sMimeBody;

        iPos = sBody.IndexOf(sBoundary);
        if (iPos == -1)
        {
          sMimeBody = sBody;
          sBody = null;
        }
        else
        {
          sMimeBody = sBody.Substring(0, iPos);
          sBody = sBody.Substring(iPos + sBoundary.Length);
        }

        iPos = FindEndOfHeader(sMimeBody);
        if (iPos != -1)
        {
          string sMimeConfiguration = sMimeBody.Substring(0, iPos);
          // Skips the four characters of the CRLFCRLF blank line found by FindEndOfHeader.
          sMimeBody = sMimeBody.Substring(iPos + 4);

          // The content type field is only used for debugging, so a read should not be necessary.
          string sContentType = ReadMailHeaderField(sMimeConfiguration, "Content-Type:", false);

          string sCharset = ReadMailHeaderField(sMimeConfiguration, "charset=", false);
          string sTransferEncoding = ReadMailHeaderField(sMimeConfiguration, "Content-Transfer-Encoding:", false);
          string sSubBoundary = ReadMailHeaderField(sMimeConfiguration, "boundary=", false);
          string sContentDisposition = ReadMailHeaderField(sMimeConfiguration, "Content-Disposition:", false);
          string sMimeSectionBody = null;
          if ((sContentDisposition != null) && (sContentDisposition.ToLower() != "inline"))
            return null; // Don't display attachments!

          // if subboundary, check it first
          if (sSubBoundary != null)
          {
            // A nested multipart part is searched with its own boundary, plain text first, then
            // HTML, which is cleaned by PrepareHtmlForDisplay.
            sMimeSectionBody = GetMimeSection(sMimeBody, "text/plain", sSubBoundary);
            if (sMimeSectionBody == null)
            {
              sMimeSectionBody = GetMimeSection(sMimeBody, "text/html", sSubBoundary);
              if (sMimeSectionBody != null)
                sMimeSectionBody = PrepareHtmlForDisplay(sMimeSectionBody);
            }
          }

          if (sMimeSectionBody != null)
          {
            sMimeBody = sMimeSectionBody;
            // Any non-negative value marks the nested result as accepted, so the content-type test
            // below is skipped.
            iPos = 1;
          }
          else
          {
            iPos = sMimeConfiguration.IndexOf(sMimeType);
          }

          if (iPos != -1)
          {
            if (sTransferEncoding != null)
            {
              switch (sTransferEncoding.ToLower())
              {
                case "quoted-printable":
                  sMimeBody = ExpandQuotedCodes(sMimeBody);
                  break;

                case "base64":
                  sMimeBody = DecodeBase64String(sMimeBody, sCharset);
                  break;
              }
            }

            return sMimeBody;
          }

        }
      }

      return null;
    }

    /// <summary>
    /// Turns links into underlined text, removes INPUT tags and SELECT and SCRIPT blocks together
    /// with their content, drops the remaining listed active tags while keeping their inner text,
    /// and removes on* event attributes. Only "&lt;a " and "&lt;A " with a following space are
    /// rewritten as "&lt;u&gt;"; every "&lt;/a&gt;" or "&lt;/A&gt;" becomes "&lt;/u&gt;".
    /// </summary>
    private string PrepareHtmlForDisplay(string sHtml)
    {
      int i = 0;

      // remove attachments from HTML
      sHtml = sHtml.Replace("</a>", "</u>");
      sHtml = sHtml.Replace("</A>", "</u>");
      while ((i = sHtml.IndexOf("<a ")) != -1)
      {
        int iTag;

        iTag = sHtml.IndexOf(">", i);
        if (iTag != -1)
        {
          sHtml = sHtml.Remove(i, iTag - i + 1);
          sHtml = sHtml.Insert(i, "<u>");
        }
        else
          break;
      }
      while ((i = sHtml.IndexOf("<A ")) != -1)
      {
        int iTag;

        iTag = sHtml.IndexOf(">", i);
        if (iTag != -1)
        {
          sHtml = sHtml.Remove(i, iTag - i + 1);
          sHtml = sHtml.Insert(i, "<u>");
        }
        else
          break;
      }

      // render embedded HTML with plain text tagging compatible for display
      i = 0;
      // Walks every tag and uppercases the names SELECT, INPUT and SCRIPT, so the case-sensitive
      // searches below also find mixed-case forms. The name ends at the first space or '>', so
      // "<Script type=x>" becomes "<SCRIPT type=x>".
      while ((i = sHtml.IndexOf("<", i)) != -1)
      {
        int iEndTag, iSpace;

        i++;

        iSpace = sHtml.IndexOf(" ", i);

        iEndTag = sHtml.IndexOf(">", i);
        if ((iSpace > -1) && (iSpace < iEndTag))
          iEndTag = iSpace;

        if (iEndTag != -1)
        {
          int iTagLength = iEndTag - i;
          string sTag = sHtml.Substring(i, iTagLength).ToUpper();

          switch (sTag)
          {
            case "SELECT":
            case "/SELECT":
            case "INPUT":
            case "SCRIPT":
            case "/SCRIPT":
              // write HTML control tags in capitals so they can be removed below
              sHtml = sHtml.Remove(i, iTagLength);
              sHtml = sHtml.Insert(i, sTag);
              break;

            default:
              break;
          }
        }
        i++;
      }

      // Each loop stops when a start tag has no closing '>' or closing block, leaving the rest to
      // the regular expressions below.
      while ((i = sHtml.IndexOf("<INPUT ")) != -1)
      {
        // remove additional disabled tags
        int iEndTag = sHtml.IndexOf(">", i);
        if (iEndTag != -1)
        {
          sHtml = sHtml.Remove(i, iEndTag - i + 1);
        }
        else
          break;
      }

      while ((i = sHtml.IndexOf("<SELECT")) != -1)
      {
        // Remove <SELECT></SELECT> region, plus its content
        int iEndTag = sHtml.IndexOf("</SELECT>", i);
        if (iEndTag != -1)
        {
          // 9 is the length of "</SELECT>", so the closing tag is removed as well.
          sHtml = sHtml.Remove(i, iEndTag - i + 9);
        }
        else
          break;
      }

      while ((i = sHtml.IndexOf("<SCRIPT")) != -1)
      {
        // Remove <SCRIPT></SCRIPT> region, plus its content
        int iEndTag = sHtml.IndexOf("</SCRIPT>", i);
        if (iEndTag != -1)
        {
          // 9 is the length of "</SCRIPT>".
          sHtml = sHtml.Remove(i, iEndTag - i + 9);
        }
        else
          break;
      }

      // drop the other active tags, and what is left of the ones above, keeping the text they enclose
      sHtml = Regex.Replace(sHtml, "</?(script|select|input|iframe|frame|frameset|object|embed|applet|meta|link|base)\\b[^>]*>", "", RegexOptions.IgnoreCase);

      // drop event handler attributes
      sHtml = Regex.Replace(sHtml, "([\\s/\"'])on\\w+\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s>\"']*)", "$1", RegexOptions.IgnoreCase);

      return sHtml;
    }

    /// <summary>
    /// Expands quoted-printable text. Soft line breaks are removed, =20 becomes a space and =0A
    /// becomes CRLF, and the byte-order-mark sequence is dropped. Every other valid =XX becomes a
    /// numeric character reference, one per byte, so "=E9" becomes "&amp;#233;". A pair that is not
    /// hex, such as "=G1", is left as it is. The caller must keep these references as markup rather
    /// than encoding them again.
    /// </summary>
    private string ExpandQuotedCodes(string sBody)
    {
      sBody = sBody.Replace("=\r\n", "");
      sBody = sBody.Replace("=20", " ");
      sBody = sBody.Replace("=EF=BB=BF", "");
      sBody = sBody.Replace("=0A", "\r\n");

      int i = sBody.IndexOf("=");
      while (i > -1)
      {
        string sHex = sBody.Substring(i + 1, 2);
        try
        {
          byte bVal = Convert.ToByte(sHex, 16);

          String sReplacement = "&#" + bVal.ToString() + ";";
          sBody = sBody.Remove(i, 3);
          sBody = sBody.Insert(i, sReplacement);
        }
        catch
        {
        }

        // The search resumes after the '=' just handled, so '=' characters left in place are
        // passed over.
        i = sBody.IndexOf("=", i + 1);
      }

      return sBody;
    }

    /// <summary>
    /// Decodes Base64 into text using the named charset, with UTF-8 handled directly and others
    /// looked up by name. If the lookup fails, the returned value is the Base64 input itself.
    /// </summary>
    private string DecodeBase64String(string sString, string sCharSet)
    {
      byte[] data = Convert.FromBase64String(sString);
      if (sCharSet == null)
        sCharSet = "us-ascii"; // the MIME default
      switch (sCharSet.ToLower())
      {
        case "utf-8":
          sString = System.Text.Encoding.UTF8.GetString(data);
          break;

        default:
          try
          {
            sString = System.Text.Encoding.GetEncoding(sCharSet).GetString(data);
          }
          catch (ArgumentException)
          {
            // Do nothing: a charset unknown here leaves the text as it came
          }
          break;
      }

      return sString;
    }

    /// <summary>
    /// Returns null when no cut is needed: either the encoded text is shorter than iMax, or its
    /// decoded form fits. Otherwise it returns the first iMax decoded characters plus "...",
    /// re-encoded. The decoded result is therefore iMax + 3 characters long.
    /// </summary>
    private string TruncateHtmlString(string sString, int iMax)
    {
      if ((sString.Length < iMax) || (iMax < 2))
        return null;

      string StringToDisplay = System.Web.HttpUtility.HtmlDecode(sString);

      if (StringToDisplay.Length > iMax)
      {
        return System.Web.HttpUtility.HtmlEncode(StringToDisplay.Substring(0, iMax) + "...");
      }

      return null;
    }

    /// <summary>
    /// Counts characters as displayed, treating each "&amp;...;" entity as one; "a&amp;amp;b" has
    /// length 7 and gives 3. A doubled "&amp;&amp;" is stepped over, and a '&amp;' with no later
    /// ';' ends the count.
    /// </summary>
    private int TrueHtmlStringLength(string sString)
    {
      // &quot; &lt; &gt; &amp; &copy;
      int iLength = sString.Length;
      int iPos = 0;

      iPos = sString.IndexOf("&");
      while (iPos > -1)
      {
        // skip over doubled ampersands
        if (sString.IndexOf("&&", iPos) == iPos)
        {
          iPos++;
        }
        else
        {
          int iEndTag = sString.IndexOf(";", iPos);
          if (iEndTag == -1)
            break;

          iLength -= (iEndTag - iPos);
          iPos = iEndTag;
        }

        iPos = sString.IndexOf("&", iPos + 1);
      }

      return iLength;
    }

    /// <summary>
    /// HTML-encodes the text, then replaces each RFC 2047 encoded word "=?charset?Q?data?=" or
    /// "=?charset?B?data?=" with its decoded form. HtmlEncode leaves '=' and '?' alone, so the
    /// markers survive the first step. Example: "=?iso-8859-1?Q?Caf=E9?=" becomes "Caf&amp;#233;".
    /// Null returns "". The scan restarts from the start after each replacement and stops at the
    /// first "=?" that is not a usable encoded word.
    /// </summary>
    private string ExpandSimpleEncoding(string sString)
    {
      bool fBinary = false;
      int iPos, iEncodingStart, iEncodingEnd;

      if (sString == null)
        return "";

      // encode ILLEGAL HTML characters
      sString = System.Web.HttpUtility.HtmlEncode(sString);

      iPos = sString.IndexOf("=?");
      while (iPos != -1)
      {
        // "?Q?" is searched anywhere in the string, not from iPos; "?B?" is tried only when no
        // "?Q?" is present.
        iEncodingStart = sString.IndexOf("?Q?");
        if (iEncodingStart == -1)
        {
          iEncodingStart = sString.IndexOf("?B?");
          fBinary = (iEncodingStart != -1);
        }

        if (iEncodingStart != -1)
        {
          iEncodingEnd = sString.IndexOf("?=", iEncodingStart + 4);
          if ((iEncodingEnd != -1) && (iPos < iEncodingStart) && (iEncodingStart < iEncodingEnd))
          {
            int iEncodingLen;
            int iEncodingNameEnd = iEncodingStart + 2;
            string sCharSet = sString.Substring(iPos + 2, iEncodingStart - iPos - 2).ToLower();
            string sDataToDecode = sString.Substring(iEncodingNameEnd + 1, iEncodingEnd - iEncodingNameEnd - 1);
            // Base64 output is plain text and gets HTML-encoded. Q output already consists of
            // entities, and underscores mean spaces in that form.
            sDataToDecode = fBinary ? System.Web.HttpUtility.HtmlEncode(DecodeBase64String(sDataToDecode, sCharSet)) : ExpandQuotedCodes(sDataToDecode.Replace("_", " "));
            iEncodingLen = iEncodingEnd - iPos + 2;

            // Replace the encoded string with the clear equivalent
            sString = sString.Remove(iPos, iEncodingLen);
            sString = sString.Insert(iPos, sDataToDecode);

            iPos = sString.IndexOf("=?");
            continue;
          }
        }

        iPos = -1;
      }

      // No further encoding - return
      return sString;
    }




    
    /// <summary>
    /// Overwrites the To, Cc and From details from the folder listing with values from the full
    /// header, expanded. Subject stays raw because the Subject getter expands it on every read.
    /// </summary>
    private void ProcessHeader(string sHeader)
    {
      m_sTo = ExpandSimpleEncoding(ReadMailHeaderField(sHeader, "To:", true));
      m_sCc = ExpandSimpleEncoding(ReadMailHeaderField(sHeader, "Cc:", true));
      m_sFromSummaryDetails = ExpandSimpleEncoding(ReadMailHeaderField(sHeader, "From:", true));
      m_sSubject = ReadMailHeaderField(sHeader, "Subject:", true);    
    }

    /// <summary>
    /// Builds the attachment list once, from every "filename=" parameter found in a part header
    /// after each boundary. Two parts naming a.pdf and b.txt give "a.pdf; b.txt". An empty or
    /// missing boundary leaves the list null.
    /// </summary>
    private void DetermineAttachmentNames(string sBody, string sBoundary)
    {
      int iPos;

      if ((sBoundary == null) || (sBoundary.Length == 0))
        return;  // no attachments

      if (m_sAttachments != null)
        return; // list already determined

      iPos = sBody.IndexOf(sBoundary);
      while (iPos != -1)
      {
        sBody = sBody.Substring(iPos + sBoundary.Length);  // cut off leading Mime separator
        
        int iEOH = FindEndOfHeader(sBody);
        if (iEOH != -1)
        {
          string sMimeConfiguration = sBody.Substring(0, iEOH);
          string sFileName = ReadMailHeaderField(sMimeConfiguration, "filename=", false);
          if (sFileName != null)
          {
            if (m_sAttachments != null)
              m_sAttachments += "; ";
            m_sAttachments += sFileName;
          }
        }

        iPos = sBody.IndexOf(sBoundary);
      }
    }

    /// <summary>
    /// The header ends at the first blank line (CRLFCRLF); null input and text without a blank line
    /// both give -1.
    /// </summary>
    private int FindEndOfHeader(string sBody)
    {
      if (sBody == null)
        return -1;

      return sBody.IndexOf("\r\n\r\n");
    }

    /// <summary>
    /// Turns a full raw message into a display HTML fragment, caches it, and marks the message
    /// read. The steps run in order: split header and body, unfold the header, read header fields,
    /// run ProcessHeader and DetermineAttachmentNames, pick a MIME part, undo the transfer
    /// encoding, then encode or clean the body. A message without a blank line is returned
    /// unchanged and is not cached.
    /// </summary>
    public string PrepareMessageForDisplay(string sFullMessage)
    {
      if (m_sMessageBody != null)
        return m_sMessageBody;

      m_fRead = true;

      int iHeaderMessageSeparator = FindEndOfHeader(sFullMessage);
      if (iHeaderMessageSeparator == -1)
        return sFullMessage;

      // Header lines continued with CRLF plus tab are unfolded into one line, so
      // ReadMailHeaderField sees whole values.
      string sHeader = sFullMessage.Substring(0, iHeaderMessageSeparator).Replace("\r\n\t", " ");
      string sMessageBody = sFullMessage.Substring(iHeaderMessageSeparator + 4);

      // Extract header elements
      // The content type field is only used for debugging, so a read should not be necessary.
      string sContentType = ReadMailHeaderField(sHeader, "Content-Type:", false);
      string sCharset = ReadMailHeaderField(sHeader, "charset=", false);
      string sTransferEncoding = ReadMailHeaderField(sHeader, "Content-Transfer-Encoding:", false);
      string sBoundary = ReadMailHeaderField(sHeader, "boundary=", false);

      bool fHtml = false;

      ProcessHeader(sHeader);
      DetermineAttachmentNames(sMessageBody, sBoundary);

      if (sBoundary != null)
      {
        string sMimeSection = GetMimeSection(sMessageBody, "text/plain", sBoundary);
        if (sMimeSection == null)
        {
          sMimeSection = GetMimeSection(sMessageBody, "text/html", sBoundary);
          if (sMimeSection != null)
            sMimeSection = PrepareHtmlForDisplay(sMimeSection);

          // fHtml is set even when no HTML part was found, so a null section takes the HTML branch
          // below and becomes "".
          fHtml = true;
        }

        sMessageBody = sMimeSection;
      }
      else
      {
        // Without a boundary, the body counts as HTML only if "<html>" appears in its first 16
        // characters, which allows up to 10 leading characters before the tag.
        int iMax = sMessageBody.Length;
        if (iMax > 16)
          iMax = 16;

        if (iMax > 0)
        {
          string sBodyStart = sMessageBody.Substring(0, iMax).ToLower();
          fHtml = sBodyStart.IndexOf("<html>") > -1;
        }
      }

      if (sTransferEncoding != null)
      {
        switch (sTransferEncoding.ToLower())
        {
          case "quoted-printable":
            sMessageBody = ExpandQuotedCodes(sMessageBody);
            break;

          case "base64":
            sMessageBody = DecodeBase64String(sMessageBody, sCharset);
            break;
        }
      }

      if (!fHtml)
      {
        // Replace new lines with HTML line returns
        sMessageBody = System.Web.HttpUtility.HtmlEncode(sMessageBody).Replace("\r\n", "<br>\r\n");
        // Undoes the encoding of the numeric references produced by ExpandQuotedCodes, so "&#233;"
        // displays as a character instead of literal text.
        sMessageBody = sMessageBody.Replace("&amp;#", "&#");
      }
      else
      {
        if (sMessageBody == null)
          sMessageBody = "";
        else
          sMessageBody = PrepareHtmlForDisplay(sMessageBody);
      }

      m_sMessageBody = sMessageBody;
      // The raw text is no longer needed once the cached display body exists.
      m_sRawMessageBody = null;

      return m_sMessageBody;
    }

    #region IComparable Members
    /// <summary>
    /// Orders messages newest first by negating the time comparison. A null or a non-Message
    /// argument returns 1, so this message sorts after it.
    /// </summary>
    public int CompareTo(Object obj)
    {
      if (obj == null)
        return 1;
      if (obj == this)
        return 0;
      
      Message msg = obj as Message;
      
      if (msg == null)
        return 1;

      int iRet = m_dtTime.CompareTo(msg.m_dtTime);
      return -iRet;
  }

    #endregion
  }

  /// <summary>
  /// Session object exposed to COM. It keeps one ServerXMLHTTP connection, the inbox URL, the
  /// loaded message list and the last error text, which the calls below share.
  /// </summary>
  [Guid("CF02ECFB-7BDD-4286-B06B-974D21D954FE")]
  public class MailManager : IObjectSafety
  {
    /// <summary>
    /// Bit values reported through IObjectSafety; S_OK is the zero HRESULT returned by those
    /// methods.
    /// </summary>
    const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
    const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
    const int S_OK = 0;

    /// <summary>
    /// Created in Login and reused for the folder and message requests, which pass null credentials
    /// to open.
    /// </summary>
    ServerXMLHTTP m_xmlHttp = null;

    string m_inboxUrl = null;
    String m_sLastError = "";
    ArrayList m_messages = null;
    /// <summary>
    /// Holds the message count after a successful LoadFolder, or -2 after a failed one; LoadInbox
    /// returns it.
    /// </summary>
    int m_LoadInboxReturnValue = -1;
    /// <summary>
    /// Default httpmail endpoint, replaced by the HOTMAIL_SERVER environment variable when that is
    /// set.
    /// </summary>
    String m_sServer = "http://services.msn.com/svcs/hotmail/httpmail.asp";



    public MailManager()
    {
      if (Environment.GetEnvironmentVariable("HOTMAIL_SERVER") != null)
        m_sServer = Environment.GetEnvironmentVariable("HOTMAIL_SERVER");
    }

    /// <summary>
    /// Sends a synchronous PROPFIND with the credentials and reads the inbox URL from the reply.
    /// Returns 0 on success, or -2 when the reply held X-Dav error text, which is kept in
    /// m_sLastError. Returns -1 when the request or parsing failed or no inbox was listed; in that
    /// case the generic message replaces any earlier error text.
    /// </summary>
    public int Login(string username, string password)
    {
      int iRet = -1;
      string sFolderListQuery = "<?xml version='1.0'?>" +
                                "<D:propfind xmlns:D='DAV:' xmlns:h='http://schemas.microsoft.com/hotmail/' xmlns:hm='urn:schemas:httpmail:'>" +
                                "<D:prop>" +
                                "<h:adbar/>" +
                                "<hm:inbox/>" +
                                "<hm:msgfolderroot/>" +
                                "<h:maxpoll/>" +
                                "<h:sig/>" +
                                "</D:prop>" +
                                "</D:propfind>";

      m_xmlHttp = new ServerXMLHTTP();
      // The false argument makes the request synchronous, so send blocks until the response
      // arrives.
      m_xmlHttp.open("PROPFIND", m_sServer, false, username, password);

      m_xmlHttp.setRequestHeader("Content-Type", "text/xml");
      try
      {
        m_xmlHttp.send(sFolderListQuery);
        iRet = ParseFolderList(m_xmlHttp.responseText);
      }
      catch
      {
      }

      // Display application error if there was one
      switch (iRet)
      {
        case -1:
          m_sLastError = "Your login attempt failed: either\n" +
                         "1. you do not have network connectivity,\n" +
                         "2. your email and/or password were incorrect,\n" +
                         "3. your account is not a Premium account.\n" +
                         "Visit Hotmail.com for details about upgrading to a Premium account.\n";
          break;

        case -2:
          break;

        default:
          break;
      }

      return iRet;
    }

    public string GetLastErrorText()
    {
      return m_sLastError;
    }

    /// <summary>
    /// Loads and sorts the inbox, returning the message count, or -2 if the folder request failed.
    /// In that case the previous list is kept. If no list exists yet, for example before a
    /// successful Login, Sort throws and -1 is returned.
    /// </summary>
    public int LoadInbox()
    {
      try
      {
        m_messages = LoadFolder(m_inboxUrl);

        // sort Inbox items
        m_messages.Sort();

        // return the number of messages
        return m_LoadInboxReturnValue;
      }
      catch
      {
        return -1;
      }
    }

    /// <summary>
    /// Fetches the raw message with a GET. A reply under 512 characters is checked for X-Dav error
    /// text; if found, the error is recorded and the body set to null. Reading message.Body then
    /// runs PrepareMessageForDisplay, which returns null for a null body. Any exception, including
    /// one from parsing, yields null and the connectivity message.
    /// </summary>
    private string LoadMessageBody(Message message)
    {
      string sMessage = null;
      try
      {
        m_xmlHttp.open("GET", System.Web.HttpUtility.HtmlDecode(message.MessageBodyUrl), false, null, null);
        m_xmlHttp.send(null);
        sMessage = m_xmlHttp.responseText;

        if (sMessage.Length < 512)
          if (BufferContainsXDavError(sMessage))
          {
            m_sLastError = PrepareXDavErrorMessage(sMessage, true);
            sMessage = null;
          }

        message.Body = sMessage;

        return message.Body;
      }
      catch
      {
        m_sLastError = "Failed to retrieve the message.\r\n" +
                       "You may have lost network connectivity.";

        return null;
      }
    }

    /// <summary>
    /// Requests the per-message properties of a folder and builds one Message per D:response
    /// element. Each property's value is taken from the text node that follows its start tag. On
    /// any exception it records -2 and the error text and returns the previously loaded list
    /// unchanged.
    /// </summary>
    private ArrayList LoadFolder(String sFolder)
    {
      if (sFolder == null)
        return null;

      try
      {
        string sQuery = "<?xml version='1.0'?>" +
                        "<D:propfind xmlns:D='DAV:' xmlns:hm='urn:schemas:httpmail:' xmlns:m='urn:schemas:mailheader:'>" +
                        "<D:prop>" +
                        "<D:isfolder/>" +
                        "<hm:read/>" +
                        "<m:hasattachment/>" +
                        "<m:to/>" +
                        "<m:from/>" +
                        "<m:subject/>" +
                        "<m:date/>" +
                        "<D:getcontentlength/>" +
                        "</D:prop>" +
                        "</D:propfind>";

        ArrayList messages = new ArrayList();
        m_xmlHttp.open("PROPFIND", sFolder, false, null, null);
        m_xmlHttp.send(sQuery);

        string sDocument = m_xmlHttp.responseText;
        // U+FFFF is not a legal XML character and would make XmlTextReader throw, so every
        // occurrence is removed and its position written to the console.
        int iPos = sDocument.IndexOf((char) 0xffff);
        while (iPos != -1)
        {
          System.Console.WriteLine("Found first occurence of 0xFFFF at " + iPos);
          sDocument = sDocument.Remove(iPos, 1);
          iPos = sDocument.IndexOf((char) 0xffff);
        }

        Message message = null;
        StringReader sr = new StringReader(sDocument);
        XmlTextReader reader = new XmlTextReader(sr);
        // A null resolver stops the reader from fetching external resources such as DTDs.
        reader.XmlResolver = null;
        while (reader.Read())
        {
          if (reader.Name == "D:response")
            switch (reader.NodeType)
            {
              case XmlNodeType.Element:
                message = new Message();
                break;

              case XmlNodeType.EndElement:
                messages.Add(message);
                message = null;
                break;
            }

          // Empty elements have no text node, so Read must not be used to step into them for a
          // value.
          if ((reader.NodeType == XmlNodeType.Element) && !reader.IsEmptyElement)
            switch (reader.Name)
            {
              case "D:href":
                reader.Read();
                message.MessageBodyUrl = reader.Value;
                break;

              case "hm:read":
                reader.Read();
                message.IsRead = (reader.Value == "1");
                break;

              case "m:to":
                reader.Read();
                message.To = reader.Value;
                break;

              case "m:from":
                reader.Read();
                message.FromSummary = reader.Value;
                break;

              case "m:subject":
                // A subject that cannot be read is skipped and the message is still kept; errors
                // from the date and size parsers instead abort the whole listing.
                try
                {
                  reader.Read();
                  message.Subject = reader.Value;
                }
                catch
                {
                }
                break;

              case "m:date":
                reader.Read();
                message.Time = DateTime.Parse(reader.Value);
                break;

              case "D:getcontentlength":
                reader.Read();
                message.Size = Int32.Parse(reader.Value);
                break;
            }
        }

        m_LoadInboxReturnValue = messages.Count;
        return messages;
      }
      catch
      {
        m_LoadInboxReturnValue = -2;
        m_sLastError = "Failed to retrieve your Inbox.\r\n" +
                       "You may have lost network connectivity.";
        return m_messages;
      }
    }

    /// <summary>
    /// Scans the PROPFIND reply for the hm:inbox element and stores its text as the inbox URL.
    /// Returns 0 if found and -1 otherwise. If the reply is not well-formed XML, the X-Dav error
    /// text is extracted: -2 when there is some, -1 when there is none.
    /// </summary>
    private int ParseFolderList(String sFolderList)
    {
      if ((sFolderList == null) || (sFolderList.Length == 0))
        return -1;

      try
      {
        StringReader sr = new StringReader(sFolderList);
        XmlTextReader reader = new XmlTextReader(sr);
        reader.XmlResolver = null;

        m_inboxUrl = null;
        while (reader.Read())
          if ((reader.NodeType == XmlNodeType.Element) &&
              (reader.Name == "hm:inbox"))
          {
            reader.Read();
            m_inboxUrl = reader.Value;
          }

        // Return 0 only if the inbox URL was properly loaded
        return (m_inboxUrl != null) ? 0 : -1;
      }
      catch
      {
        // Put the X-Dav error text of the response into m_sLastError
        m_sLastError = PrepareXDavErrorMessage(sFolderList, false);

        return (m_sLastError == null) ? -1 : -2;
      }
    }

    /// <summary>
    /// Counts the reply as an error only if it contains "X-Dav-Error:" and has at most 5 line
    /// feeds. A longer document that merely contains that text is therefore not treated as an
    /// error.
    /// </summary>
    private bool BufferContainsXDavError(string sBuffer)
    {
      if (sBuffer.IndexOf("X-Dav-Error:") > -1)
      {
        // count the number of line terminations
        int iLines = 0;
        for (int i = 0; i < sBuffer.Length; i++)
          if (sBuffer[i] == '\n')
            iLines++;

        if (iLines <= 5)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Collects the rest of every line after "X-Dav-", each prefixed with two line feeds;
    /// "X-Dav-Error: 401 denied\n" gives "\n\nError: 401 denied". Returns null when the buffer is
    /// not an X-Dav error.
    /// </summary>
    private string PrepareXDavErrorMessage(string sBuffer, bool fKnowThatBufferContainsXDavError)
    {
      if (!fKnowThatBufferContainsXDavError)
        fKnowThatBufferContainsXDavError = BufferContainsXDavError(sBuffer);

      if (fKnowThatBufferContainsXDavError)
      {
        String sError = String.Empty;

        // there can be multiple occurrences of X-Dav-Error within the buffer,
        // we need to combine them all.  They are separated by line feeds
        String sXDavHeader = "X-Dav-";
        int iPos = sBuffer.IndexOf(sXDavHeader);
        while (iPos > -1)
        {
          int iEOL = sBuffer.IndexOf("\n", iPos);
          iPos += sXDavHeader.Length;

          if (iEOL == -1)
            iEOL = sBuffer.Length;
          
          sError += "\n\n" + sBuffer.Substring(iPos, iEOL - iPos);
          sBuffer = sBuffer.Substring(iEOL);

          iPos = sBuffer.IndexOf(sXDavHeader);
        }

        return sError;
      }

      return null;
    }


    /// <summary>
    /// Sets the From and Subject widths used by the next getter calls, then returns the message at
    /// index i. An out-of-range index throws from ArrayList.
    /// </summary>
    public Message GetMessageForInboxView(int i, int iFromWidth, int iSubjectWidth)
    {
      Message message = m_messages[i] as Message;

      message.FromStringLength = iFromWidth;
      message.SubjectStringLength = iSubjectWidth;

      return message;
    }

    /// <summary>
    /// Sets every display width, fetches and parses the body, and returns null if the fetch failed.
    /// The later PrepareMessageForDisplay call returns the cached result parsed during
    /// LoadMessageBody.
    /// </summary>
    public Message GetMessageDetails(int i, int iTo, int iCc, int iFrom, int iSubject, int iAttachment)
    {
      Message message = m_messages[i] as Message;

      message.FromStringLength = iFrom;
      message.ToStringLength = iTo;
      message.CcStringLength = iCc;
      message.SubjectStringLength = iSubject;
      message.AttachmentStringLength = iAttachment;

      // then preload its body
      if (LoadMessageBody(message) == null)
        return null;

      // then prepare it for display
      message.PrepareMessageForDisplay(message.Body);

      return message;
    }

    #region IObjectSafety Members

    /// <summary>
    /// Reports both the untrusted-caller and untrusted-data bits as supported and enabled, whatever
    /// interface riid names.
    /// </summary>
    public int GetInterfaceSafetyOptions(ref Guid riid, ref int pdwSupportedOptions, ref int pdwEnabledOptions)
    {
      pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
      pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
      return S_OK;
    }

    /// <summary>
    /// riid and both masks are ignored.
    /// </summary>
    public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
    {
      // always say that the interface has been made safe
      return S_OK;
    }

    #endregion
  }


  /// <summary>
  /// COM import of the object-safety interface. PreserveSig makes each method return its HRESULT as
  /// an int instead of turning failures into exceptions.
  /// </summary>
  [ComImport]
  [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IObjectSafety
  {
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.U4)]
    int GetInterfaceSafetyOptions(ref Guid riid, [MarshalAs(UnmanagedType.U4)] ref int pdwSupportedOptions, [MarshalAs(UnmanagedType.U4)] ref int pdwEnabledOptions);

    [PreserveSig]
    [return: MarshalAs(UnmanagedType.U4)]
    int SetInterfaceSafetyOptions(ref Guid riid, [MarshalAs(UnmanagedType.U4)] int dwOptionSetMask, [MarshalAs(UnmanagedType.U4)] int dwEnabledOptions);
  }
}
