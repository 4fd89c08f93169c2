using System;
using MceHotmailReader;
using Xunit;

namespace MceHotmailReader.Tests
{
  public class MailManagerTests
  {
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
  }
}
