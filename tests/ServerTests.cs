using System;
using Xunit;

namespace EVLALIN.Common.Captcha
{
    public class ServerTests
    {
        [Fact]
        public void GoogleCaptchaAcceptsASolvedResponseOnce()
        {
            var captcha = new GoogleCaptcha(StandIns.Secret, StandIns.SiteverifyUrl);
            string response = StandIns.Solve();
            Assert.True(captcha.Validate(response));
            Assert.False(captcha.Validate(response));
        }

        [Fact]
        public void GoogleCaptchaRejectsWrongKeyAndUnissuedResponse()
        {
            Assert.False(new GoogleCaptcha("wrong-key", StandIns.SiteverifyUrl).Validate(StandIns.Solve()));
            Assert.False(new GoogleCaptcha(StandIns.Secret, StandIns.SiteverifyUrl).Validate("never-issued"));
        }
    }
}
