// Does the part of the Media Center host's HTML page: signs in, lists the inbox and opens a message.
using System;
using System.Net;
using MceHotmailReader;

namespace Example
{
  class Program
  {
    static int Main(string[] args)
    {
      // Exactly two or three arguments are accepted: user, password and an optional message
      // number.
      if ((args.Length != 2) && (args.Length != 3))
      {
        Console.Error.WriteLine("usage: Example.exe USER PASSWORD [MESSAGE-NUMBER]");
        // Exit codes are 2 for bad usage, 1 when sign-in or opening the message fails, and 0
        // otherwise.
        return 2;
      }

      MailManager manager = new MailManager();
      // Any non-zero result is a failure, and the text to show for it comes from GetLastErrorText.
      if (manager.Login(args[0], args[1]) != 0)
      {
        Console.WriteLine(manager.GetLastErrorText());
        return 1;
      }

      // A failed load returns -1, so the loop below does not run and nothing is listed.
      int iCount = manager.LoadInbox();
      for (int i = 0; i < iCount; i++)
      {
        // The 25 and 40 cap the sender and subject lengths, as in the tests, where a cap of 10
        // turns "Marie Dupont…" into "Marie Dupo...". Both fields come back HTML-escaped and are
        // decoded here for the console. A star marks an unread message.
        Message message = manager.GetMessageForInboxView(i, 25, 40);
        Console.WriteLine(String.Format("{0,3} {1,-10} {2,1} {3,-28} {4,-43} {5,7}", i + 1, message.Date,
                          message.IsRead ? " " : "*", WebUtility.HtmlDecode(message.FromSummary),
                          WebUtility.HtmlDecode(message.Subject), message.Size));
      }

      if (args.Length == 3)
      {
        // The number on the command line is the 1-based one printed in the list, so it is reduced
        // by one. Int32.Parse throws on text that is not a number.
        Message message = manager.GetMessageDetails(Int32.Parse(args[2]) - 1, 255, 255, 255, 255, 255);
        if (message == null)
        {
          Console.WriteLine(manager.GetLastErrorText());
          return 1;
        }

        Console.WriteLine();
        Console.WriteLine("From:        " + message.FromDetails);
        Console.WriteLine("To:          " + message.To);
        Console.WriteLine("Cc:          " + message.Cc);
        Console.WriteLine("Subject:     " + message.Subject);
        Console.WriteLine("Date:        " + message.DateAndTime);
        Console.WriteLine("Attachments: " + message.AttachmentFileNames);
        Console.WriteLine();
        Console.WriteLine(message.Body);
      }

      return 0;
    }
  }
}
