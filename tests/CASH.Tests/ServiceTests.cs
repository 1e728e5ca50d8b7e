using System.Net;
using Xunit;

namespace CASH.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void IsRunningAnswersOnTheListenerPort()
        {
            var l = new SigningSolution.XListener("http://127.0.0.1:18620/");
            l.StartListen();
            try
            {
                using (var wc = new WebClient())
                {
                    Assert.Equal("CASH Solution : Service is running", wc.DownloadString("http://127.0.0.1:18620/isrunning"));
                }
            }
            finally
            {
                l.StopListen();
            }
        }
    }
}
